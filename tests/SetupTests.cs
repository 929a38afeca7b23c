using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using NeoXAnimeStandaloneSetup;
using Xunit;
using Setup = NeoXAnimeStandaloneSetup.Program;

namespace Program.Tests {
    public sealed class SetupTests : IDisposable {
        private readonly string home = Support.NewFolder();

        public SetupTests() {
            Support.ForgetRegistration();
        }

        public void Dispose() {
            Support.ForgetRegistration();
            Support.Delete(home);
        }

        [Fact]
        public void ValidationRefusesABadFolderAndABadPort() {
            Assert.Contains("Choose an install location", Assert.Throws<InvalidOperationException>(() => Installer.ValidateInstallLocation(" ", Support.Libraries(home))).Message);
            string error;
            Assert.False(Installer.TryValidatePortChoice(80, out error));
            Assert.Contains("Port must be between 1024 and 65535", error);
        }

        [Fact]
        public void InstallPutsThePayloadIntoTheChosenFolder() {
            int port = Support.FreePort();
            string root = Support.Install(home, port);
            string site = Path.Combine(root, "Site");
            foreach (string file in new[] { "NeoX Stream.exe", "Microsoft.Web.WebView2.Core.dll", "server.js", "runtime/node.exe", "bin/ffmpeg.exe", "public/index.html" }) {
                Assert.True(File.Exists(Path.Combine(site, file)), file);
            }
            Assert.True(File.Exists(Path.Combine(root, "Uninstall NeoX Stream.exe")));
            Assert.Contains("\"port\": " + port, File.ReadAllText(Path.Combine(site, "data", "server-config.json")));
            string libraries = File.ReadAllText(Path.Combine(site, "data", "library-config.json"));
            Assert.Contains("\"animeRoot\": \"" + Path.Combine(home, "Anime") + "\"", libraries);
            Assert.Contains("\"cinemaSeriesRoot\": \"" + Path.Combine(home, "Series") + "\"", libraries);
            Assert.True(Directory.Exists(Path.Combine(home, "Movies")));
            Assert.True(File.Exists(Path.Combine(site, "data", "cache", "cache-policy.json")));
            Assert.Contains("\"product\": \"NeoX Stream\"", File.ReadAllText(Path.Combine(root, "install.json")));
            Assert.Equal(root, Support.RegisteredInstallLocation());
            Assert.Empty(Directory.GetDirectories(home, ".NeoX-Stream-Setup-*"));
        }

        [Fact]
        public void SetupWindowShowsTheLibraryFoldersOfTheInstall() {
            Support.Install(home, Support.FreePort());
            LibrarySelection libraries = Support.Libraries(home);
            using (SetupForm form = new SetupForm()) {
                string[] boxes = form.Controls[0].Controls.OfType<TextBox>().Select(box => box.Text).ToArray();
                Assert.Equal(new[] { libraries.AnimeSeries, libraries.AnimeMovies, libraries.CinemaMovies, libraries.CinemaSeries }, boxes.Skip(1).Take(4));
            }
        }

        [Fact]
        public void ReinstallKeepsSiteDataWithTheCinemaSourcesAndToken() {
            int port = Support.FreePort();
            string data = Path.Combine(Support.Install(home, port), "Site", "data");
            File.WriteAllText(Path.Combine(data, "history.json"), "{}");
            File.WriteAllText(Path.Combine(data, "library-config.json"), "{\"cinemaSources\": [{\"name\": \"a [b]\"}], \"tmdbToken\": \"token-1\"}");
            Support.Install(home, port);
            Assert.True(File.Exists(Path.Combine(data, "history.json")));
            string libraries = File.ReadAllText(Path.Combine(data, "library-config.json"));
            Assert.Contains("\"cinemaSources\": [{\"name\": \"a [b]\"}]", libraries);
            Assert.Contains("\"tmdbToken\": \"token-1\"", libraries);
            Assert.Contains("\"animeRoot\": \"" + Path.Combine(home, "Anime") + "\"", libraries);
        }

        [Fact]
        public void InstallFolderRules() {
            LibrarySelection libraries = new LibrarySelection { AnimeSeries = Path.Combine(home, "Media", "Anime"), AnimeMovies = " " };
            string[] unsafeFolders = {
                "/", Path.Combine(Path.GetTempPath(), "NeoX"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NeoX"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NeoX")
            };
            foreach (string folder in unsafeFolders) {
                Assert.Contains("Choose a safe folder", Assert.Throws<InvalidOperationException>(() => Installer.ValidateInstallLocation(folder, libraries)).Message);
            }
            // A library may neither contain the app folder nor lie inside it; a blank library is ignored.
            foreach (string folder in new[] { Path.Combine(home, "Media", "Anime", "App"), Path.Combine(home, "Media") }) {
                Assert.Contains("separate from every media library", Assert.Throws<InvalidOperationException>(() => Installer.ValidateInstallLocation(folder, libraries)).Message);
            }
            Assert.Equal(Path.Combine(home, "Media", "Anime2"), Installer.ValidateInstallLocation(Path.Combine(home, "Media", "Anime2") + "/", libraries));
        }

        [Fact]
        public void PortChoiceRefusesPortsOutOfRangeOrHeldByAnotherProgram() {
            string error;
            Assert.False(Installer.TryValidatePortChoice(1023, out error));
            Assert.False(Installer.TryValidatePortChoice(65536, out error));
            Assert.True(Installer.TryValidatePortChoice(Support.FreePort(), out error));
            TcpListener other = new TcpListener(IPAddress.Loopback, 0);
            other.Start();
            try {
                Assert.False(Installer.TryValidatePortChoice(((IPEndPoint)other.LocalEndpoint).Port, out error));
                Assert.Contains("Port is already in use", error);
            } finally {
                other.Stop();
            }
        }

        [Fact]
        public void ReadConfiguredPortTakesTheFirstCandidateWithAValidPort() {
            // In order: this Site\data, the registered install, the legacy install, the legacy backup.
            Setup.InstallRoot = Path.Combine(home, "Current");
            string registered = Path.Combine(home, "Registered");
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(Support.UninstallKey)) {
                key.SetValue("InstallLocation", registered);
            }
            string[] files = {
                Path.Combine(Setup.SiteDir, "data", "server-config.json"),
                Path.Combine(registered, "Site", "data", "server-config.json"),
                Path.Combine(Setup.LegacyInstallRoot, "Site", "data", "server-config.json"),
                Path.Combine(Setup.LegacyBackupDataDir, "server-config.json")
            };
            try {
                for (int index = 0; index < files.Length; index++) {
                    Directory.CreateDirectory(Path.GetDirectoryName(files[index]));
                    File.WriteAllText(files[index], "{\"port\": " + (9101 + index) + "}");
                }
                for (int index = 0; index < files.Length; index++) {
                    Assert.Equal(9101 + index, Installer.ReadConfiguredPort());
                    File.WriteAllText(files[index], "{\"port\": 80}");
                }
                Assert.Equal(8427, Installer.ReadConfiguredPort());
            } finally {
                Support.Delete(Setup.LegacyInstallRoot);
            }
        }
    }
}
