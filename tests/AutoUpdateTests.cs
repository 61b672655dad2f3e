/*
 * Drives AutoUpdate end to end against a local HTTP server. Each test writes the application's
 * uninstall key with a chosen version and serves an update description plus installer bytes. It
 * then checks which paths were requested, which version the key ends up holding and which
 * application processes run. Dispose stops the server and deletes the key, so no test inherits an
 * installation. Application processes are told apart by the command lines read from /proc.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using AutoUpdateService;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class AutoUpdateTests : IDisposable
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PrivacyWall_is1";

        /// <summary>
        /// BaseDirectory with exactly one trailing slash, for example "/opt/tests//" becomes
        /// "/opt/tests/". It is both the location written to the key and the prefix AppProcesses
        /// looks for.
        /// </summary>
        private static readonly string InstallLocation = string.Format("{0}/", AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));

        private readonly UpdateServer _server = new UpdateServer();

        public AutoUpdateTests()
        {
            TestEnvironment.UseNewEventLog();
        }

        public void Dispose()
        {
            _server.Dispose();
            // Passing false lets Dispose succeed when a test has already deleted the key, as the
            // failing-checks test does.
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
        }

        [Fact(Timeout = 60000)]
        public async Task UpdateApplication_NewerVersion_StopsInstallsAndStartsTheApplication()
        {
            Install("1.0.0");
            ServeUpdate("2.0.0");
            var app = Process.Start(new ProcessStartInfo(Path.Combine(InstallLocation, "PrivacyWall", "PrivacyWall.exe"))
            {
                UseShellExecute = false
            });

            try
            {
                using (var autoUpdate = new AutoUpdate())
                {
                    await autoUpdate.UpdateApplication();
                }

                // By now the old process has quit, the installer was fetched, the key holds 2.0.0
                // and exactly one process runs with --autostart.
                Assert.True(app.HasExited);
                Assert.Contains("/PrivacyWallSetup.exe", _server.Requests);
                Assert.Equal("2.0.0", InstalledVersion());
                Assert.Single(AppProcesses("--autostart"));

                // A failed download still starts the application that was told to quit
                Install("1.0.0");
                // update.json still names the installer, so the version check finds 2.0.0 newer
                // than 1.0.0 and only the download fails.
                _server.Files.Remove("/PrivacyWallSetup.exe");
                using (var autoUpdate = new AutoUpdate())
                {
                    // ThrowsAsync matches the exact type, so the failure must surface as a plain
                    // Exception, not a subclass.
                    await Assert.ThrowsAsync<Exception>(() => autoUpdate.UpdateApplication());
                }

                // Still one process: the one from the first update quit and was replaced. The key
                // keeps 1.0.0 because no installer ran.
                Assert.Single(AppProcesses("--autostart"));
                Assert.Equal("1.0.0", InstalledVersion());
            }
            finally
            {
                // An empty argument matches every process under InstallLocation, so none outlives
                // the test, even after a failed assertion.
                foreach (var process in AppProcesses(string.Empty))
                    process.Kill();
            }
        }

        [Fact]
        public async Task UpdateApplication_SameVersion_DownloadsNothing()
        {
            Install("2.0.0");
            ServeUpdate("2.0.0");

            using (var autoUpdate = new AutoUpdate())
            {
                await autoUpdate.UpdateApplication();
            }

            // With equal versions the update stops after the description: update.json is the only
            // request.
            Assert.Equal(new[] { "/update.json" }, _server.Requests);
            Assert.Equal("2.0.0", InstalledVersion());
        }

        [Fact]
        public async Task UpdateApplication_FailingChecks_ThrowTheirMessages()
        {
            Install("1.0.0");
            using (var autoUpdate = new AutoUpdate())
            {
                var exception = await Assert.ThrowsAsync<Exception>(() => autoUpdate.UpdateApplication());
                // The server has no files yet, so it answers with MissingStatusCode, NotFound by
                // default.
                Assert.Equal(string.Format("Couldn't get update version info. File {0} is not found on server.", TestEnvironment.UpdateUri), exception.Message);

                // Any other status gives a message naming that status instead of the file.
                _server.MissingStatusCode = HttpStatusCode.InternalServerError;
                exception = await Assert.ThrowsAsync<Exception>(() => autoUpdate.UpdateApplication());
                Assert.Equal("Couldn't get update version info. Server response has status code InternalServerError", exception.Message);

                ServeUpdate("two");
                exception = await Assert.ThrowsAsync<Exception>(() => autoUpdate.UpdateApplication());
                Assert.Equal("Invalid remote version format (two)", exception.Message);

                ServeUpdate("2.0.0");
                // Without the key the local version can't be read. StartsWith leaves the rest of
                // that message unchecked.
                Registry.LocalMachine.DeleteSubKeyTree(UninstallKey);
                exception = await Assert.ThrowsAsync<Exception>(() => autoUpdate.UpdateApplication());
                Assert.StartsWith("Couldn't read local version", exception.Message);
            }
        }

        [Fact]
        public void Start_EachTickChecksAgainAfterAnErrorEntry()
        {
            using (var autoUpdate = new AutoUpdate())
            {
                autoUpdate.Start();

                // TimerPeriodInSecs is 1 and the server serves nothing, so every tick fails. Two
                // or more requests show that ticking goes on after a failure.
                Assert.True(TestEnvironment.WaitFor(() => _server.Requests.Count >= 2));
            }

            Assert.True(TestEnvironment.HasEntry(EventLogEntryType.Error, "AutoUpdate.OnTimerElapsed() error"));
        }

        private static void Install(string version)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", "PrivacyWall");
                key.SetValue("DisplayVersion", version);
                key.SetValue("InstallLocation", InstallLocation);
            }
        }

        private static string InstalledVersion()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(UninstallKey))
            {
                return (string)key.GetValue("DisplayVersion");
            }
        }

        /// <summary>
        /// The processes of the application that the tests laid out, whose command line holds the argument.
        /// </summary>
        private static List<Process> AppProcesses(string argument)
        {
            return Process.GetProcessesByName("PrivacyWall")
                .Where(process =>
                {
                    var commandLine = File.ReadAllText(string.Format("/proc/{0}/cmdline", process.Id));
                    return commandLine.StartsWith(InstallLocation) && commandLine.Contains(argument);
                })
                .ToList();
        }

        private void ServeUpdate(string version)
        {
            // Doubled braces are literal in string.Format, so version "2.0.0" yields {"Version":
            // "2.0.0", "Updater": ...}. The Updater points back at this server's installer path.
            var description = string.Format("{{\"Version\": \"{0}\", \"Updater\": \"http://127.0.0.1:8766/PrivacyWallSetup.exe\"}}", version);
            _server.Files["/update.json"] = Encoding.UTF8.GetBytes(description);
            // The served bytes are the setup executable beside the tests, which records its own
            // version in the key when run.
            _server.Files["/PrivacyWallSetup.exe"] = File.ReadAllBytes(Path.Combine(InstallLocation, "PrivacyWallSetup.exe"));
        }

        /// <summary>
        /// Serves the update description and the installer at the tests' UpdateUri, and records what is asked for.
        /// </summary>
        private sealed class UpdateServer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();

            /// <summary>
            /// Maps a path such as /update.json to its body. Tests change entries between calls to
            /// alter the answers.
            /// </summary>
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();

            /// <summary>
            /// Every path asked for, in arrival order, including ones answered with an error
            /// status.
            /// </summary>
            public readonly List<string> Requests = new List<string>();

            public HttpStatusCode MissingStatusCode = HttpStatusCode.NotFound;

            public UpdateServer()
            {
                // Host and port match UpdateUri and the Updater, so both requests arrive here.
                _listener.Prefixes.Add("http://127.0.0.1:8766/");
                _listener.Start();
                _listener.BeginGetContext(OnRequest, null);
            }

            private void OnRequest(IAsyncResult asyncResult)
            {
                // After Close the pending callback still runs, and EndGetContext on a closed
                // listener would throw.
                if (!_listener.IsListening)
                    return;

                var context = _listener.EndGetContext(asyncResult);
                // Waiting for the next request before handling this one keeps the server
                // answering; without it only the first request would be served.
                _listener.BeginGetContext(OnRequest, null);

                var path = context.Request.Url.AbsolutePath;
                Requests.Add(path);

                byte[] content;
                if (Files.TryGetValue(path, out content))
                    context.Response.OutputStream.Write(content, 0, content.Length);
                else
                    context.Response.StatusCode = (int)MissingStatusCode;

                // Close sends the response. A missing path gets an empty body with
                // MissingStatusCode.
                context.Response.Close();
            }

            public void Dispose()
            {
                _listener.Close();
            }
        }
    }
}
