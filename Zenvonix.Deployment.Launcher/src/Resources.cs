using System.Drawing;

namespace Zenvonix.Deployment.Launcher
{
    /// <summary>
    /// The texts and the splash art of the launcher's windows.
    /// </summary>
    internal static class Resources
    {
        public const string Downloading = "Downloading...";
        public const string Extracting = "Extracting...";
        public const string Verifying = "Verifying...";
        public const string ContactAdministrator = "If the problem persists, please contact your system administrator.";
        public const string UnsupportedLaunch = "The launcher was started in an unsupported way. Start it from a zenvonix:?url=... link.";

        /// <summary>
        /// A new bitmap at each access, since the splash draws its text and bar onto it. The art
        /// is a blank placeholder.
        /// </summary>
        public static Bitmap Background => new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("Zenvonix.Deployment.Launcher.Background.png"));
    }
}
