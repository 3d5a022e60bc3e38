using System.Diagnostics;
using System.Windows;

namespace BasePatcher.Components
{
    public abstract class Game
    {
        ///<summary>Elindítja a játékot a játék mappájából, majd bezárja a patchert.</summary>
        public static void StartGame()
        {
            Process.Start(Interface.gameexe);
            Application.Current.Shutdown();
        }

        public static void StartInterface()
        {
            Process.Start(Interface.settingsexe);
        }
    }
}
