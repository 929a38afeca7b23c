using System;
using System.Windows.Forms;

namespace MelnoVan {
    internal static class Program {
        [STAThread]
        private static void Main(string[] args) {
            try {
                Application.EnableVisualStyles();
                // The launcher runs from the Site folder. The setup passes "--start --previous-port N",
                // and the desktop shortcut passes "--start".
                string siteDir = AppDomain.CurrentDomain.BaseDirectory;
                int previousPort = 0;
                int index = Array.IndexOf(args, "--previous-port");
                if (index >= 0 && index + 1 < args.Length) {
                    int.TryParse(args[index + 1], out previousPort);
                }
                if (Launcher.TryStartAvailableUpdate()) {
                    return;
                }
                if (Array.IndexOf(args, "--guide") >= 0) {
                    Launcher.OpenGuide(siteDir);
                } else {
                    Launcher.Start(siteDir, true, previousPort);
                }
            } catch (Exception error) {
                MessageBox.Show(error.Message, "NeoX Stream", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            }
        }
    }

    internal sealed class ReleaseInfo {
        public string Version { get; set; }
        public Uri Installer { get; set; }
        public string Sha256 { get; set; }
        public long Bytes { get; set; }
    }

    internal sealed class AppWindowBounds {
        public int Width { get; set; }
        public int Height { get; set; }
        public bool Maximized { get; set; }
    }
}
