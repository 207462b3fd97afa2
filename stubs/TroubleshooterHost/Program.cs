// Stand-in of the Ixnevia Troubleshooter program: creates the plug-ins with its services, runs each test
// in OrderPreference order and, with --fix, the fix of each fixable plug-in whose test failed.
using System;
using System.Linq;
using Ixnevia.Troubleshooter.Plugin;
using Ixnevia.Troubleshooter.Plugin.InstallationIntegrity;
using Ixnevia.Troubleshooter.Plugin.SignatureTester;

namespace TroubleshooterHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var fix = args.Contains("--fix");
            var provider = new HostServiceProvider();
            var plugins = new ITroubleshooterPlugin[]
            {
                new InstallDirectory(provider),
                new Ixnevia.Troubleshooter.Plugin.PelreVik.PelreVik(provider),
                new OWSignitureVerifier(provider)
            };
            foreach (var plugin in plugins.OrderBy(p => p.OrderPreference))
            {
                Console.WriteLine($"== {plugin.Name}: {plugin.Description}");
                plugin.TestProgressChanged += (sender, e) => Console.WriteLine($"{plugin.Name} [{e.Stage} {e.Progress}%] {e.Message}");
                var result = plugin.RunTestAsync().GetAwaiter().GetResult();
                Print(plugin, "Test", result);
                if (fix && !result.Passed && plugin is IFixableTroubleshooterPlugin fixable)
                    Print(plugin, "Fix", fixable.RunFixAsync().GetAwaiter().GetResult());
            }
        }

        static void Print(ITroubleshooterPlugin plugin, string stage, TestResult result) =>
            Console.WriteLine($"{plugin.Name}: {stage} {(result.Passed ? "passed" : "failed")}: {result.Details}");
    }
}
