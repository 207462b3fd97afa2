// Stand-in for the troubleshooter's plug-in SDK: the plug-in contract that the troubleshooter loads.
using System;
using System.Threading.Tasks;
using Ixnevia.Troubleshooter.Plugin.Event;

namespace Ixnevia.Troubleshooter.Plugin
{
    /// <summary>The host runs plug-ins in the order of these values.</summary>
    public enum OrderPreference { Begin, Highest, FirstPreference }

    public enum Category { Ixnevia }

    public class TestResult
    {
        public TestResult(bool passed, string details = null)
        {
            Passed = passed;
            Details = details;
        }

        public bool Passed { get; }

        public string Details { get; set; }
    }

    public interface ITroubleshooterPlugin
    {
        string Name { get; }
        string Description { get; }
        string IssueText { get; }
        OrderPreference OrderPreference { get; }
        Category Category { get; }
        event EventHandler<TestProgressEventArgs> TestProgressChanged;
        event EventHandler<TestCompletedEventArgs> TestCompleted;
        Task<TestResult> RunTestAsync();
    }

    public interface IFixableTroubleshooterPlugin : ITroubleshooterPlugin
    {
        event EventHandler<TestCompletedEventArgs> FixCompleted;
        Task<TestResult> RunFixAsync();
    }
}

namespace Ixnevia.Troubleshooter.Plugin.Event
{
    public class TestProgressEventArgs : EventArgs
    {
        public TestProgressEventArgs(int progress, string message, string stage)
        {
            Progress = progress;
            Message = message;
            Stage = stage;
        }

        public int Progress { get; }
        public string Message { get; }
        public string Stage { get; }
    }

    public class TestCompletedEventArgs : EventArgs
    {
        public TestCompletedEventArgs(TestResult result) => Result = result;

        public TestResult Result { get; }
    }
}
