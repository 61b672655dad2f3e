// Stand-in for the installer of the desktop application PrivacyWall, which is not part of this project:
// run with /SP- /VERYSILENT /SUPPRESSMSGBOXES /UPDATE, it records the version that it installs (its own)
// in the application's uninstall key and keeps the install location that the key already holds.
using System;
using System.Reflection;
using Microsoft.Win32;

namespace PrivacyWallSetup
{
    public static class Program
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PrivacyWall_is1";

        public static void Main(string[] args)
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

            using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey))
            {
                var location = (string)key.GetValue("InstallLocation") ?? AppDomain.CurrentDomain.BaseDirectory;
                key.SetValue("DisplayName", "PrivacyWall");
                key.SetValue("DisplayVersion", version);
                key.SetValue("InstallLocation", location);
            }

            Console.WriteLine("PrivacyWall {0} installed ({1})", version, string.Join(" ", args));
        }
    }
}
