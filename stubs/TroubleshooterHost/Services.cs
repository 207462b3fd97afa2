// Stand-in of the Ixnevia Troubleshooter's services: the provider that it hands its plug-ins, and a small
// working service for each. The plug-ins build Windows paths, so each service reads a '\' as '/' on disk.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.Win32;
using Ixnevia.Troubleshooter.Plugin;
using Ixnevia.Troubleshooter.Plugin.Event;
using Ixnevia.Troubleshooter.Plugin.Services;
using Ixnevia.Troubleshooter.Services;
using Ixnevia.Troubleshooter.Services.FileSystem;
using Ixnevia.Troubleshooter.Services.ProcessHelper;
using Ixnevia.Troubleshooter.Services.RegistryHelper;

namespace TroubleshooterHost
{
    public class HostServiceProvider : IIxneviaServiceProvider
    {
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public HostServiceProvider()
        {
            Add<ILoggerService>(new LoggerService());
            Add<IAnalyticsService>(new AnalyticsService());
            Add<IFileSystemService>(new FileSystemService());
            Add<IRegistryService>(new RegistryService());
            Add<IProcessHelperService>(new ProcessHelperService());
            Add<ITraceLogParser>(new TraceLogParser());
            Add<ISigintureHelperService>(new SignatureHelperService());
            Add<ISetupRunnerService>(new SetupRunnerService());
        }

        /// <summary>The folder of the host, where the build puts the signed release and its certificate.</summary>
        public static string HostFolder => AppDomain.CurrentDomain.BaseDirectory;

        public static string OnDisk(string path) => path?.Replace('\\', '/');

        public void Add<T>(T service) => _services[typeof(T)] = service;

        public T Resolve<T>() => (T)_services[typeof(T)];
    }

    public class LoggerService : ILoggerService
    {
        public void Info(string message) => Console.WriteLine("INFO  " + message);
        public void Warn(string message) => Console.WriteLine("WARN  " + message);
        public void Error(string message) => Console.WriteLine("ERROR " + message);
    }

    /// <summary>Stand-in of the analytics server: prints the event.</summary>
    public class AnalyticsService : IAnalyticsService
    {
        public void SendAnalytics(int id, string name, bool flag) => Console.WriteLine($"ANALYTICS {id} {name} {flag}");
    }

    public class FileSystemService : IFileSystemService
    {
        public Task<bool> ExistsAsync(FileInfo file) => Task.FromResult(File.Exists(HostServiceProvider.OnDisk(file.FullName)));
    }

    public class RegistryService : IRegistryService
    {
        public Task<RegistryKey> LocalMachineOpenKey(string name, bool writable) =>
            Task.FromResult(Registry.LocalMachine.OpenSubKey(name, writable));
    }

    public class ProcessHelperService : IProcessHelperService
    {
        public Task<Process> StartAsync(ProcessStartInfo startInfo, bool asUser)
        {
            startInfo.FileName = HostServiceProvider.OnDisk(startInfo.FileName);
            startInfo.WorkingDirectory = HostServiceProvider.OnDisk(startInfo.WorkingDirectory);
            return Task.FromResult(Process.Start(startInfo));
        }
    }

    /// <summary>Reads the client's trace log, an entry a line.</summary>
    public class TraceLogParser : ITraceLogParser
    {
        private StreamReader _reader;

        public static string TracePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixnevia", "trace.log");

        public bool IsInitialized => _reader != null;

        public bool IsLast => _reader == null || _reader.EndOfStream;

        public string CurrentLine { get; private set; }

        public void Initialize()
        {
            Stop();
            if (File.Exists(TracePath))
                _reader = new StreamReader(TracePath);
        }

        public TraceLogEntry GetNext()
        {
            CurrentLine = _reader?.ReadLine();
            return CurrentLine == null ? null : new TraceLogEntry { Message = CurrentLine };
        }

        public void Stop()
        {
            _reader?.Dispose();
            _reader = null;
        }
    }

    /// <summary>Checks signatures with osslsigncode against the stand-in publisher certificate.</summary>
    public class SignatureHelperService : ISigintureHelperService
    {
        public Task<bool> IsSigned(string path) => Task.Run(() =>
        {
            var verify = new ProcessStartInfo("osslsigncode",
                $"verify -CAfile \"{Path.Combine(HostServiceProvider.HostFolder, "publisher.pem")}\" -in \"{HostServiceProvider.OnDisk(path)}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(verify))
            {
                process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode == 0;
            }
        });

        public Task<string> GetCertHashString(string path) =>
            Task.FromResult(X509Certificate.CreateFromSignedFile(HostServiceProvider.OnDisk(path)).GetCertHashString());

        public Task<string> GetSerialNumberString(string path) =>
            Task.FromResult(X509Certificate.CreateFromSignedFile(HostServiceProvider.OnDisk(path)).GetSerialNumberString());
    }

    /// <summary>
    /// Stand-in of the Ixnevia installer and of its download server: installs the signed release that the
    /// build puts beside the host.
    /// </summary>
    public class SetupRunnerService : ISetupRunnerService
    {
        private static void Install(string folder) =>
            File.Copy(Path.Combine(HostServiceProvider.HostFolder, "Ixnevia.exe"), Path.Combine(folder, "Ixnevia.exe"), true);

        public Task<int> RunSetup(string folder) => Task.Run(() =>
        {
            var onDisk = HostServiceProvider.OnDisk(folder);
            if (onDisk == null || !Directory.Exists(onDisk))
                return 1;
            Install(onDisk);
            return 0;
        });

        public Task<Tuple<bool, string>> DownloadAndinstall(ITroubleshooterPlugin plugin, string folder, EventHandler<TestProgressEventArgs> progress) => Task.Run(() =>
        {
            progress?.Invoke(plugin, new TestProgressEventArgs(30, "Downloading Ixnevia setup", "Fix"));
            var onDisk = HostServiceProvider.OnDisk(folder);
            if (onDisk == null)
                return Tuple.Create(false, "Ixnevia install folder unknown");
            Directory.CreateDirectory(onDisk);
            progress?.Invoke(plugin, new TestProgressEventArgs(60, "Installing Ixnevia", "Fix"));
            Install(onDisk);
            return Tuple.Create(true, "Ixnevia downloaded and installed successfully");
        });
    }
}
