/*
 * Checks the quiet uninstaller against a real install made in a per-test home folder. It must
 * remove the install, its registry entry and the running server, leave a folder without
 * install.json alone, and keep the registry entry when it removes a copy that is not the
 * registered install. xUnit makes a new instance for each test, so the constructor and Dispose
 * clear the registry entry around every test.
 */
using System;
using System.IO;
using Xunit;

namespace Program.Tests {
    public sealed class UninstallerTests : IDisposable {
        private readonly string home = Support.NewFolder();

        public UninstallerTests() {
            Support.ForgetRegistration();
        }

        public void Dispose() {
            Support.ForgetRegistration();
            Support.Delete(home);
        }

        [Fact]
        public void QuietUninstallRemovesTheInstallAndItsRegistryEntry() {
            string root = Support.Install(home, Support.FreePort());
            string site = Path.Combine(root, "Site");
            // Starting the site writes the server's pid file; BROWSER_LOG points into home, which
            // Dispose deletes.
            Support.Run(Path.Combine(site, "NeoX Stream.exe"), "--start", "BROWSER_LOG", Path.Combine(home, "browser.log"));
            int server = Support.ServerPid(site);
            Support.Run(Path.Combine(root, "Uninstall NeoX Stream.exe"), "--quiet");
            // These checks poll, since removal and server shutdown may finish after the
            // uninstaller's process has exited.
            Assert.True(Support.WaitFor(() => !Directory.Exists(root)), "the install folder is still there");
            Assert.Null(Support.RegisteredInstallLocation());
            Assert.True(Support.WaitFor(() => !Support.Running(server)), "the server is still running");
        }

        [Fact]
        public void UninstallRefusesAFolderThatIsNotAnInstall() {
            string root = Support.Install(home, Support.FreePort());
            // Once the install.json marker is gone the folder no longer counts as an install, so
            // both the files and the registration must stay.
            File.Delete(Path.Combine(root, "install.json"));
            Support.Run(Path.Combine(root, "Uninstall NeoX Stream.exe"), "--quiet");
            Assert.True(File.Exists(Path.Combine(root, "Site", "NeoX Stream.exe")));
            Assert.Equal(root, Support.RegisteredInstallLocation());
        }

        [Fact]
        public void UninstallLeavesTheRegistryEntryOfAnotherInstall() {
            string registered = Support.Install(home, Support.FreePort());
            string copy = Path.Combine(home, "Copy");
            foreach (string file in Directory.GetFiles(registered, "*", SearchOption.AllDirectories)) {
                // The part after the root keeps its leading separator, so root/Site/a.exe becomes
                // Copy/Site/a.exe.
                string target = copy + file.Substring(registered.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            Support.Run(Path.Combine(copy, "Uninstall NeoX Stream.exe"), "--quiet");
            Assert.True(Support.WaitFor(() => !Directory.Exists(copy)), "the copy is still there");
            Assert.True(Directory.Exists(registered));
            // The entry still names the original root, which the copy's uninstaller must not
            // touch.
            Assert.Equal(registered, Support.RegisteredInstallLocation());
        }
    }
}
