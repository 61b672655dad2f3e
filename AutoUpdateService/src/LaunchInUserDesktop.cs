using System;
using System.Diagnostics;

namespace AutoUpdateService
{
    /// <summary>
    /// Starts a program as a process of its own that goes on running.
    /// </summary>
    public static class LaunchInUserDesktop
    {
        #region Constants

        private const string Extension = ".exe";

        #endregion

        #region Public methods

        /// <summary>
        /// Starts a command such as "C:\Program Files\App\App.exe --autostart": the file name ends at ".exe",
        /// so it may hold spaces, and what follows are the arguments.
        /// </summary>
        public static void Launch(string command)
        {
            var index = command.IndexOf(Extension, StringComparison.OrdinalIgnoreCase);
            var end = (index < 0) ? command.Length : index + Extension.Length;

            using (var process = new Process
            {
                StartInfo =
                {
                    UseShellExecute = false,
                    FileName = command.Substring(0, end),
                    Arguments = command.Substring(end).Trim()
                }
            })
            {
                process.Start();
            }
        }

        #endregion
    }
}
