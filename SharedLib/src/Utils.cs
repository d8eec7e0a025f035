using System.Diagnostics;

namespace SharedLib
{
    public static class Utils
    {
        /// <summary>
        /// Kills every running LPGUI process, so that its files can be replaced.
        /// </summary>
        public static void KillGui()
        {
            foreach (Process process in Process.GetProcessesByName("LPGUI"))
            {
                process.Kill();
                process.WaitForExit();
            }
        }
    }
}
