/*
 * Sets up the WPF application so that any exception reaching the app domain unhandled is written
 * through Interface.ExceptionLog, and limits outgoing web connections to TLS 1.0, 1.1 and 1.2.
 */
using BasePatcher.Components;
using System;
using System.Windows;
using System.Net;

namespace BasePatcher
{
    /// <summary>
    /// Lógica de interacción para App.xaml
    /// </summary>
    public partial class App : Application
    {

        protected override void OnStartup(StartupEventArgs e)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            base.OnStartup(e);

            // This setting is process-wide and applies to ServicePointManager connections opened
            // after this line.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Formatting ExceptionObject calls its ToString, so an Exception logs its type,
            // message and stack trace.
            Interface.ExceptionLog(string.Format("Unhandled exception: {0}", e.ExceptionObject));
        }
    }
}
