using System.Collections.ObjectModel;

namespace Ixnevia.Troubleshooter.Plugin.Common
{
    /// <summary>
    /// The files that the signature check looks for, and the certificates they may be signed with.
    /// </summary>
    public static class Constants
    {
        public static readonly ReadOnlyCollection<string> FileNames =
            new ReadOnlyCollection<string>(new[] { "Ixnevia.exe" });

        public static readonly ReadOnlyCollection<string> CertThumbprints =
            new ReadOnlyCollection<string>(new[] { "9DA33F4722E24663A302090E0D9585E99C23A5EE" });

        public static readonly ReadOnlyCollection<string> CertSerials =
            new ReadOnlyCollection<string>(new[] { "74ADCEC4CBE39F1693B36B18F567BEB3A1D0B0BF" });
    }
}
