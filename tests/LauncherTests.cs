using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using MelnoVan;
using Xunit;

namespace Program.Tests {
    public sealed class LauncherTests : IDisposable {
        private readonly string home = Support.NewFolder();

        public LauncherTests() {
            Support.ForgetRegistration();
        }

        public void Dispose() {
            Support.ForgetRegistration();
            // Stops the servers that the test started from its folder.
            Support.Run("pkill", "-f " + home);
            Support.Delete(home);
            Support.Delete(Path.Combine(Support.Bin, "data"));
        }

        [Theory]
        [InlineData("--start", "/", "#/")]
        [InlineData("--guide", "/cinema/", "#/guide")]
        public void StartRunsTheServerAndHandsThePageToTheBrowser(string argument, string path, string fragment) {
            int port = Support.FreePort();
            string site = Path.Combine(Support.Install(home, port), "Site");
            string log = Path.Combine(home, "browser.log");
            Support.Run(Path.Combine(site, "NeoX Stream.exe"), argument, "BROWSER_LOG", log);
            Assert.True(Support.Running(Support.ServerPid(site)));
            Assert.True(Launcher.RunningBrileTiaDetected(site));
            Assert.True(Support.WaitFor(() => File.Exists(log)), "the browser was not opened");
            Assert.Matches(@"^200 http://localhost:" + port + path + @"\?build=2026\.08\.18\.03-cast-smb-speed&refresh=\d+" + fragment + "$", File.ReadAllText(log).Trim());
        }

        [Fact]
        public void StartWithThePreviousPortStopsTheCopyServingThere() {
            int previousPort = Support.FreePort();
            string site = Path.Combine(Support.Install(home, previousPort), "Site");
            Launcher.Start(site, false);
            int previousPid = Support.ServerPid(site);
            Launcher.WriteConfiguredPort(site, Support.FreePort());
            Launcher.Start(site, false, previousPort);
            Assert.True(Support.WaitFor(() => !Support.Running(previousPid)));
            Assert.NotEqual(previousPid, Support.ServerPid(site));
            Assert.True(Launcher.RunningBrileTiaDetected(site));
        }

        [Fact]
        public void StartEndsWithTheCodesMessageWhenAnotherProgramHoldsThePort() {
            TcpListener other = new TcpListener(IPAddress.Loopback, 0);
            other.Start();
            try {
                int port = ((IPEndPoint)other.LocalEndpoint).Port;
                Launcher.WriteConfiguredPort(home, port);
                Assert.Equal("Port " + port + " is already used by another application • المنفذ مستخدم، اختر منفذاً آخر",
                    Assert.Throws<InvalidOperationException>(() => Launcher.Start(home, false)).Message);
            } finally {
                other.Stop();
            }
        }

        [Fact]
        public void ConfiguredPortIsWrittenAndReadBack() {
            Launcher.WriteConfiguredPort(home, 9345);
            Assert.Equal(9345, Launcher.ReadConfiguredPort(home));
            Launcher.WriteConfiguredPort(home, 9346);
            Assert.Equal(9346, Launcher.ReadConfiguredPort(home));
            Assert.Throws<InvalidOperationException>(() => Launcher.WriteConfiguredPort(home, 80));
            Assert.Equal(8427, Launcher.ReadConfiguredPort(Path.Combine(home, "missing")));
        }

        [Fact]
        public void WindowBoundsAreWrittenAndReadBack() {
            Launcher.WriteAppWindowBounds(new AppWindowBounds { Width = 1280, Height = 720, Maximized = true });
            AppWindowBounds bounds = Launcher.ReadAppWindowBounds();
            Assert.Equal(new object[] { 1280, 720, true }, new object[] { bounds.Width, bounds.Height, bounds.Maximized });
        }

        [Fact]
        public void WindowBoundsOutsideTheLimitsAreNotKept() {
            // Width, height, kept: sizes from 640×480 to 7680×4320 are saved.
            int[][] sizes = { new[] { 640, 480, 1 }, new[] { 639, 480, 0 }, new[] { 640, 479, 0 }, new[] { 7680, 4320, 1 }, new[] { 7681, 4320, 0 }, new[] { 7680, 4321, 0 } };
            foreach (int[] size in sizes) {
                Launcher.WriteAppWindowBounds(new AppWindowBounds { Width = 1000, Height = 700 });
                Launcher.WriteAppWindowBounds(new AppWindowBounds { Width = size[0], Height = size[1] });
                AppWindowBounds saved = Launcher.ReadAppWindowBounds();
                Assert.Equal(size[2] == 1 ? size[0] + "x" + size[1] : "1000x700", saved.Width + "x" + saved.Height);
            }
            File.WriteAllText(Path.Combine(Support.Bin, "data", "window-config.json"), "{\"width\": 800, \"height\": 5000}");
            Assert.Equal(1920, Launcher.ReadAppWindowBounds().Width);
        }
    }
}
