using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// The tests share the event log, the registry, the named pipe and the application's process name
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Points Mono's registry at a folder of the test run's own, the event log at a new folder for each test,
    /// and the service's settings at the tests' update server.
    /// </summary>
    public static class TestEnvironment
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), string.Format("AutoUpdateServiceTests{0}", Process.GetCurrentProcess().Id));

        public const string UpdateUri = "http://127.0.0.1:8766/update.json";

        private static int _eventLogCount;

        static TestEnvironment()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));

            // Mono's settings provider reads no App.config of a test assembly: the values are set here
            var settingsType = typeof(AutoUpdateService.AutoUpdate).Assembly.GetType("AutoUpdateService.Properties.Settings");
            var settings = (ApplicationSettingsBase)settingsType.GetProperty("Default").GetValue(null);
            settings["UpdateUri"] = UpdateUri;
            settings["TimerPeriodInSecs"] = 1;
        }

        public static void UseNewEventLog()
        {
            var folder = Path.Combine(Folder, string.Format("eventlog{0}", Interlocked.Increment(ref _eventLogCount)));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", string.Format("local:{0}", folder));
        }

        public static bool HasEntry(EventLogEntryType type, string message)
        {
            return EventLog.Exists("Application") && new EventLog("Application").Entries.Cast<EventLogEntry>()
                .Any(entry => entry.EntryType == type && entry.Message.Contains(message));
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            for (var i = 0; i < seconds * 10; i++)
            {
                try
                {
                    if (condition())
                        return true;
                }
                catch (NullReferenceException)
                {
                    // An event log entry that is being written can't be read yet
                }
                Thread.Sleep(100);
            }

            return condition();
        }
    }
}
