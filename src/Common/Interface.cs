/*
 * Holds the patcher's settings as static fields (server addresses, local file names, news timing,
 * logging switch) and routes download progress, speed and log text to the main window or to files.
 * Window must be assigned before any Change method runs, since each one dereferences it. For
 * ChangeCompleteProgress, totalsize should be set first; completeBytes only grows with each call.
 */
using System;
using System.IO;

namespace BasePatcher.Components
{
    public abstract class Interface
    {
        public static MainWindow Window;

        #region Settings

        public static string onlineversion = "http://localhost:8000/version.html";
        public static string selfversion = "1.0.0";
        public static string newexe = "http://localhost:8000/BasePatcher.exe";
        public static string List = "http://localhost:8000/list.html";
        public static string Folder = "http://localhost:8000/files/";
        public static string News = "http://localhost:8000/news.html";
        public static string PatcherFolder = "http://localhost:8000/";
        public static int NewsChangeTime = 5000; // Milliszekundumban
        public static bool enablelog = true;
        public static string logname = "patcher.log";
        public static string gameexe = "Game.exe";
        public static string settingsexe = "Settings.exe";
        public static string Facebook = "https://www.facebook.com/";
        public static string Discord = "https://discord.com/";
        public static string Web = "http://localhost:8000/";

        #endregion

        public static long totalsize;
        public static long lastBytes;
        static long completeBytes;

        ///<summary>A kész bájtokhoz adja a méretet, és a teljes méret arányában mutatja.</summary>
        public static void ChangeCompleteProgress(long bytes)
        {
            completeBytes += bytes;
            // The ratio is computed in double, so 50 of 200 bytes gives 25.0; a zero totalsize
            // yields Infinity or NaN rather than an exception.
            Window.CompleteProgress = completeBytes * 100.0d / totalsize;
        }

        public static void ChangeCurrentProgress(int percent)
        {
            Window.CurrentProgress = percent;
        }

        ///<summary>A timer saját szálán hívódik, ezért a Dispatcheren át írja a címkét.</summary>
        public static void ChangeDownloadSpeed(double MBpS)
        {
            // Invoke waits until the UI thread has set the label; 1.234 shows as "1.23 MB/s" with
            // the current culture's decimal separator.
            Window.Dispatcher.Invoke(() => Window.download_speed.Content = MBpS.ToString("0.00") + " MB/s");
        }

        public static void Log(string text)
        {
            if (enablelog)
            {
                // logname is relative, so the file lands in the current working directory and is
                // created on the first write.
                File.AppendAllText(logname, text + Environment.NewLine);
            }
        }

        public static void ExceptionLog(string text)
        {
            // Unlike Log, this write ignores enablelog.
            File.AppendAllText("exception.log", text + Environment.NewLine);
        }
    }
}
