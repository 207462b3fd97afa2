/*
 * Checks that an installed program's files are present and carry an accepted code signature, and
 * can reinstall the program as a fix. The test reads the install folder and version from the
 * local-machine registry, builds a fixed list of candidate directories and looks for every name in
 * Constants.FileNames in each of them. Names never found anywhere are reported as missing. Names
 * found but unsigned, or signed with a certificate whose thumbprint or serial is not accepted, are
 * reported as broken. Both lists go to the log and to analytics, and every run ends with progress
 * 100 and a completion event. The fix runs setup from the install folder and falls back to
 * download-and-install when setup exits non-zero.
 */
using Microsoft.Win32;
using Ixnevia.Troubleshooter.Plugin;
using Ixnevia.Troubleshooter.Plugin.Common;
using Ixnevia.Troubleshooter.Plugin.Event;
using Ixnevia.Troubleshooter.Plugin.Services;
using Ixnevia.Troubleshooter.Services;
using Ixnevia.Troubleshooter.Services.FileSystem;
using Ixnevia.Troubleshooter.Services.RegistryHelper;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixnevia.Troubleshooter.Plugin.SignatureTester
{
    public class OWSignitureVerifier : IFixableTroubleshooterPlugin
    {
        private readonly ISetupRunnerService _setupRunnerService;
        private readonly ILoggerService _logger;
        private readonly IAnalyticsService _analyticsService;
        private readonly IFileSystemService _fileSystemService;
        private readonly IRegistryService _registryService;
        private readonly ISigintureHelperService _signitureHelper;
        /// <summary>
        /// Rebuilt by SetIxneviaDirectories on each test run: the install root, the version folder,
        /// its Resources and plugins64 subfolders, then three folders under Common Files.
        /// </summary>
        readonly ArrayList _ixneviaDirectories = new ArrayList();
        /// <summary>
        /// Refilled with every expected name at each test run; a name is removed once found in any
        /// directory, so only names absent from all directories are reported.
        /// </summary>
        private List<string> _missingFiles = new List<string>();
        /// <summary>
        /// Also used to build log messages and the exception analytics label in TrackException.
        /// </summary>
        public string Name => "Ixnevia Resources Integrity";

        public string Description => "Verifies that Ixnevia is digitally signed";

        public Category Category => Category.Ixnevia;

        public OrderPreference OrderPreference => OrderPreference.Highest;

        public string IssueText => "";
        public event EventHandler<TestProgressEventArgs> TestProgressChanged;
        public event EventHandler<TestCompletedEventArgs> TestCompleted;
        public event EventHandler<TestCompletedEventArgs> FixCompleted;

        public OWSignitureVerifier(IIxneviaServiceProvider serviceResovler)
        {
            // With a null provider every service field stays null, because of the null-conditional
            // calls.
            _setupRunnerService = serviceResovler?.Resolve<ISetupRunnerService>();
            _logger = serviceResovler?.Resolve<ILoggerService>();
            _analyticsService = serviceResovler?.Resolve<IAnalyticsService>();
            _fileSystemService = serviceResovler?.Resolve<IFileSystemService>();
            _registryService = serviceResovler?.Resolve<IRegistryService>();
            _signitureHelper = serviceResovler?.Resolve<ISigintureHelperService>();
        }

        /// <summary>
        /// Reports progress 10, then runs setup and maps its exit code to a result. On exit code 0
        /// it reports success; otherwise it hands this plugin and the progress handler to
        /// DownloadAndinstall and builds the result from the returned flag and message. On success
        /// or failure it ends with progress 100 and FixCompleted.
        /// </summary>
        public async Task<TestResult> RunFixAsync()
        {
            TestResult ret;
            try
            {
                TestProgressChanged?.Invoke(this, new TestProgressEventArgs(10, "Starting Fix", "Fix"));
                string ixneviaFolder = await GetIxneviaDirectoryPath();
                int exitCode = await _setupRunnerService.RunSetup(ixneviaFolder);
                _logger.Info($"Setup exited with existCode: {exitCode}");

                if (exitCode == 0)
                {
                    ret = new TestResult(true, "Ixnevia installed successfully");
                }
                else
                {
                    // Passing TestProgressChanged lets the download step raise this plugin's
                    // progress event.
                    var downloadResult = await _setupRunnerService.DownloadAndinstall(this, ixneviaFolder, TestProgressChanged);
                    ret = new TestResult(downloadResult.Item1, downloadResult.Item2);
                }

            }
            catch (Exception e)
            {
                SentryReporter.Instance.Capture(e);
                ret = new TestResult(false, "Unable to resolve issue");
                _logger.Error($"Unable to resolve issue - {Name} - {e} ");
                TrackException(nameof(RunFixAsync), this);
            }
            TestProgressChanged?.Invoke(this, new TestProgressEventArgs(100, "Fix complete", "Fix"));
            FixCompleted?.Invoke(this, new TestCompletedEventArgs(ret));
            return ret;
        }
        /// <summary>
        /// Runs the whole check on the thread pool and unwraps the inner TestResult. The
        /// not-installed branch raises its own final events and returns early, so each path raises
        /// TestCompleted once.
        /// </summary>
        public async Task<TestResult> RunTestAsync()
        {
            return (await Task.Run(async () =>
            {
                string message = "";
                TestResult ret;
                try
                {

                    ArrayList failedFiles = new ArrayList();
                    bool returnTest = true;
                    message = "No Issues Detected";
                    // False when InstallFolder is absent (null.Length throws and is caught) or is
                    // an empty string.
                    if (!await IsIxneviaInstalled())
                    {
                        message = "Ixnevia installation not found";
                        _logger.Error("Ixnevia is not installed! ");
                        TestProgressChanged?.Invoke(this, new TestProgressEventArgs(100, message, "Test"));
                        ret = new TestResult(false, message);
                        TestCompleted?.Invoke(this, new TestCompletedEventArgs(ret));
                        return ret;

                    }
                    // Must run before the scan, so that CheckFilesInPath strikes names from a
                    // fresh full list rather than from the previous run's leftovers.
                    LoadFileNamesToList();
                    await SetIxneviaDirectories();
                    int directoriesCount = _ixneviaDirectories.Count;
                    foreach (string dir in _ixneviaDirectories)
                    {
                        // Divides by the directories still left, so progress climbs. With 7
                        // directories it reports 14, 16, 20, 25, 33, 50, then 100. An empty list
                        // skips the loop, so the division never sees zero.
                        int progress = 100 / directoriesCount;
                        TestProgressChanged?.Invoke(this, new TestProgressEventArgs(progress, "Validating: " + dir, "Test"));
                        // failedFiles gathers names from all directories, so a name that fails in
                        // two directories is logged and sent to analytics twice.
                        await CheckFilesInPath(failedFiles, dir);
                        directoriesCount--;
                    }
                    if (failedFiles.Count > 0)
                    {
                        returnTest = false;
                        message = "Issues Detected!";
                        _logger.Warn("Found Broken files: ");
                        foreach (string file in failedFiles)
                        {
                            // Dots become underscores in the analytics label, so "a.dll" is sent
                            // as "a_dll".
                            var brodkenFileToAnalytics = file.Replace('.', '_');
                            _analyticsService.SendAnalytics(400034, brodkenFileToAnalytics, true);
                            _logger.Warn(file ?? "");
                        }
                    }
                    // Either list being non-empty fails the test with the same message, so the
                    // message alone does not say which check failed.
                    if (_missingFiles.Count > 0)
                    {
                        returnTest = false;
                        message = "Issues Detected!";
                        _logger.Warn("Found Missing files: ");
                        foreach (string missingFile in _missingFiles)
                        {
                            _logger.Warn(missingFile ?? "");
                            var missingFileToAnalytics = missingFile.Replace('.', '_');
                            _analyticsService.SendAnalytics(400035, missingFileToAnalytics, true);
                        }
                    }
                    ret = new TestResult(returnTest, message);
                }
                catch (Exception e)
                {
                    SentryReporter.Instance.Capture(e);
                    message = "Issues Detected!";
                    ret = new TestResult(false, message);
                    _logger.Error($"Error while performing check - {Name} - {e} ");
                    TrackException(nameof(RunTestAsync), this);

                }
                TestProgressChanged?.Invoke(this, new TestProgressEventArgs(100, message, "Test"));
                TestCompleted?.Invoke(this, new TestCompletedEventArgs(ret));
                return ret;
            }));
        }


        private async Task<bool> IsIxneviaInstalled()
        {
            try
            {
                String installPath = await GetIxneviaDirectoryPath();
                return installPath.Length > 0;
            }
            catch (Exception e)
            {
                SentryReporter.Instance.Capture(e);
                _logger.Error($"Exception while check is Ixnevia installed {e}");
                return false;
            }
        }
        /// <summary>
        /// Builds each path by plain concatenation, so the directory must end with a backslash,
        /// e.g. "C:\X\" + "a.dll". An exception stops the scan of that directory and returns false,
        /// and RunTestAsync does not read that value.
        /// </summary>
        private async Task<bool> CheckFilesInPath(ArrayList failedFiles, string directory)
        {
            try
            {
                foreach (String file in Constants.FileNames)
                {
                    String filePath = directory + file;
                    if (await _fileSystemService.ExistsAsync(new System.IO.FileInfo(filePath)))
                    {
                        // Removing an already-removed name does nothing, so a file found in
                        // several directories is struck once.
                        _missingFiles.Remove(file);
                        // Only files that exist are signature-checked; absent ones stay in
                        // _missingFiles.
                        if (!await IsFileSigned(filePath))
                        {
                            failedFiles.Add(file);
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                SentryReporter.Instance.Capture(e);
                return false;
            }
        }

        /// <summary>
        /// Returns false for an unsigned file without reading certificate details. A signed file
        /// passes only when both its thumbprint and its serial appear in the accepted lists.
        /// </summary>
        private async Task<bool> IsFileSigned(string filePath)
        {
            if (!await _signitureHelper.IsSigned(filePath))
            {
                return false;
            }
            var thumbprint = await _signitureHelper.GetCertHashString(filePath);
            var serial = await _signitureHelper.GetSerialNumberString(filePath);
            if (!Constants.CertThumbprints.Contains(thumbprint) || !Constants.CertSerials.Contains(serial))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Clears the list first, so repeated runs do not pile up entries. An exception returns
        /// false and can leave the list partly filled, and the caller goes on with whatever was
        /// added.
        /// </summary>
        private async Task<bool> SetIxneviaDirectories()
        {
            try
            {
                _ixneviaDirectories.Clear();
                String ixneviaPath = await GetIxneviaDirectoryPath();
                // A missing CurrentVersion is null, and null concatenates as an empty string, so
                // the version paths then fall back to their parent folders.
                String ixneviaVersion = await GetIxneviaVersionFromRegistry();
                _ixneviaDirectories.Add(ixneviaPath);
                _ixneviaDirectories.Add(ixneviaPath + ixneviaVersion + "\\");
                _ixneviaDirectories.Add(ixneviaPath + ixneviaVersion + "\\" + "Resources\\");
                _ixneviaDirectories.Add(ixneviaPath + ixneviaVersion + "\\" + "Resources\\" + "plugins64\\");
                // The Common Files entries hang off the 32-bit Program Files folder.
                String ProgrammFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                _ixneviaDirectories.Add(ProgrammFilesPath + "\\Common Files\\Ixnevia\\");
                _ixneviaDirectories.Add(ProgrammFilesPath + "\\Common Files\\Ixnevia\\" + "\\ow-obs\\");
                _ixneviaDirectories.Add(ProgrammFilesPath + "\\Common Files\\Ixnevia\\" + ixneviaVersion + "\\");


                return true;
            }
            catch
            {
                return false;
            }
        }
        private async Task<String> GetIxneviaDirectoryPath()
        {
            return await GetRegistryValueFromLocalMachine("InstallFolder");
        }
        private async Task<String> GetIxneviaVersionFromRegistry()
        {
            return await GetRegistryValueFromLocalMachine("CurrentVersion");
        }
        /// <summary>
        /// Opens the Wow6432Node key first and falls back to the native key only when the first
        /// open returns null. Returns null when neither key or the value exists; using accepts a
        /// null key. ToString turns non-string registry values into text.
        /// </summary>
        private async Task<string> GetRegistryValueFromLocalMachine(string ValueName)
        {
            using (var registryKey = await _registryService.LocalMachineOpenKey(@"SOFTWARE\Wow6432Node\Ixnevia", false) ?? await _registryService.LocalMachineOpenKey(@"SOFTWARE\Ixnevia", false))
                return registryKey?.GetValue(ValueName)?.ToString();
        }
        /// <summary>
        /// Sends the plugin name and failing method as a single analytics label.
        /// </summary>
        private void TrackException(string component, ITroubleshooterPlugin sender)
        {
            // "Ixnevia Resources Integrity" with RunFixAsync becomes
            // "Ixnevia-Resources-Integrity.RunFixAsync".
            string analyticPrefix = sender.Name.Replace(' ', '-') + "." + component;
            _analyticsService.SendAnalytics(400020, analyticPrefix, true);
        }
        /// <summary>
        /// Refills the missing-name list with every expected name, so each run starts with all
        /// names counted as missing.
        /// </summary>
        private void LoadFileNamesToList()
        {
            _missingFiles.Clear();
            foreach (string file in Constants.FileNames)
            {
                _missingFiles.Add(file);
            }

        }
    }
}
