/*
 * Runs the host's Main and its plug-ins against a scratch install that each test builds anew. The
 * install is a temp folder holding a copy of the signed client taken from the host folder, the
 * HKLM SOFTWARE\Ixnevia key points at it, and console output is captured so the log and analytics
 * lines the services print can be asserted on. The constructor builds all this and Dispose undoes
 * it, and xUnit makes a new instance for each test. Parallel runs are turned off because every
 * test shares the same registry key, environment variable and Console.Out.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using Ixnevia.Troubleshooter.Plugin.InstallationIntegrity;
using Ixnevia.Troubleshooter.Plugin.SignatureTester;
using Ixnevia.Troubleshooter.Services.ProcessHelper;
using TroubleshooterHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixnevia.Troubleshooter.Tests
{
    /// <summary>
    /// Runs the plug-ins with the host's provider on an install, a registry key and a trace log that each
    /// test makes anew.
    /// </summary>
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// GetRandomFileName only makes up a name; the constructor creates the folder through the
        /// nested Install folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string _install;
        private readonly string _client;
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _output = new StringWriter();
        private readonly HostServiceProvider _provider = new HostServiceProvider();

        public PluginTests()
        {
            _install = Path.Combine(_folder, "Install");
            _client = Path.Combine(_install, "Ixnevia.exe");
            Directory.CreateDirectory(_install);
            File.Copy(Path.Combine(HostServiceProvider.HostFolder, "Ixnevia.exe"), _client);
            // On Unix, .NET resolves LocalApplicationData from XDG_DATA_HOME, so this moves
            // TraceLogParser.TracePath under the scratch folder, where no trace log exists until a
            // test writes one.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);
            // The stored folder is Windows-style with a trailing backslash, the same form the fix
            // test expects back after a repair.
            SetInstallFolder(_install + "\\");
            // Redirected last, so that only output from the test itself lands in _output.
            Console.SetOut(_output);
        }

        public void Dispose()
        {
            Console.SetOut(_console);
            // With false, a missing key does not throw; the first test has already deleted the
            // key.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Ixnevia", false);
            Directory.Delete(_folder, true);
        }

        private static void SetInstallFolder(string folder)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Ixnevia"))
            {
                key.SetValue("InstallFolder", folder);
                key.SetValue("CurrentVersion", "1.0");
            }
        }

        private static string InstallFolder()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Ixnevia"))
                return key.GetValue("InstallFolder") as string;
        }

        private void WriteTrace(string client)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TraceLogParser.TracePath));
            // Matches the client's own "command line: " line, with the second line naming the
            // client; the install tests expect the plug-in to take its folder from it.
            File.WriteAllText(TraceLogParser.TracePath, "started\ncommand line: " + client + "\n");
        }

        /// <summary>
        /// The client file still exists but no longer carries a valid signature.
        /// </summary>
        private void Tamper() => File.WriteAllBytes(_client, new byte[] { 1, 2, 3 });

        [Fact]
        public void Host_without_install_reports_each_plugin_in_order_and_tries_fixes()
        {
            // With no key, every plug-in should fail, which lets the order of their lines be
            // checked.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Ixnevia");

            Program.Main(new[] { "--fix" });
            var output = _output.ToString();
            var install = output.IndexOf("Registry Install Directory: Test failed: Issues Detected!");
            var fix = output.IndexOf("Registry Install Directory: Fix failed: Unable to resolve issue");
            var signature = output.IndexOf("Ixnevia Resources Integrity: Test failed: Ixnevia installation not found");
            var run = output.IndexOf("Run Ixnevia: Test failed: Issues Detected!");
            // The host sorts plug-ins by OrderPreference, so these indices pin that order; the fix
            // line falls between two tests because the host runs each fix right after its own
            // failed test. Passing output as the message shows the whole log when this fails.
            Assert.True(install >= 0 && install < fix && fix < signature && signature < run, output);
            Assert.Contains("400020 Registry-Install-Directory.VerifyOWinstallLocation", output);
            // The substring also matches ids such as 400034 and 400035, which the signature test
            // sends, so none of them may be sent here.
            Assert.DoesNotContain("ANALYTICS 40003", output);
        }

        [Fact]
        public async Task InstallDirectory_test_compares_registry_with_trace()
        {
            WriteTrace(_client);
            Assert.True((await new InstallDirectory(_provider).RunTestAsync()).Passed);

            // The registry now names the parent of the folder the trace shows the client ran from.
            SetInstallFolder(_folder + "\\");
            var result = await new InstallDirectory(_provider).RunTestAsync();
            Assert.False(result.Passed);
            Assert.Equal("Ixnevia launched from alternative location", result.Details);
        }

        [Fact]
        public async Task InstallDirectory_fix_writes_trace_folder_to_registry()
        {
            SetInstallFolder(_folder + "\\");
            WriteTrace(_client);
            var plugin = new InstallDirectory(_provider);

            Assert.True((await plugin.RunFixAsync()).Passed);
            // The fix stores the traced client's folder, including the trailing backslash.
            Assert.Equal(_install + "\\", InstallFolder());
            Assert.True((await plugin.RunTestAsync()).Passed);
        }

        [Fact]
        public async Task InstallDirectory_without_trace_log_passes()
        {
            var result = await new InstallDirectory(_provider).RunTestAsync();
            Assert.True(result.Passed);
            Assert.Equal("No ixnevia logs found", result.Details);
        }

        [Fact]
        public async Task PelreVik_starts_client_and_finds_its_window()
        {
            // Wraps the host's helper so that the test can get hold of the client it starts, and
            // the provider hands the wrapper to the plug-in.
            var processes = new RecordingProcessHelper(_provider.Resolve<IProcessHelperService>());
            _provider.Add<IProcessHelperService>(processes);
            var plugin = new Plugin.PelreVik.PelreVik(_provider);
            try
            {
                Assert.True((await plugin.RunTestAsync()).Passed);
            }
            finally
            {
                // The client keeps its window open until it is closed, so it is killed even when
                // the assertion fails.
                Process.GetProcessById(processes.Started.Id).Kill();
            }

            File.Delete(_client);
            Assert.False((await plugin.RunTestAsync()).Passed);
        }

        [Fact]
        public async Task Signature_test_reports_broken_and_missing_files()
        {
            var plugin = new OWSignitureVerifier(_provider);
            Assert.True((await plugin.RunTestAsync()).Passed);

            Tamper();
            Assert.False((await plugin.RunTestAsync()).Passed);
            // The output accumulates over the test, so each Contains sees every earlier run as
            // well.
            Assert.Contains("400034 Ixnevia_exe", _output.ToString());

            File.Delete(_client);
            Assert.False((await plugin.RunTestAsync()).Passed);
            Assert.Contains("400035 Ixnevia_exe", _output.ToString());
        }

        [Fact]
        public async Task Signature_fix_runs_setup_else_downloads()
        {
            var plugin = new OWSignitureVerifier(_provider);
            Tamper();
            Assert.Equal("Ixnevia installed successfully", (await plugin.RunFixAsync()).Details);
            Assert.True((await plugin.RunTestAsync()).Passed);

            Directory.Delete(_install, true);
            // The install folder is gone, and the host's RunSetup returns 1 for a missing folder;
            // DownloadAndinstall creates the folder, so this fix can still pass.
            Assert.True((await plugin.RunFixAsync()).Passed);
            Assert.True((await new OWSignitureVerifier(_provider).RunTestAsync()).Passed);
        }

        /// <summary>
        /// Forwards each start to the wrapped helper and keeps only the last process it started.
        /// </summary>
        private class RecordingProcessHelper : IProcessHelperService
        {
            private readonly IProcessHelperService _host;

            public RecordingProcessHelper(IProcessHelperService host) => _host = host;

            public Process Started { get; private set; }

            public async Task<Process> StartAsync(ProcessStartInfo startInfo, bool asUser) =>
                Started = await _host.StartAsync(startInfo, asUser);
        }
    }
}
