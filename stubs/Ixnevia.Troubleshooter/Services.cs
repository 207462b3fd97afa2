// Stand-in for the troubleshooter's plug-in SDK: the services that the troubleshooter hands its plug-ins.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using Ixnevia.Troubleshooter.Plugin.Event;

namespace Ixnevia.Troubleshooter.Plugin.Services
{
    public interface IIxneviaServiceProvider
    {
        T Resolve<T>();
    }

    public class TraceLogEntry
    {
        public string Message { get; set; }
    }

    public interface ITraceLogParser
    {
        bool IsInitialized { get; }
        bool IsLast { get; }
        string CurrentLine { get; }
        void Initialize();
        TraceLogEntry GetNext();
        void Stop();
    }

    public interface ISetupRunnerService
    {
        Task<int> RunSetup(string folder);
        Task<Tuple<bool, string>> DownloadAndinstall(ITroubleshooterPlugin plugin, string folder, EventHandler<TestProgressEventArgs> progress);
    }

    public interface ISigintureHelperService
    {
        Task<bool> IsSigned(string path);
        Task<string> GetCertHashString(string path);
        Task<string> GetSerialNumberString(string path);
    }
}

namespace Ixnevia.Troubleshooter.Services
{
    public interface ILoggerService
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    public interface IAnalyticsService
    {
        void SendAnalytics(int id, string name, bool flag);
    }

    /// <summary>Stand-in of the error-reporting service, whose server can't be had: writes to standard error.</summary>
    public class SentryReporter
    {
        public static SentryReporter Instance { get; } = new SentryReporter();

        public void Capture(Exception e) => Console.Error.WriteLine("sentry: " + e);
    }
}

namespace Ixnevia.Troubleshooter.Services.FileSystem
{
    public interface IFileSystemService
    {
        Task<bool> ExistsAsync(FileInfo file);
    }
}

namespace Ixnevia.Troubleshooter.Services.ProcessHelper
{
    public interface IProcessHelperService
    {
        Task<Process> StartAsync(ProcessStartInfo startInfo, bool asUser);
    }
}

namespace Ixnevia.Troubleshooter.Services.RegistryHelper
{
    public interface IRegistryService
    {
        Task<RegistryKey> LocalMachineOpenKey(string name, bool writable);
    }
}
