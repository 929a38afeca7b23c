/*
 * Helpers shared by the test classes. Each test gets a fresh folder under the user's home and a
 * port the system picks, installs through the setup's own Installer, then runs the installed
 * programs as child processes and polls for their effects. The registry entry under UninstallKey
 * is read to check what the setup registered, and deleted from both hives to reset it between
 * tests. Parallel runs are disabled for the whole assembly because the tests share that one
 * registry key.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using NeoXAnimeStandaloneSetup;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests {
    // Folders under the home folder (the programs refuse Temp and AppData), free ports, the
    // registry entry that the setup writes, and the programs run as a user runs them.
    internal static class Support {
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NeoX Stream";
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Goes four folders up from the test binaries, then into stubs; GetFullPath resolves the
        /// .. parts into an absolute path.
        /// </summary>
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "..", "stubs"));

        public static string NewFolder() {
            // The GUID in N format is 32 hex digits without hyphens, so each call yields a
            // distinct folder under neox-tests.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "neox-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static void Delete(string folder) {
            // Deletes recursively and swallows any failure, so cleanup in Dispose never fails a
            // test.
            try { if (Directory.Exists(folder)) Directory.Delete(folder, true); } catch { }
        }

        public static int FreePort() {
            // Port 0 lets the system choose an unused loopback port; the listener is stopped so
            // the installed server can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static LibrarySelection Libraries(string home) {
            return new LibrarySelection { AnimeSeries = Path.Combine(home, "Anime"), AnimeMovies = Path.Combine(home, "AnimeMovies"), CinemaMovies = Path.Combine(home, "Movies"), CinemaSeries = Path.Combine(home, "Series") };
        }

        // Installs as the setup window does: the validated folder, then Install. Returns the root.
        public static string Install(string home, int port) {
            LibrarySelection libraries = Libraries(home);
            // Install takes no folder argument, so the validated root is set on the static
            // InstallRoot first; the status callback is ignored.
            NeoXAnimeStandaloneSetup.Program.InstallRoot = Installer.ValidateInstallLocation(Path.Combine(home, "NeoX Stream"), libraries);
            Installer.Install(status => { }, port, 0, libraries);
            return NeoXAnimeStandaloneSetup.Program.InstallRoot;
        }

        public static string RegisteredInstallLocation() {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UninstallKey)) {
                // Returns null only when the key is missing; Convert.ToString turns a missing
                // value into an empty string.
                return key == null ? null : Convert.ToString(key.GetValue("InstallLocation"));
            }
        }

        public static void ForgetRegistration() {
            // Passing false makes a missing key a no-op, so this also works before any install has
            // happened.
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        }

        // Runs a program to its end; a managed .exe runs under the same Mono.
        public static int Run(string file, string arguments, params string[] environment) {
            bool managed = file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
            // A managed file is run as mono with its quoted path ahead of the arguments; anything
            // else, such as pkill, is started directly.
            ProcessStartInfo start = new ProcessStartInfo(managed ? "mono" : file, managed ? "\"" + file + "\" " + arguments : arguments) { UseShellExecute = false };
            // The extra arguments are name/value pairs: each even index holds a variable name and
            // the following odd index its value.
            for (int i = 0; i < environment.Length; i += 2) start.EnvironmentVariables[environment[i]] = environment[i + 1];
            using (Process process = Process.Start(start)) {
                // After 60 seconds the process is killed and the run fails with a
                // TimeoutException.
                if (!process.WaitForExit(60000)) {
                    process.Kill();
                    throw new TimeoutException(file + " did not end.");
                }
                return process.ExitCode;
            }
        }

        public static bool WaitFor(Func<bool> condition) {
            // Checks up to 100 times, 200 ms apart (about 20 seconds), then one last check decides
            // the result.
            for (int attempt = 0; attempt < 100; attempt++) {
                if (condition()) return true;
                Thread.Sleep(200);
            }
            return condition();
        }

        public static int ServerPid(string site) {
            // Reads the id the started site wrote to data/portable-server.pid; int.Parse throws if
            // the file is missing or does not hold a number.
            return int.Parse(File.ReadAllText(Path.Combine(site, "data", "portable-server.pid")).Trim());
        }

        public static bool Running(int pid) {
            // GetProcessById throws ArgumentException when no process has that id, which counts as
            // not running.
            try { using (Process process = Process.GetProcessById(pid)) return !process.HasExited; } catch (ArgumentException) { return false; }
        }
    }
}
