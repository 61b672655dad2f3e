/*
 * Tests the service's two ways of running, both of which log their start and stop to the
 * Application event log. In the first, the service runs as a console app and reads Enter from
 * standard input. In the second, it runs under mono-service and a TERM signal stops it. The
 * constructor points the event log at a fresh folder, so entries from earlier tests can't satisfy
 * the assertions.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class AutoUpdateServiceTests
    {
        public AutoUpdateServiceTests()
        {
            TestEnvironment.UseNewEventLog();
        }

        [Fact]
        public void RunAsConsoleApp_PrintsPromptAndStopsOnEnter()
        {
            var output = new StringWriter();
            var input = System.Console.In;
            var console = System.Console.Out;
            // The newline is the Enter press that lets RunAsConsoleApp return instead of waiting
            // on the keyboard.
            System.Console.SetIn(new StringReader("\n"));
            System.Console.SetOut(output);
            try
            {
                new AutoUpdateService.AutoUpdateService().RunAsConsoleApp();
            }
            finally
            {
                System.Console.SetIn(input);
                System.Console.SetOut(console);
            }

            Assert.Contains("Desktop Proxy AutoUpdate service started", output.ToString());
            Assert.Contains("Press <ENTER> to stop...", output.ToString());
            Assert.True(TestEnvironment.HasEntry(EventLogEntryType.Information, "Service started successfully"));
            Assert.True(TestEnvironment.HasEntry(EventLogEntryType.Information, "Service stopped successfully"));
        }

        [Fact]
        public void MonoService_RunsTheServiceUntilItIsStopped()
        {
            var exe = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "AutoUpdateService.exe");
            var lockFile = Path.Combine(TestEnvironment.Folder, "AutoUpdateService.lock");
            // The -l option keeps mono-service's lock file inside this run's own folder.
            var startInfo = new ProcessStartInfo("mono-service", string.Format("--debug -l:{0} {1}", lockFile, exe))
            {
                UseShellExecute = false
            };

            var service = Process.Start(startInfo);
            try
            {
                Assert.True(TestEnvironment.WaitFor(() => TestEnvironment.HasEntry(EventLogEntryType.Information, "Service started successfully")));
                Assert.False(service.HasExited);

                // TERM is how mono-service is asked to stop, which must write the stopped entry
                // before the process exits.
                Process.Start("kill", string.Format("-TERM {0}", service.Id)).WaitForExit();

                Assert.True(service.WaitForExit(20000));
                Assert.True(TestEnvironment.HasEntry(EventLogEntryType.Information, "Service stopped successfully"));
            }
            finally
            {
                // A failed assertion can leave the service running; killing it keeps it from
                // outliving the test.
                if (!service.HasExited)
                    service.Kill();
            }
        }
    }
}
