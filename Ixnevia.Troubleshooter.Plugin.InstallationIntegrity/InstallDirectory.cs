/*
 * Checks that the Ixnevia executable recorded in the trace log runs from the folder stored in the
 * InstallFolder registry value, and can rewrite that value to match. RunTestAsync and RunFixAsync
 * both find the executable path by scanning the trace log for a "command line:" entry and confirm
 * that the file exists through the file-system service. They then open the Ixnevia key under HKLM,
 * trying the Wow6432Node view first. The test compares the executable's folder with the registry
 * value, and the fix writes that folder back with a trailing backslash. Exceptions inside the
 * check or the fix are caught, sent to SentryReporter and the logger, and turned into failed
 * results.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;
using Ixnevia.Troubleshooter.Plugin.Event;
using Ixnevia.Troubleshooter.Plugin.Services;
using Ixnevia.Troubleshooter.Services;
using Ixnevia.Troubleshooter.Services.FileSystem;
using RegistryHelper = Ixnevia.Troubleshooter.Services.RegistryHelper;

namespace Ixnevia.Troubleshooter.Plugin.InstallationIntegrity
{
    /// <summary>
    /// The Ixnevia installation location check
    /// </summary>
    public class InstallDirectory : IFixableTroubleshooterPlugin
    {
        /// <summary>
        /// Each service is set once in the constructor and, being readonly, is never replaced
        /// afterwards.
        /// </summary>
        private readonly ITraceLogParser _traceLogParser;
        private readonly ILoggerService _logger;
        private readonly IAnalyticsService _analyticsService;
        private readonly IFileSystemService _fileSystemService;
        private readonly RegistryHelper.IRegistryService _registryService;


        public string Name => "Registry Install Directory";

        public string Description => "Makes sure Ixnevia runs from registry-defined directory";

        public string IssueText => "";

        public OrderPreference OrderPreference => OrderPreference.Begin;

        public event EventHandler<TestProgressEventArgs> TestProgressChanged;

        public event EventHandler<TestCompletedEventArgs> TestCompleted;

        public event EventHandler<TestCompletedEventArgs> FixCompleted;

        public Category Category => Category.Ixnevia;

        /// <summary>
        /// A null provider leaves every service field null, since the null-conditional operator
        /// skips each Resolve call.
        /// </summary>
        public InstallDirectory(IIxneviaServiceProvider serviceResovler)
        {
            _traceLogParser = serviceResovler?.Resolve<ITraceLogParser>();
            _logger = serviceResovler?.Resolve<ILoggerService>();
            _analyticsService = serviceResovler?.Resolve<IAnalyticsService>();
            _fileSystemService = serviceResovler?.Resolve<IFileSystemService>();
            _registryService = serviceResovler?.Resolve<RegistryHelper.IRegistryService>();
        }

        /// <summary>
        /// Every path that cannot patch the registry yields the same "Unable to resolve issue"
        /// result. The 100% progress and FixCompleted events are raised after success and failure
        /// alike, and the same result is returned.
        /// </summary>
        public async Task<TestResult> RunFixAsync()
        {
            TestResult testResult;

            try
            {
                TestProgressChanged?.Invoke(
                    this, new TestProgressEventArgs(10, "Starting Fix", "Fix"));

                // The trace log is scanned again here instead of reusing a test result, so the fix
                // does not depend on an earlier RunTestAsync call.
                var actualProcessLocation = GetIxneviaProcessRunningLocationFromTrace();
                if (string.IsNullOrEmpty(actualProcessLocation))
                {
                    // No ixnevia found in logs so we don't want to run.
                    testResult = new TestResult(false, "Unable to resolve issue");
                }
                else if (!await _fileSystemService.ExistsAsync(new FileInfo(actualProcessLocation)))
                {
                    // A path found in the log whose file is absent on disk is never written to the
                    // registry.
                    testResult = new TestResult(false, "Unable to resolve issue");
                }
                else
                {
                    // Change registry path
                    var patchRegistryResult = await SetIxneviaInstallPathInRegistry(actualProcessLocation);
                    _logger.Info($"Ixnevia installDirectory regisitry patch result: {patchRegistryResult}");
                    if (!patchRegistryResult)
                    {
                        testResult = new TestResult(false, "Unable to resolve issue");
                    }
                    else
                    {
                        testResult = new TestResult(true, "Issue has been resolved");
                    }
                }
            }
            catch (Exception e)
            {
                // Besides the failed result, the exception is tracked in analytics under
                // "Registry-Install-Directory.RunFixAsync".
                SentryReporter.Instance.Capture(e);
                testResult = new TestResult(false, "Unable to resolve issue");
                _logger.Error($"Unable to resolve issue - {Name} - {e} ");
                TrackException("RunFixAsync", this);
            }

            TestProgressChanged?.Invoke(
               this, new TestProgressEventArgs(100, "Fix complete", "Fix"));
            FixCompleted?.Invoke(this,
                new TestCompletedEventArgs(testResult));
            return testResult;
        }

        /// <summary>
        /// Runs the check, then sets "No Issues Detected" when the result carries no details,
        /// before raising the 100% progress and TestCompleted events.
        /// </summary>
        public async Task<TestResult> RunTestAsync()
        {
            var result = await VerifyOWinstallLocation();

            TestProgressChanged?.Invoke(
                this, new TestProgressEventArgs(100, "Test complete", "Test"));
            if (result.Details == null)
            {
                result.Details = "No Issues Detected";
            }
            TestCompleted?.Invoke(this,
                new TestCompletedEventArgs(result));
            return result;
        }

        /// <summary>
        /// Outcomes are: no registry value gives "Issues Detected!" through the catch; no log entry
        /// passes with "No ixnevia logs found"; a missing executable fails; a folder mismatch
        /// fails; otherwise the check passes.
        /// </summary>
        private async Task<TestResult> VerifyOWinstallLocation()
        {
            TestResult testResult;
            try
            {
                var installPath = await GetIxneviaInstallPathFromRegistry();
                _logger.Info("Ixnevia install path from registry: " + installPath);

                if (string.IsNullOrEmpty(installPath))
                {
                    _logger.Error("Failed to find install path in registry");
                    var errorMessage = "Failed to find install path in registry";
                    testResult = new TestResult(false, errorMessage);
                    // Throwing sends this case through the catch below, whose result replaces the
                    // one built here and which also reports to SentryReporter and analytics.
                    throw new Exception(errorMessage);
                }

                var ixneviaLocation = GetIxneviaProcessRunningLocationFromTrace();
                if (string.IsNullOrEmpty(ixneviaLocation))
                {
                    string message = "No ixnevia logs found";
                    _logger.Error(message);
                    // A missing log entry counts as a pass, as there is no running location to
                    // compare the registry value with.
                    return new TestResult(true, message);
                }
                else
                    _logger.Info("Actual Process locaiton: " + ixneviaLocation);

                var ixneviaExecutable = new FileInfo(ixneviaLocation);
                if (!await _fileSystemService.ExistsAsync(ixneviaExecutable))
                {
                    return new TestResult(false, "Ixnevia process doesn't exist in trace location");
                }

                var installPathInfo = new DirectoryInfo(installPath);
                // The match needs the registry value to end in a backslash, the form that the fix
                // writes, as the directory name is compared with one backslash appended; case is
                // ignored, as in Windows paths. Example: C:\Games\Ixnevia\Ixnevia.exe gives
                // "C:\Games\Ixnevia\", and a registry value of "C:\Games\Ixnevia" reports a
                // mismatch.
                if (!string.Equals(ixneviaExecutable.DirectoryName + "\\", installPathInfo.FullName, StringComparison.OrdinalIgnoreCase))
                {
                    string resultMessage = "Ixnevia launched from alternative location";
                    testResult = new TestResult(false, resultMessage);
                    _logger.Error(resultMessage);
                }
                else
                {
                    testResult = new TestResult(true);
                }
            }
            catch (Exception e)
            {
                SentryReporter.Instance.Capture(e);
                testResult = new TestResult(false, "Issues Detected!");
                _logger.Error($"Error while performing check - {Name} - {e} ");
                TrackException("VerifyOWinstallLocation", this);
            }

            return testResult;
        }

        /// <summary>
        /// Returns Ixnevia process' path from trace log
        /// e.g. C:\Users\{username}\AppData\Local\Ixnevia\Ixnevia.exe
        /// </summary>
        private string GetIxneviaProcessRunningLocationFromTrace()
        {
            // The parser must initialize before reading. If it does not, the lookup gives null,
            // which the test treats as a pass and the fix as a failure.
            _traceLogParser.Initialize();
            if (!_traceLogParser.IsInitialized)
                return null;
            while (!_traceLogParser.IsLast)
            {
                var current = _traceLogParser.GetNext();
                // Only the first entry whose message contains "command line:" decides the result.
                // When the regex finds no executable there, the scan ends with null instead of
                // moving on.
                if (current != null && current.Message.Contains("command line:"))
                {
                    // The greedy group captures everything after "command line: " up to the last
                    // "Ixnevia.exe" in the parser's current line.
                    Regex pattern = new Regex(@"command line: (.*Ixnevia.exe)");
                    // The regex runs on the parser's CurrentLine rather than on current.Message.
                    var match = pattern.Matches(_traceLogParser.CurrentLine);

                    if (match.Count > 0)
                    {
                        // The parser is stopped once a path has been found.
                        _traceLogParser.Stop();
                        return match[0].Groups[1].Value;
                    }

                    return null;
                }
            }

            return null;
        }

        private async Task<string> GetIxneviaInstallPathFromRegistry()
        {
            var key = await GetIxneviaLocalMachineRegistryKey();
            if (key == null)
                return null;

            // A read error, or a value that is not a string, gives null. The key is disposed in
            // every case once it has been opened.
            try { return key.GetValue("InstallFolder") as string; }
            catch { return null; }
            finally { key.Dispose(); }
        }

        private async Task<bool> SetIxneviaInstallPathInRegistry(string path)
        {
            var proccessLocation = new FileInfo(path);

            var key = await GetIxneviaLocalMachineRegistryKey(true);
            if (key == null)
                return false;

            // The trailing backslash stores the folder in the form that VerifyOWinstallLocation
            // compares against. For example, C:\Games\Ixnevia\Ixnevia.exe is stored as
            // "C:\Games\Ixnevia\".
            try { key.SetValue("InstallFolder", proccessLocation.DirectoryName + "\\"); }
            catch (Exception e)
            {
                SentryReporter.Instance.Capture(e);
                _logger.Error($"Unable to resolve issue - {Name} - {e} ");
                return false;
            }
            finally { key.Dispose(); }

            return true;
        }

        /// <summary>
        /// Returns null when neither key exists or when the registry service throws. Callers own
        /// any key returned and dispose it themselves. The writable flag is passed to both open
        /// attempts.
        /// </summary>
        private async Task<RegistryKey> GetIxneviaLocalMachineRegistryKey(bool writable = false)
        {
            try
            {
                // The Wow6432Node view is tried first; SOFTWARE\Ixnevia is opened only when that
                // key is absent.
                var local = await _registryService.LocalMachineOpenKey(@"SOFTWARE\Wow6432Node\Ixnevia", writable);
                if (local == null)
                {
                    local = await _registryService
                .LocalMachineOpenKey(@"SOFTWARE\Ixnevia", writable);
                }
                return local;
            }
            catch (Exception e)
            {
                SentryReporter.Instance.Capture(e);
                return null;
            }
        }

        private void TrackException(string component, ITroubleshooterPlugin sender)
        {
            // Spaces in the plugin name become hyphens, so this plugin with
            // "VerifyOWinstallLocation" gives
            // "Registry-Install-Directory.VerifyOWinstallLocation".
            var ProblemName = sender.Name.Replace(' ', '-') + "." + component;

            _analyticsService.SendAnalytics(400020, ProblemName, true);
        }
    }
}
