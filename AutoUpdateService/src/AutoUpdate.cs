/*
 * Periodically checks a remote JSON descriptor for a newer PrivacyWall version and, when one
 * exists, replaces the installed application. Each tick runs UpdateApplication. It compares the
 * remote version with the DisplayVersion in the registry uninstall entries. It asks a running
 * instance to quit over a named pipe and waits for its process to vanish. Then it downloads and
 * silently runs the installer and relaunches the application. The descriptor parsed during the
 * check is kept in _appUpdaterParams and later read by GetInstaller, so the check must run before
 * the download.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Microsoft.Win32;
using Newtonsoft.Json;
using AutoUpdateService.Properties;
using PrivacyWall.Common;
using Timer = System.Timers.Timer;

namespace AutoUpdateService
{
    public class AutoUpdate : IDisposable
    {
        #region Constants

        private const string AppName = "PrivacyWall";

        #endregion

        #region Private fields

        private bool _disposed;

        /// <summary>
        /// Fires OnTimerElapsed repeatedly; the handler stops it for the duration of each update so
        /// ticks never overlap, and restarts it afterwards.
        /// </summary>
        private readonly Timer _timer;

        /// <summary>
        /// Both the native and the 32-bit uninstall lists are searched in this order, and the first
        /// entry whose DisplayName equals AppName wins.
        /// </summary>
        private readonly string[] _uninstallKeys =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        private readonly NamedPipeService _namedPipeTransmitter;

        /// <summary>
        /// Filled by GetRemoteVersion and read by GetInstaller; it stays null until a version check
        /// has completed.
        /// </summary>
        private AppUpdaterParams _appUpdaterParams;

        #endregion

        #region Constructors

        public AutoUpdate()
        {
            _disposed = false;

            // The setting is in seconds and the timer takes milliseconds, so a value of 3600 gives
            // 3,600,000 ms, one hour. The timer stays idle until Start is called.
            _timer = new Timer(Settings.Default.TimerPeriodInSecs * 1000.0);
            _timer.Elapsed += OnTimerElapsed;

            // Created once and reused for every quit request; its exception event is routed to
            // OnNamedPipeTransmitterExceptionThrown.
            _namedPipeTransmitter = GetNamedPipeTransmitter();
        }

        #endregion

        #region Public methods

        public void Start()
        {
            _timer.Start();
        }

        public void Stop()
        {
            _timer.Stop();
        }

        #endregion

        #region Private methods

        #region UpdateApplication

        /// <summary>
        /// Returns quietly when no newer version exists or the running application could not be
        /// stopped, leaving the application as it is. If no instance was running, it is still
        /// launched after the install. Failures in the download or install propagate after the
        /// finally block relaunches the application, and an exception from that relaunch replaces
        /// any earlier one.
        /// </summary>
        public async Task UpdateApplication()
        {
            if (!await CheckUpdateAvailability())
                return;

            if (!StopUpdatedApplication())
                return;

            // The application is started again even when the update fails
            try
            {
                await StartUpdater();
            }
            finally
            {
                StartUpdatedApplication();
            }
        }

        #endregion

        #region Shared

        private NamedPipeService GetNamedPipeTransmitter()
        {
            var namedPipeTransmitter = new NamedPipeService(Constants.NamedPipeName);
            namedPipeTransmitter.ExceptionThrown += OnNamedPipeTransmitterExceptionThrown;

            EventLogger.Info(string.Format("NamedPipes transmitter initialized successfully (named pipe: \"{0}\")",
                Constants.NamedPipeName));

            return namedPipeTransmitter;
        }

        /// <summary>
        /// A null or empty reply counts as failure without being logged; any other reply is parsed
        /// and judged by ProcessMessageResponse.
        /// </summary>
        private bool SendMessage(NamedPipeMessage message)
        {
            var responseString = _namedPipeTransmitter.SendMessageWithResponse(message.ToString(), Constants.NamedPipesMessageEncoding);
            if (string.IsNullOrEmpty(responseString))
                return false;

            var responseMessage = new NamedPipeMessage(responseString);
            return ProcessMessageResponse(message, responseMessage);
        }

        private bool ProcessMessageResponse(NamedPipeMessage message, NamedPipeMessage responseMessage)
        {
            if (responseMessage.Type == Constants.SuccessResponse)
                return true;

            // The reply's data is appended after ". " only when present, so the log line ends with
            // the responder's reason when it supplied one.
            var data = (responseMessage.HasData ? string.Format(". {0}", responseMessage.Data) : string.Empty);
            EventLogger.Error(string.Format("Message \"{0}\" delivery error{1}", message.Type, data));

            return false;
        }

        #endregion

        #region CheckUpdateAvailability

        private async Task<bool> CheckUpdateAvailability()
        {
            var remoteVersion = await GetRemoteVersion();
            var localVersion = GetLocalVersion();
            // System.Version compares component by component and ranks missing components lower.
            // Remote 2.1.0 beats local 2.0.5 and also beats local 2.1, while an equal or older
            // remote version returns false.
            var result = remoteVersion > localVersion;

            if (result)
                EventLogger.Info(string.Format("New version of application found (new version: {0}, installed version: {1})", remoteVersion, localVersion));

            return result;
        }

        private async Task<Version> GetRemoteVersion()
        {
            var url = Settings.Default.UpdateUri;

            using (var client = new HttpClient())
            using (var response = await client.GetAsync(url))
            {
                // Any status other than 200 throws, which aborts the whole cycle before anything
                // is stopped or downloaded.
                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                        break;
                    case HttpStatusCode.NotFound:
                        throw new Exception(string.Format("Couldn't get update version info. File {0} is not found on server.", url));
                    default:
                        throw new Exception(string.Format("Couldn't get update version info. Server response has status code {0}", response.StatusCode));
                }

                using (var content = response.Content)
                {
                    var str = await content.ReadAsStringAsync(); 
                    // Caches the whole descriptor, including the Updater address used later for
                    // the download, not only the version string.
                    _appUpdaterParams = JsonConvert.DeserializeObject<AppUpdaterParams>(str);

                    Version version;
                    // TryParse needs two to four numeric components, so a remote version of "3"
                    // fails and throws rather than skipping the update.
                    if (!Version.TryParse(_appUpdaterParams.Version, out version))
                        throw new Exception(string.Format("Invalid remote version format ({0})", _appUpdaterParams.Version));

                    return version;
                }
            }
        }

        private Version GetLocalVersion()
        {
            foreach (var uninstallKey in _uninstallKeys)
            {
                using (var uninstallRegistryKey = Registry.LocalMachine.OpenSubKey(uninstallKey))
                {
                    if (null == uninstallRegistryKey)
                        continue;

                    foreach (var name in uninstallRegistryKey.GetSubKeyNames())
                    {
                        using (var productKey = uninstallRegistryKey.OpenSubKey(name))
                        {
                            // OpenSubKey can return null for an entry that cannot be opened, hence
                            // the null-conditional; entries without a DisplayName are skipped.
                            var productName = (string)productKey?.GetValue("DisplayName");
                            if ((null == productName) || (productName != AppName))
                                continue;

                            var versionStr = (string)productKey.GetValue("DisplayVersion");
                            Version version;
                            // A matching entry with a malformed DisplayVersion throws at once
                            // instead of trying later entries.
                            if (!Version.TryParse(versionStr, out version))
                                throw new Exception(string.Format("Invalid local version format ({0})", versionStr));

                            return version;
                        }
                    }
                }
            }

            // Reached when no uninstall entry in either list is named exactly AppName; the
            // exception aborts the update cycle.
            throw new Exception("Couldn't read local version, probably application in not installed)");
        }

        #endregion

        #region StopUpdatedApplication

        private bool StopUpdatedApplication()
        {
            // A process that is not running needs no quit request, so stopping counts as done.
            if (!IsProcessStarted())
                return true;

            // Short-circuit: the exit wait happens only when the quit command got a success reply.
            return SendMessage(new NamedPipeMessage(Constants.QuitCommand)) && IsProcessExited();
        }

        private bool IsProcessStarted()
        {
            // Matches by process name without the .exe extension; any number of instances counts
            // as started.
            var processes = Process.GetProcessesByName(AppName);

            var result = 0 != processes.Length;

            EventLogger.Info(result
                    ? string.Format("Process {0} is started, termination is required", AppName)
                    : string.Format("Process {0} is not started, termination is not required", AppName));

            return result;
        }

        private bool IsProcessExited()
        {
            // Polls up to 100 times at 100 ms intervals, giving the application about ten seconds
            // to exit. This blocks the calling thread rather than awaiting.
            for (var i = 0; i < 100; i++)
            {
                var processes = Process.GetProcessesByName(AppName);
                if (0 == processes.Length)
                {
                    EventLogger.Info(string.Format("Process {0} terminated successfully", AppName));
                    return true;
                }

                Thread.Sleep(100);
            }

            EventLogger.Error(string.Format("Process {0} is not stopped", AppName));

            return false;
        }

        #endregion

        #region StartUpdater

        private async Task StartUpdater()
        {
            // After the installer finishes, the registry is read again so the logged version is
            // the one now registered; a missing entry throws here.
            var fullFileName = await GetInstaller();
            InstallApplication(fullFileName);

            var version = GetLocalVersion();
            EventLogger.Info(string.Format("Application is successfully updated to version {0}", version));
        }

        private async Task<string> GetInstaller()
        {
            var fileName = _appUpdaterParams.Updater;
            // Only the last path segment of the Updater address is kept, so an address ending in
            // /setup.exe is saved as setup.exe in the shared application-data folder below.
            var name = Path.GetFileName(fileName);

            var folder = string.Format(@"{0}\PrivacyWall\AutoUpdateService",
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

            var fullFileName = string.Format(@"{0}\{1}", folder, name);

            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            using (var client = new HttpClient())
            using (var response = await client.GetAsync(fileName))
            {
                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                        break;
                    case HttpStatusCode.NotFound:
                        throw new Exception(string.Format("Couldn't get installer file. File {0} is not found on server.", fileName));
                    default:
                        throw new Exception(string.Format("Couldn't get installer file. Server response has status code {0}", response.StatusCode));
                }

                using (var content = response.Content)
                {
                    var bytes = await content.ReadAsByteArrayAsync();
                    // An earlier download with the same name is removed before writing. The whole
                    // installer is held in memory as one byte array first.
                    if (File.Exists(fullFileName))
                        File.Delete(fullFileName);

                    File.WriteAllBytes(fullFileName, bytes);
                }
            }

            EventLogger.Info(string.Format("Installer file {0} downloaded successfully to the folder {1}", name, folder));

            return fullFileName;
        }

        private void InstallApplication(string fullFileName)
        {
            EventLogger.Info(string.Format("Starting installer file {0}...", fullFileName));

            // The argument string is passed to the installer unchanged; UseShellExecute must be
            // false for the output redirection to be allowed.
            using (var process = new Process
            {
                StartInfo =
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    FileName = fullFileName,
                    Arguments = "/SP- /VERYSILENT /SUPPRESSMSGBOXES /UPDATE"
                }
            })
            {
                process.Start();
                EventLogger.Info(string.Format("Installer file {0} started successfully", fullFileName));

                // Waits without a timeout and does not consult the exit code; StartUpdater judges
                // the result only by re-reading the registry afterwards.
                process.WaitForExit();
                EventLogger.Info(string.Format("Installer file {0} finished", fullFileName));
            }
        }

        #endregion

        #region StartUpdatedApplication

        private void StartUpdatedApplication()
        { 
            var fullFileName = GetAppCommand();

            EventLogger.Info("Starting updated application...");
            // Hands the full command line, including --autostart, to LaunchInUserDesktop.Launch.
            LaunchInUserDesktop.Launch(fullFileName);
            EventLogger.Info("Updated application is started successfully");
        }

        private string GetAppCommand()
        {
            foreach (var uninstallKey in _uninstallKeys)
            {
                using (var uninstallRegistryKey = Registry.LocalMachine.OpenSubKey(uninstallKey))
                {
                    if (null == uninstallRegistryKey)
                        continue;

                    foreach (var name in uninstallRegistryKey.GetSubKeyNames())
                    {
                        using (var productKey = uninstallRegistryKey.OpenSubKey(name))
                        {
                            var productName = (string)productKey?.GetValue("DisplayName");
                            if ((null == productName) || (productName != AppName))
                                continue;

                            var location = (string)productKey.GetValue("InstallLocation");
                            // InstallLocation is concatenated without a separator, so it must end
                            // with a backslash: C:\Program Files\ yields C:\Program
                            // Files\PrivacyWall\PrivacyWall.exe. A missing InstallLocation formats
                            // as empty and leaves a relative path.
                            var fullFileName = string.Format(@"{0}{1}\{2}.exe", location, AppName, AppName);
                            EventLogger.Info(string.Format("Application file name is {0}", fullFileName));

                            // The existence check turns a wrong registry location into a clear
                            // error before any launch is attempted.
                            if (!File.Exists(fullFileName))
                                throw new Exception(string.Format("Updated application file {0} is not found", fullFileName));

                            var command = string.Format(@"{0} --autostart", fullFileName);
                            EventLogger.Info(string.Format("Application command is {0}", command));

                            return command;
                        }
                    }
                }
            }

            throw new Exception("Couldn't read application file name, probably application in not installed)");
        }

        #endregion

        #region Events

        /// <summary>
        /// Async void, so every exception is caught and logged here because none can reach a
        /// caller. Stopping the timer first keeps a long update from being re-entered by the next
        /// tick.
        /// </summary>
        private async void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                _timer.Stop();

                await UpdateApplication();
            }
            catch (Exception exception)
            {
                EventLogger.Error(exception, "AutoUpdate.OnTimerElapsed() error");
            }
            finally
            {
                // A service stopped during the update has disposed the timer
                if (!_disposed)
                    _timer.Start();
            }
        }

        /// <summary>
        /// Timeouts are dropped without logging; every other exception raised by the transmitter is
        /// logged.
        /// </summary>
        private void OnNamedPipeTransmitterExceptionThrown(object sender, ExceptionThrownEventArgs e)
        {
            //Exception: connection timeout
            if (e.Exception is System.TimeoutException)
                return;

            EventLogger.Error(e.Exception, "AutoUpdate.NamedPipeTransmitter error");
        }

        #endregion

        #endregion

        #region IDisposable

        /// <summary>
        /// Repeated calls do nothing because of _disposed. Setting the flag also stops
        /// OnTimerElapsed from restarting the timer when an in-flight update ends. Called with
        /// false, only the flag is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                _timer.Stop();
                _timer.Elapsed -= OnTimerElapsed;
                _timer.Dispose();

                _namedPipeTransmitter.ExceptionThrown -= OnNamedPipeTransmitterExceptionThrown;
            }

            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
