/*
 * Checks whether the client application can start. It reads the install folder from the
 * local-machine registry, trying the 32-bit WOW6432Node key before the native key, then confirms
 * that Ixnevia.exe exists there. It then starts the executable and polls for a top-level window
 * with a fixed title. RunTestAsync wraps the check and turns any exception into a failed result
 * that is reported to Sentry, the log and analytics. In every case it then raises the progress
 * event and then the completed event.
 */
using Ixnevia.Troubleshooter.Plugin.Event;
using Ixnevia.Troubleshooter.Plugin.Services;
using Ixnevia.Troubleshooter.Services;
using Ixnevia.Troubleshooter.Services.FileSystem;
using Ixnevia.Troubleshooter.Services.ProcessHelper;
using Ixnevia.Troubleshooter.Services.RegistryHelper;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Ixnevia.Troubleshooter.Plugin.PelreVik
{
    public class PelreVik : ITroubleshooterPlugin
    {
        private readonly ILoggerService _logger;
        private readonly IAnalyticsService _analyticsService;
        private readonly IFileSystemService _fileSystemService;
        private readonly IProcessHelperService _ProcessHelperService;
        private readonly IRegistryService _registryService;

        /// <summary>
        /// Callers pass IntPtr.Zero as the class name, so only the window title is matched.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true)]
        public static extern IntPtr FindWindow(IntPtr lpClassName, string lpWindowName);

        [DllImport("user32.dll", EntryPoint = "SendMessage", SetLastError = true)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wparam, IntPtr lparam);

        /// <summary>
        /// Name also feeds the error log text and, with spaces turned into hyphens, the analytics
        /// error key.
        /// </summary>
        public string Name => "Run Ixnevia";

        public string Description => "Checking if Ixnevia can run";

        public OrderPreference OrderPreference => OrderPreference.FirstPreference;

        public Plugin.Category Category => Plugin.Category.Ixnevia;

        public string IssueText => "";

        public event EventHandler<TestProgressEventArgs> TestProgressChanged;
        public event EventHandler<TestCompletedEventArgs> TestCompleted;

        public PelreVik(IIxneviaServiceProvider serviceResovler)
        {
            // With a null provider, every service field stays null instead of throwing here.
            _logger = serviceResovler?.Resolve<ILoggerService>();
            _analyticsService = serviceResovler?.Resolve<IAnalyticsService>();
            _fileSystemService = serviceResovler?.Resolve<IFileSystemService>();
            _ProcessHelperService = serviceResovler?.Resolve<IProcessHelperService>();
            _registryService = serviceResovler?.Resolve<IRegistryService>();
        }

        public async Task<TestResult> RunTestAsync()
        {
            TestResult testResult;

            try
            {
                var isValid = await CanLaunchIxnevia();
                // The boolean comes straight from the launch check; only the message differs
                // between the two outcomes.
                testResult = isValid ? new TestResult(isValid, "No Issues Detected") : new TestResult(isValid, "Issues Detected!");
            }
            catch (Exception e)
            {
                // An exception from any step of the check becomes a false result rather than
                // propagating to the caller.
                SentryReporter.Instance.Capture(e);
                testResult = new TestResult(false, "Error while performing check");
                _logger.Error($"Error while performing check - {Name} - {e} ");
                TrackException(nameof(RunTestAsync), this);
            }

            // Both events fire after success and failure alike, with progress fixed at 100 and
            // raised before completion.
            TestProgressChanged?.Invoke(this, new TestProgressEventArgs(100, "Test complete", "Test"));
            TestCompleted?.Invoke(this, new TestCompletedEventArgs(testResult));

            return testResult;
        }

        private async Task<bool> CanLaunchIxnevia()
        {
            string ixneviaDir = await GetIxneviaDirectoryPath();

            if (ixneviaDir == null)
            {
                _logger.Error("Ixnevia install dir not found");
                return false;
            }

            // The executable path built here is also the path checked for existence, so the check
            // and the launch always refer to the same file.
            var psi = getClientProcessStartInfo(ixneviaDir);

            //check if the client exe exists
            if (!await _fileSystemService.ExistsAsync(new FileInfo(psi.FileName)))
            {
                _logger.Error("Ixnevia.exe is not found");
                return false;
            }
            else _logger.Info("Ixnevia.exe is found");

            //launch ixnevia

            //don't use the IProcessHelper(launchProcessAsUser) it causes losing the trust of Ixnevia which cause losing the window
            var proc = await _ProcessHelperService.StartAsync(psi, false);
            // A null process from the helper is counted as a failed launch, and the window is not
            // polled.
            if (proc == null)
            {
                _logger.Error("Launching Ixnevia.exe seemed to have failed");
                return false;
            }

            // wait 10 seconds (optimistic)
            int waitAttempts = 0;
            // The loop makes 20 tries at 500 ms each, about 10 seconds. Because the delay comes
            // before each lookup, even a quick start waits at least 500 ms.
            while (waitAttempts < 20)
            {
                await Task.Delay(500);
                // A nonzero handle means the window with this exact title now exists. That alone
                // is taken as proof the client launched.
                var serverWindow = FindWindow(IntPtr.Zero, "IxneVia Server");
                var windowNotFound = serverWindow == IntPtr.Zero;
                if (!windowNotFound)
                    return true;
                waitAttempts++;
            }

            _logger.Error("Launching Ixnevia.exe seemed to have failed (we waited for 10 seconds).  We will show the full installation");
            return false;
        }

        private void TrackException(string component, ITroubleshooterPlugin sender)
        {
            // Spaces in the name become hyphens, e.g. "Run Ixnevia" with "RunTestAsync" gives
            // "Run-Ixnevia.RunTestAsync".
            var error = sender.Name.Replace(' ', '-') + "." + component;
            _analyticsService.SendAnalytics(400020, error, true);
        }

        private async Task<string> GetIxneviaDirectoryPath() =>
            await GetRegistryValueFromLocalMachine("InstallFolder");

        private async Task<string> GetRegistryValueFromLocalMachine(string valueName)
        {
            // The native key is opened only when the WOW6432Node lookup returns null. If neither
            // exists, localKey stays null.
            var localKey = await _registryService.LocalMachineOpenKey(
                    "SOFTWARE\\Wow6432Node\\Ixnevia",
                    false
                ) ??
                await _registryService.LocalMachineOpenKey(
                    "SOFTWARE\\Ixnevia",
                    false
                );

            // A using block accepts a null resource, so a missing key yields a null value. The
            // caller then treats that null as "not installed".
            using (localKey)
                return localKey?.GetValue(valueName)?.ToString();
        }

        private static ProcessStartInfo getClientProcessStartInfo(string ixneviaInstalledDir)
        {
            // The working directory is set to the install folder, so the started process resolves
            // relative paths from there.
            return new ProcessStartInfo
            {
                FileName = Path.Combine(ixneviaInstalledDir, "Ixnevia.exe"),
                Arguments = "",
                WorkingDirectory = ixneviaInstalledDir
            };
        }
    }
}
