using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MelnoVan {
    internal sealed class BrileTiaAppForm : Form {
        private readonly WebView2 view = new WebView2 { Dock = DockStyle.Fill };
        private readonly string baseDirectory;

        public BrileTiaAppForm(string url, string baseDirectory, AppWindowBounds bounds) {
            this.baseDirectory = baseDirectory;
            Text = "NeoX Stream";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(bounds.Width, bounds.Height);
            if (bounds.Maximized) {
                WindowState = FormWindowState.Maximized;
            }
            Controls.Add(view);
            view.NavigationCompleted += OnNavigationCompleted;
            view.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = Path.Combine(baseDirectory, "data", "WebView2") };
            view.Source = new Uri(url);
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e) {
            if (e.IsSuccess) {
                return;
            }
            // A page that cannot load usually means the server went away; an unhealthy one is
            // restarted before the page is loaded again.
            if (!Launcher.DesktopServerHealthy(baseDirectory)) {
                Launcher.RecoverDesktopServer(baseDirectory);
            }
            view.Reload();
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            bool maximized = WindowState == FormWindowState.Maximized;
            Rectangle normal = maximized ? RestoreBounds : Bounds;
            try {
                Launcher.WriteAppWindowBounds(new AppWindowBounds { Width = normal.Width, Height = normal.Height, Maximized = maximized });
            } catch {
                // The saved size is a convenience; the window still closes.
            }
            base.OnFormClosing(e);
        }
    }
}
