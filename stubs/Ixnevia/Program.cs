// Stand-in of the Ixnevia client, Ixnevia.exe: writes its trace log anew, then shows its server window until closed.
using System;
using System.IO;
using System.Windows.Forms;

namespace Ixnevia
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixnevia");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "trace.log"), "command line: " + Environment.CommandLine + Environment.NewLine);
            Application.Run(new Form { Text = "IxneVia Server" });
        }
    }
}
