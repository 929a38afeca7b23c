/*
 * Starts, reuses, replaces and stops a local Node server that runs a site folder's server.js with
 * its bundled runtime, and opens its pages in a WebView2 window, in Edge app mode or in the
 * default browser. Start reads the port from data/server-config.json into the shared static Port.
 * It then clears stray servers for the folder, checks the port and retires a server on a previous
 * port. Next, EnsureCurrentServer either keeps a matching server or stops it so that StartServer
 * can launch a new one. Before any process is killed, its identity is confirmed by pairing the
 * HTTP identity endpoint with the netstat port owner, the process image path and command line, or
 * a token file. Separately, it checks for, downloads and verifies an installer update, and keeps
 * window size, port and library settings in small JSON files read with regex helpers.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace MelnoVan {
    internal static class Launcher {
        /// <summary>
        /// Identity that a running server reports from /api/instance. ReadInstanceInfo fills
        /// missing string fields with empty strings and a missing pid with 0, which
        /// IsTrustedInstance rejects.
        /// </summary>
        private sealed class InstanceInfo {
            public string Product { get; set; }
            public string Build { get; set; }
            public string SiteDir { get; set; }
            public string InstanceToken { get; set; }
            public int Pid { get; set; }
        }
        /// <summary>
        /// Library roots reported by a server that answers /api/status instead of /api/instance.
        /// They are written into the new folder's library-config.json before that process is
        /// stopped.
        /// </summary>
        private sealed class LegacyInstance {
            public string AnimeRoot { get; set; }
            public string MoviesRoot { get; set; }
        }
        private const int DefaultPort = 8427;
        private const string ProductName = "NeoX Stream";
        /// <summary>
        /// Must equal the build the server reports; a running server with any other build is
        /// replaced by EnsureCurrentServer and fails DesktopServerHealthy.
        /// </summary>
        private const string ServerBuild = "2026.08.18.03-cast-smb-speed";
        /// <summary>
        /// Compared with the release version in TryStartAvailableUpdate and also sent in the
        /// updater's User-Agent.
        /// </summary>
        private const string CurrentVersion = "4.1.65";
        private const string ReleaseEndpoint = "https://updates.example/api/release";
        /// <summary>
        /// Shared port used by every parameterless overload (PortOpen, ReadInstanceInfo,
        /// GetPortOwnerPid, IsTrustedInstance, ReadLegacyInstance) and by the URLs in OpenBrowser.
        /// Start sets it from the folder's config, so calls made before Start use DefaultPort.
        /// </summary>
        private static int Port = DefaultPort;

        /// <summary>
        /// Splits a command line into argv entries the way Windows programs parse them; the
        /// returned block is a single allocation that must be released with LocalFree.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CommandLineToArgvW(string commandLine, out int argumentCount);
        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr memory);
        /// <summary>
        /// OpenProcess and QueryFullProcessImageName supply the image path when Process.MainModule
        /// cannot be read.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder executableName, ref int size);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Passes 0 as the previous port, which IsValidPort rejects, so no old-port cleanup runs.
        /// </summary>
        public static void Start(string siteDir, bool openBrowser) {
            Start(siteDir, openBrowser, 0);
        }

        public static void Start(string siteDir, bool openBrowser, int previousPort) {
            // Port must be set first, because StopOrphanedSiteServers and every later step probe
            // the shared Port.
            Port = ReadConfiguredPort(siteDir);
            StopOrphanedSiteServers(siteDir);
            string portError;
            if (!TryValidatePortChoice(Port, out portError)) {
                throw new InvalidOperationException(portError);
            }
            // When the user changed the port, the server still listening on the old port is
            // retired and its library settings are carried over to the new folder.
            if (IsValidPort(previousPort) && previousPort != Port) {
                StopTrustedBrileTiaOnPort(previousPort, siteDir);
            }
            EnsureCurrentServer(siteDir);
            CreateShortcut(siteDir);
            if (openBrowser) {
                // OpenBrowser returns true only after the WebView2 window closes. The Edge and
                // default-browser paths return false at once, so the server is left running for
                // that page.
                bool cleanClose = OpenBrowser("#/");
                if (cleanClose) {
                    StopServerOwnedByDesktopWindow(siteDir);
                }
            }
        }

        /// <summary>
        /// Healthy means the server on the shared Port reports this product, exactly ServerBuild
        /// and this site folder, and passes IsTrustedInstance. A failed request yields null and so
        /// false.
        /// </summary>
        internal static bool DesktopServerHealthy(string siteDir) {
            InstanceInfo instance = ReadInstanceInfo();
            return instance != null &&
                instance.Product.Equals(ProductName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(instance.Build, ServerBuild, StringComparison.OrdinalIgnoreCase) &&
                PathsEqual(instance.SiteDir, NormalizePath(siteDir)) &&
                IsTrustedInstance(instance);
        }

        /// <summary>
        /// Returns false instead of throwing when a stop or start step fails, and true only when
        /// the restarted server passes the same check as DesktopServerHealthy.
        /// </summary>
        internal static bool RecoverDesktopServer(string siteDir) {
            try {
                StopOrphanedSiteServers(siteDir);
                EnsureCurrentServer(siteDir);
                return DesktopServerHealthy(siteDir);
            } catch {
                return false;
            }
        }

        public static bool RunningBrileTiaDetected(string siteDir) {
            return RunningBrileTiaDetected(siteDir, 0);
        }

        /// <summary>
        /// Checks the configured port first and then the previous one. The previous port is skipped
        /// when it is 0, out of range or equal to the configured port.
        /// </summary>
        public static bool RunningBrileTiaDetected(string siteDir, int previousPort) {
            int configured = ReadConfiguredPort(siteDir);
            if (RunningBrileTiaDetectedOnPort(configured)) {
                return true;
            }
            return IsValidPort(previousPort) && previousPort != configured && RunningBrileTiaDetectedOnPort(previousPort);
        }

        /// <summary>
        /// A port counts when its server passes IsTrustedInstance for that port. It also counts
        /// when the server answers the legacy status endpoint and its owning process resolves to a
        /// site folder through TryGetTrustedSiteFromProcess.
        /// </summary>
        private static bool RunningBrileTiaDetectedOnPort(int port) {
            if (!PortOpen(port)) {
                return false;
            }
            InstanceInfo instance = ReadInstanceInfo(port);
            if (instance != null && instance.Product.Equals(ProductName, StringComparison.OrdinalIgnoreCase) &&
                IsTrustedInstance(instance, port)) {
                return true;
            }
            // The owner PID is read before and after the legacy HTTP request. If another process
            // took the port in between, the two reads differ and the result is false.
            int ownerPid = GetPortOwnerPid(port);
            string trustedSite;
            return ReadLegacyInstance(port) != null &&
                GetPortOwnerPid(port) == ownerPid &&
                TryGetTrustedSiteFromProcess(ownerPid, out trustedSite);
        }

        /// <summary>
        /// Starts the server without opening the home page, then opens the guide route. As in
        /// Start, only a closed WebView2 window stops the server.
        /// </summary>
        public static void OpenGuide(string siteDir) {
            Start(siteDir, false);
            bool cleanClose = OpenBrowser("/cinema/#/guide");
            if (cleanClose) {
                StopServerOwnedByDesktopWindow(siteDir);
            }
        }

        public static bool TryStartAvailableUpdate() {
            ReleaseInfo release = ReadLatestRelease();
            if (release == null) {
                return false;
            }
            // Compared as System.Version: with CurrentVersion 4.1.65, a release of 4.1.66 or 4.2
            // proceeds, while 4.1.65 itself or an unparsable version returns false.
            Version current, available;
            if (!Version.TryParse(CurrentVersion, out current) ||
                !Version.TryParse(release.Version, out available) ||
                available <= current) {
                return false;
            }
            DialogResult answer = MessageBox.Show(
                "BrileTia Stream " + release.Version + " is available.\r\nThe official Setup will be downloaded, verified and opened.\r\n\r\nيتوفر تحديث BrileTia Stream " + release.Version + ".\r\nسيتم تنزيل ملف التثبيت الرسمي والتحقق منه ثم تشغيله.",
                "BrileTia Stream Update",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1,
                MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            if (answer != DialogResult.Yes) {
                return false;
            }
            // The folder name depends on the version, so downloads of different versions never
            // share a path. For example, 4.1.66 gives BrileTiaStreamUpdate-4-1-66.
            string folder = Path.Combine(Path.GetTempPath(), "BrileTiaStreamUpdate-" + release.Version.Replace(".", "-"));
            string installer = Path.Combine(folder, "BrileTia Stream Setup.exe");
            try {
                // A leftover file from an earlier attempt is removed, so the size and hash checks
                // only ever see the new download.
                if (File.Exists(installer)) {
                    File.Delete(installer);
                }
                // The progress dialog is modal; DownloadSucceeded and ErrorMessage are read after
                // it closes.
                using (UpdateDownloadForm progress = new UpdateDownloadForm(release.Installer, installer, release.Version)) {
                    progress.ShowDialog();
                    if (!progress.DownloadSucceeded) {
                        throw new InvalidOperationException(progress.ErrorMessage ?? "The update could not be downloaded.");
                    }
                }
                // Size is checked before hashing, so a truncated file fails without reading it
                // all. Both expected values come from the release description read by
                // ReadLatestRelease.
                FileInfo information = new FileInfo(installer);
                if (!information.Exists || information.Length != release.Bytes) {
                    throw new InvalidDataException("The downloaded update size did not match the official release.");
                }
                string digest = FileSha256(installer);
                if (!string.Equals(digest, release.Sha256, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("The downloaded update failed its SHA-256 verification.");
                }
                // Starts the installer through the shell with --update only after both checks
                // passed, then returns true without waiting for it.
                Process.Start(new ProcessStartInfo {
                    FileName = installer,
                    Arguments = "--update",
                    UseShellExecute = true
                });
                return true;
            } catch (Exception problem) {
                MessageBox.Show(
                    "The BrileTia Stream update could not start.\r\n\r\n" + problem.Message + "\r\n\r\nتعذر تشغيل تحديث BrileTia Stream.",
                    "BrileTia Stream Update",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error,
                    MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
                return false;
            }
        }

        /// <summary>
        /// Returns null, and never throws, when the request fails, the product name differs, or the
        /// installer URL, hash or size break the rules below.
        /// </summary>
        private static ReleaseInfo ReadLatestRelease() {
            try {
                // Sets the process-wide ServicePointManager protocol to TLS 1.2 before the HTTPS
                // request, which also affects later web requests in the process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // The ticks value makes every request URL distinct, alongside the no-cache header.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ReleaseEndpoint + "?stamp=" + DateTime.UtcNow.Ticks);
                request.Method = "GET";
                request.Timeout = 5000;
                request.ReadWriteTimeout = 5000;
                request.Proxy = null;
                request.UserAgent = "BrileTia-Stream-Updater/" + CurrentVersion;
                request.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                string json;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                    json = reader.ReadToEnd();
                }
                if (!string.Equals(JsonString(json, "product"), ProductName, StringComparison.Ordinal)) {
                    return null;
                }
                string version = JsonString(json, "version");
                string installerText = JsonString(json, "installer");
                string sha256 = JsonString(json, "sha256");
                long bytes = JsonLong(json, "bytes");
                Uri installer;
                // The installer must be an absolute HTTPS URL on the fixed release host, the hash
                // exactly 64 hex digits and the size at least 1,048,576 bytes. A missing bytes key
                // reads as 0 and fails; the version is left for TryStartAvailableUpdate to parse.
                if (!Uri.TryCreate(installerText, UriKind.Absolute, out installer) ||
                    !string.Equals(installer.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(installer.Host, "updates.example", StringComparison.OrdinalIgnoreCase) ||
                    !Regex.IsMatch(sha256 ?? "", "^[a-fA-F0-9]{64}$") ||
                    bytes < 1024 * 1024) {
                    return null;
                }
                return new ReleaseInfo { Version = version, Installer = installer, Sha256 = sha256, Bytes = bytes };
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Finds the first "key": digits pair anywhere in the text. A missing key, a negative
        /// number or a value too large for long gives 0.
        /// </summary>
        private static long JsonLong(string json, string key) {
            Match match = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*(\\d+)");
            long value;
            return match.Success && long.TryParse(match.Groups[1].Value, out value) ? value : 0;
        }

        /// <summary>
        /// Hashes the file as a stream and returns lowercase hex, 64 characters for SHA-256; the
        /// caller compares it without regard to case.
        /// </summary>
        private static string FileSha256(string file) {
            using (FileStream stream = File.OpenRead(file))
            using (System.Security.Cryptography.SHA256 sha = new System.Security.Cryptography.SHA256CryptoServiceProvider()) {
                byte[] hash = sha.ComputeHash(stream);
                StringBuilder result = new StringBuilder(hash.Length * 2);
                foreach (byte value in hash) {
                    result.Append(value.ToString("x2"));
                }
                return result.ToString();
            }
        }

        /// <summary>
        /// A port passes when it is in range and is either free or already held by a server of this
        /// product, of the current or the legacy kind. Any other listener gives a bilingual error.
        /// For example, 80 fails the range check, and a free 9000 passes after the connect probe
        /// alone.
        /// </summary>
        public static bool TryValidatePortChoice(int port, out string error) {
            error = null;
            if (!IsValidPort(port)) {
                error = "Choose a port from 1024 to 65535 • اختر منفذاً بين 1024 و65535";
                return false;
            }
            if (!PortOpen(port)) {
                return true;
            }
            InstanceInfo instance = ReadInstanceInfo(port);
            // The reported site folder is not compared with any requested folder here; any folder
            // of this product is accepted.
            if (instance != null && IsTrustedInstance(instance, port)) {
                return true;
            }
            int pid = GetPortOwnerPid(port);
            string trustedSite;
            // The owner PID is read twice around the legacy request, so a change of owner in
            // between rejects the port.
            if (ReadLegacyInstance(port) != null && pid > 0 && GetPortOwnerPid(port) == pid &&
                TryGetTrustedSiteFromProcess(pid, out trustedSite)) {
                return true;
            }
            error = "Port " + port + " is already used by another application • المنفذ مستخدم، اختر منفذاً آخر";
            return false;
        }

        /// <summary>
        /// Retires the server on the port used before a port change. Returns without action when
        /// that port equals the new Port, is invalid or is already closed.
        /// </summary>
        private static void StopTrustedBrileTiaOnPort(int previousPort, string newSiteDir) {
            if (!IsValidPort(previousPort) || previousPort == Port || !PortOpen(previousPort)) {
                return;
            }
            InstanceInfo instance = ReadInstanceInfo(previousPort);
            if (instance != null && IsTrustedInstance(instance, previousPort)) {
                // Copies the old folder's library-config.json only if the new folder has none.
                // StopTrustedInstance then re-runs IsTrustedInstance before killing the process.
                TryImportLibraryConfig(instance.SiteDir, NormalizePath(newSiteDir));
                StopTrustedInstance(instance, previousPort);
            } else {
                LegacyInstance legacy = ReadLegacyInstance(previousPort);
                int legacyPid = GetPortOwnerPid(previousPort);
                string legacySite;
                // If the legacy server cannot be tied to a site folder, nothing is stopped and the
                // method returns without the wait below.
                if (legacy == null || legacyPid <= 0 || !TryGetTrustedSiteFromProcess(legacyPid, out legacySite)) {
                    return;
                }
                TryWriteLibraryConfig(legacy.AnimeRoot, legacy.MoviesRoot, NormalizePath(newSiteDir));
                StopTrustedLegacyProcess(legacyPid, legacySite, previousPort);
            }
            // Waits up to 50 × 100 ms, about 5 seconds, for the listener to go away, then throws
            // so Start does not go on while the old port is still held.
            for (int attempt = 0; attempt < 50 && PortOpen(previousPort); attempt++) {
                System.Threading.Thread.Sleep(100);
            }
            if (PortOpen(previousPort)) {
                throw new InvalidOperationException("The previous BrileTia Stream port " + previousPort + " could not be closed safely.");
            }
        }

        /// <summary>
        /// Keeps a running server only when it reports this product, passes IsTrustedInstance,
        /// serves the requested folder and matches ServerBuild; otherwise it stops the server and
        /// starts a new one. A port held by anything it cannot identify makes it throw rather than
        /// start a second server.
        /// </summary>
        private static void EnsureCurrentServer(string siteDir) {
            string requested = NormalizePath(siteDir);
            if (PortOpen()) {
                InstanceInfo instance = ReadInstanceInfo();
                if (instance != null && instance.Product.Equals(ProductName, StringComparison.OrdinalIgnoreCase)) {
                    // A server that claims this product but whose identity cannot be confirmed is
                    // not stopped; the caller gets an error instead.
                    if (!IsTrustedInstance(instance)) {
                        throw new InvalidOperationException("Port " + Port + " returned an untrusted BrileTia identity. Close the application using that port, then try again.");
                    }
                    bool sameFolder = PathsEqual(instance.SiteDir, requested);
                    bool current = string.Equals(instance.Build, ServerBuild, StringComparison.OrdinalIgnoreCase);
                    if (sameFolder && current) {
                        return;
                    }
                    // A server for a different folder or build is replaced. The library settings
                    // are copied first, so the new folder keeps them.
                    TryImportLibraryConfig(instance.SiteDir, requested);
                    StopTrustedInstance(instance, Port);
                } else {
                    // No current identity: accept the listener only as a legacy server whose
                    // owning process resolves to a site folder, and carry over its library roots.
                    LegacyInstance legacy = ReadLegacyInstance();
                    int legacyPid = GetPortOwnerPid();
                    string legacySite;
                    if (legacy == null || legacyPid <= 0 || !TryGetTrustedSiteFromProcess(legacyPid, out legacySite)) {
                        throw new InvalidOperationException("Port " + Port + " is already used by another application. Close that application, then open BrileTia Stream again.");
                    }
                    TryWriteLibraryConfig(legacy.AnimeRoot, legacy.MoviesRoot, requested);
                    StopTrustedLegacyProcess(legacyPid, legacySite, Port);
                }
                // Same 5-second wait as for a previous port; StartServer must not run while the
                // port is still taken.
                for (int attempt = 0; attempt < 50 && PortOpen(); attempt++) {
                    System.Threading.Thread.Sleep(100);
                }
                if (PortOpen()) {
                    throw new InvalidOperationException("The previous BrileTia Stream version could not be stopped. Restart Windows once, then run the new setup.");
                }
            }
            StartServer(requested);
        }

        /// <summary>
        /// Launches node.exe from the folder's runtime with the absolute, quoted path of server.js.
        /// TryValidateNodeServerProcess later requires exactly this shape: the second argument must
        /// be a rooted path equal to server.js.
        /// </summary>
        private static void StartServer(string siteDir) {
            string serverScript = Path.Combine(siteDir, "server.js");
            if (!File.Exists(serverScript)) {
                throw new FileNotFoundException("The BrileTia Stream server file is missing.", serverScript);
            }
            string node = Path.Combine(siteDir, "runtime", "node.exe");
            if (!File.Exists(node)) {
                throw new FileNotFoundException("The bundled BrileTia Stream runtime is missing.", node);
            }
            ProcessStartInfo startInfo = new ProcessStartInfo {
                FileName = node,
                Arguments = "\"" + serverScript + "\"",
                WorkingDirectory = siteDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // The server reads its port from BRILETIA_PORT, so this value must match the Port that
            // the checks below probe.
            startInfo.EnvironmentVariables["BRILETIA_PORT"] = Port.ToString();
            // UV_THREADPOOL_SIZE sets the size of Node's libuv worker pool, which handles
            // file-system and similar background work.
            startInfo.EnvironmentVariables["UV_THREADPOOL_SIZE"] = "16";
            Process started = Process.Start(startInfo);
            if (started == null) {
                throw new InvalidOperationException("The BrileTia Stream server process could not be created.");
            }
            // The PID file is best effort. TryStopOwnedHungServer only kills a server that gives
            // no identity when this file names the port owner.
            try {
                Directory.CreateDirectory(Path.Combine(siteDir, "data"));
                File.WriteAllText(Path.Combine(siteDir, "data", "portable-server.pid"), started.Id.ToString());
            } catch {
            }
            InstanceInfo instance = null;
            // Polls for up to 120 × 250 ms, about 30 seconds, until the endpoint reports this
            // exact process, build and folder. It stops early if the process exits.
            for (int attempt = 0; attempt < 120; attempt++) {
                if (started.HasExited) {
                    break;
                }
                instance = ReadInstanceInfo();
                if (instance != null && instance.Pid == started.Id &&
                    string.Equals(instance.Build, ServerBuild, StringComparison.OrdinalIgnoreCase) &&
                    PathsEqual(instance.SiteDir, siteDir) && IsTrustedInstance(instance)) {
                    break;
                }
                System.Threading.Thread.Sleep(250);
            }
            // The last reading is checked again, because the loop can end by timeout or by process
            // exit as well as by success.
            if (instance == null || instance.Pid != started.Id ||
                !string.Equals(instance.Build, ServerBuild, StringComparison.OrdinalIgnoreCase) ||
                !PathsEqual(instance.SiteDir, siteDir) || !IsTrustedInstance(instance)) {
                // The failed process is killed, and its PID file is removed only if it still names
                // this PID, so a file written by another server is kept.
                try {
                    if (!started.HasExited) {
                        started.Kill();
                        started.WaitForExit(5000);
                    }
                } catch {
                }
                RemovePidFileIfOwned(siteDir, started.Id);
                throw new InvalidOperationException("The new BrileTia Stream server did not pass its startup identity check.");
            }
        }

        /// <summary>
        /// If the port answers with an identity that passes IsTrustedInstance, nothing is touched
        /// and EnsureCurrentServer decides later. If the port is held by something else, the scan
        /// runs only when TryStopOwnedHungServer freed it. The scan kills each node.exe whose
        /// executable is this folder's runtime and whose script argument is this folder's
        /// server.js.
        /// </summary>
        private static void StopOrphanedSiteServers(string siteDir) {
            string requestedFolder = NormalizePath(siteDir);
            string serverScript = Path.Combine(requestedFolder, "server.js");
            string node = Path.Combine(requestedFolder, "runtime", "node.exe");
            if (PortOpen()) {
                InstanceInfo instance = ReadInstanceInfo();
                if (instance != null && IsTrustedInstance(instance)) {
                    return;
                }
                if (!TryStopOwnedHungServer(requestedFolder, Port)) {
                    return;
                }
            }
            try {
                // WMI lists every node.exe process. Each one is matched by its image path and
                // parsed command line before StopProcess is called.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProcessId FROM Win32_Process WHERE Name = 'node.exe'"))
                using (ManagementObjectCollection processes = searcher.Get()) {
                    foreach (ManagementObject item in processes) {
                        using (item) {
                            try {
                                int pid = Convert.ToInt32((uint)item["ProcessId"]);
                                string executable;
                                if (TryValidateNodeServerProcess(pid, serverScript, out executable) &&
                                    PathsEqual(executable, node)) {
                                    StopProcess(pid);
                                }
                            } catch {
                                // Unrelated or access-protected process; leave it alone.
                            }
                        }
                    }
                }
            } catch {
                // Process scanning is best effort and only used to remove our own orphaned server.
            }
            // With pid 0, RemovePidFileIfOwned deletes the file whatever PID it holds.
            RemovePidFileIfOwned(requestedFolder, 0);
        }

        /// <summary>
        /// Handles a port that is held but gives no identity passing IsTrustedInstance. Returns
        /// true when the port is or becomes free. It kills the owner only when the PID file, the
        /// executable path and a second netstat read all point to this folder's own node.exe.
        /// </summary>
        private static bool TryStopOwnedHungServer(string siteDir, int port) {
            if (!PortOpen(port)) {
                return true;
            }
            int pid = GetPortOwnerPid(port);
            if (pid <= 0) {
                return false;
            }
            try {
                string pidFile = Path.Combine(siteDir, "data", "portable-server.pid");
                int recordedPid;
                // The PID file written by StartServer must name exactly the netstat owner; a
                // missing, unreadable or different value leaves the process alone.
                if (!File.Exists(pidFile) || !int.TryParse(File.ReadAllText(pidFile).Trim(), out recordedPid) || recordedPid != pid) {
                    return false;
                }
                string executable;
                string expectedNode = Path.Combine(siteDir, "runtime", "node.exe");
                if (!TryGetProcessExecutablePath(pid, out executable) || !PathsEqual(executable, expectedNode)) {
                    return false;
                }
                // Re-check after identifying the executable so a fast PID/port reuse cannot
                // replace the process between the checks.
                if (GetPortOwnerPid(port) != pid) {
                    return false;
                }
                StopProcess(pid);
                // Waits up to about 5 seconds. If the port is still open it returns false, so
                // StopOrphanedSiteServers skips its scan.
                for (int attempt = 0; attempt < 50 && PortOpen(port); attempt++) {
                    System.Threading.Thread.Sleep(100);
                }
                if (PortOpen(port)) {
                    return false;
                }
                RemovePidFileIfOwned(siteDir, pid);
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Runs after the WebView2 window closes. Stops this folder's server, or a hung one
        /// recorded in the PID file, and waits up to about 5 seconds. The PID file is cleared only
        /// once the port is free, and all errors are swallowed.
        /// </summary>
        private static void StopServerOwnedByDesktopWindow(string siteDir) {
            try {
                string requestedFolder = NormalizePath(siteDir);
                InstanceInfo instance = ReadInstanceInfo();
                if (instance != null && PathsEqual(instance.SiteDir, requestedFolder) && IsTrustedInstance(instance)) {
                    StopTrustedInstance(instance, Port);
                } else {
                    TryStopOwnedHungServer(requestedFolder, Port);
                }
                for (int attempt = 0; attempt < 50 && PortOpen(); attempt++) {
                    System.Threading.Thread.Sleep(100);
                }
                if (!PortOpen()) {
                    RemovePidFileIfOwned(requestedFolder, 0);
                }
            } catch {
            }
        }

        /// <summary>
        /// A pid of 0 or less deletes the file unconditionally; otherwise the file is deleted only
        /// when its trimmed text parses to that pid. For example, a file holding "4120" is deleted
        /// for pid 4120 and kept for pid 5000.
        /// </summary>
        private static void RemovePidFileIfOwned(string siteDir, int pid) {
            try {
                string pidFile = Path.Combine(siteDir, "data", "portable-server.pid");
                if (!File.Exists(pidFile)) {
                    return;
                }
                int recorded;
                if (pid <= 0 || (int.TryParse(File.ReadAllText(pidFile).Trim(), out recorded) && recorded == pid)) {
                    File.Delete(pidFile);
                }
            } catch {
            }
        }

        private static bool IsTrustedInstance(InstanceInfo instance) {
            return IsTrustedInstance(instance, Port);
        }

        /// <summary>
        /// Three conditions must hold. The reported product must equal ProductName with exact case.
        /// Netstat must show the reported pid listening on the port. That process must be node.exe
        /// running the reported folder's server.js, or the reported token must match the folder's
        /// data/instance-token file. The reported JSON alone cannot pass, because the pid must
        /// match netstat.
        /// </summary>
        private static bool IsTrustedInstance(InstanceInfo instance, int port) {
            if (instance == null || !string.Equals(instance.Product, ProductName, StringComparison.Ordinal) ||
                instance.Pid <= 0 || string.IsNullOrWhiteSpace(instance.SiteDir)) {
                return false;
            }
            if (GetPortOwnerPid(port) != instance.Pid) {
                return false;
            }
            string trustedSite;
            bool confirmedBySite = TryGetIdentifiedSiteFromProcess(instance.Pid, instance.SiteDir, out trustedSite) &&
                PathsEqual(trustedSite, instance.SiteDir);
            return confirmedBySite || InstanceTokenMatches(instance);
        }

        /// <summary>
        /// The token must be 64 hex digits. The reported folder must hold server.js,
        /// runtime\node.exe and the named executable, plus a data\instance-token file whose trimmed
        /// content matches the token. Any file error gives false.
        /// </summary>
        private static bool InstanceTokenMatches(InstanceInfo instance) {
            if (instance == null || string.IsNullOrWhiteSpace(instance.SiteDir) ||
                string.IsNullOrWhiteSpace(instance.InstanceToken) ||
                !Regex.IsMatch(instance.InstanceToken, "^[a-fA-F0-9]{64}$")) {
                return false;
            }
            try {
                string folder = NormalizePath(instance.SiteDir);
                if (!File.Exists(Path.Combine(folder, "server.js")) ||
                    !File.Exists(Path.Combine(folder, "runtime", "node.exe")) ||
                    !File.Exists(Path.Combine(folder, "NeoX Stream.exe"))) {
                    return false;
                }
                string tokenFile = Path.Combine(folder, "data", "instance-token");
                if (!File.Exists(tokenFile)) {
                    return false;
                }
                string expected = File.ReadAllText(tokenFile, Encoding.UTF8).Trim();
                return FixedTimeEquals(expected, instance.InstanceToken);
            } catch {
                return false;
            }
        }

        /// <summary>
        /// ORs together the XOR of each lowercased character pair, so every character is compared
        /// wherever a difference occurs, and case is ignored. For example, "aB" and "ab" give 0 and
        /// match; a length difference returns false at once.
        /// </summary>
        private static bool FixedTimeEquals(string left, string right) {
            if (left == null || right == null || left.Length != right.Length) {
                return false;
            }
            int difference = 0;
            for (int index = 0; index < left.Length; index++) {
                difference |= Char.ToLowerInvariant(left[index]) ^ Char.ToLowerInvariant(right[index]);
            }
            return difference == 0;
        }

        /// <summary>
        /// Re-runs IsTrustedInstance just before the kill, so a pid whose port ownership or
        /// identity changed since the earlier check throws instead of being stopped.
        /// </summary>
        private static void StopTrustedInstance(InstanceInfo instance, int port) {
            if (!IsTrustedInstance(instance, port)) {
                throw new InvalidOperationException("The previous BrileTia Stream process changed before it could be stopped safely.");
            }
            StopProcess(instance.Pid);
        }

        /// <summary>
        /// Legacy counterpart: the port must still be owned by pid, and that process must still
        /// resolve to the expected site folder.
        /// </summary>
        private static void StopTrustedLegacyProcess(int pid, string expectedSiteDir, int port) {
            string actualSite;
            if (GetPortOwnerPid(port) != pid || !TryGetTrustedSiteFromProcess(pid, out actualSite) ||
                !PathsEqual(actualSite, expectedSiteDir)) {
                throw new InvalidOperationException("The previous BrileTia Stream process changed before it could be stopped safely.");
            }
            StopProcess(pid);
        }

        /// <summary>
        /// Confirms a reported folder from the process side: the folder's server.js must exist, and
        /// the process must be node.exe with that script as its first argument. On success siteDir
        /// is the normalized reported folder; the executable's location is not compared here.
        /// </summary>
        private static bool TryGetIdentifiedSiteFromProcess(int pid, string reportedSiteDir, out string siteDir) {
            siteDir = null;
            if (pid <= 0 || string.IsNullOrWhiteSpace(reportedSiteDir)) {
                return false;
            }
            try {
                string requestedSite = NormalizePath(reportedSiteDir);
                string serverScript = Path.Combine(requestedSite, "server.js");
                string executable;
                if (!File.Exists(serverScript) ||
                    !TryValidateNodeServerProcess(pid, serverScript, out executable)) {
                    return false;
                }
                siteDir = requestedSite;
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Derives the site folder from the executable path, two levels up. For example,
        /// X:\Site\runtime\node.exe gives the candidate X:\Site. The candidate must contain
        /// server.js, be named in the command line, and have runtime\node.exe equal to the
        /// executable.
        /// </summary>
        private static bool TryGetTrustedSiteFromProcess(int pid, out string siteDir) {
            siteDir = null;
            if (pid <= 0) {
                return false;
            }
            try {
                string executable;
                if (!TryGetProcessExecutablePath(pid, out executable)) {
                    return false;
                }
                string runtimeFolder = Path.GetDirectoryName(executable);
                // Directory.GetParent returns null at a drive root; the NullReferenceException
                // that follows is caught and gives false.
                string candidate = runtimeFolder == null ? null : Directory.GetParent(runtimeFolder).FullName;
                if (string.IsNullOrWhiteSpace(candidate)) {
                    return false;
                }
                string expectedNode = Path.Combine(candidate, "runtime", "node.exe");
                string serverScript = Path.Combine(candidate, "server.js");
                string validatedExecutable;
                if (!File.Exists(serverScript) || !PathsEqual(executable, expectedNode) ||
                    !TryValidateNodeServerProcess(pid, serverScript, out validatedExecutable) ||
                    !PathsEqual(validatedExecutable, expectedNode)) {
                    return false;
                }
                siteDir = NormalizePath(candidate);
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// The image file name must be node.exe, and the parsed command line's second entry, after
        /// the program itself, must be a rooted path equal to expectedServer. For example,
        /// "X:\S\runtime\node.exe" "X:\S\server.js" passes for X:\S\server.js, while a relative
        /// script path fails.
        /// </summary>
        private static bool TryValidateNodeServerProcess(int pid, string expectedServer, out string executable) {
            executable = null;
            try {
                if (!TryGetProcessExecutablePath(pid, out executable)) {
                    return false;
                }
                if (!String.Equals(Path.GetFileName(executable), "node.exe", StringComparison.OrdinalIgnoreCase)) {
                    return false;
                }
                string commandLine = ReadProcessCommandLine(pid);
                string[] arguments = ParseWindowsCommandLine(commandLine);
                return arguments.Length > 1 && Path.IsPathRooted(arguments[1]) && PathsEqual(arguments[1], expectedServer);
            } catch {
                executable = null;
                return false;
            }
        }

        /// <summary>
        /// Tries Process.MainModule first, and falls back to a limited-query handle when that
        /// throws or gives an empty path.
        /// </summary>
        private static bool TryGetProcessExecutablePath(int pid, out string executable) {
            executable = null;
            if (pid <= 0) {
                return false;
            }
            try {
                using (Process process = Process.GetProcessById(pid)) {
                    executable = NormalizePath(process.MainModule.FileName);
                }
                if (!string.IsNullOrWhiteSpace(executable)) {
                    return true;
                }
            } catch {
                // Process.MainModule can be unavailable; fall back to the
                // query-only process image API below.
            }
            // PROCESS_QUERY_LIMITED_INFORMATION, the least access that QueryFullProcessImageName
            // accepts.
            const uint queryLimitedInformation = 0x00001000;
            IntPtr handle = OpenProcess(queryLimitedInformation, false, pid);
            if (handle == IntPtr.Zero) {
                return false;
            }
            try {
                // length is the buffer capacity in characters on entry and the written length on
                // return; flag 0 requests a Win32 path.
                int length = 32768;
                StringBuilder buffer = new StringBuilder(length);
                if (!QueryFullProcessImageName(handle, 0, buffer, ref length)) {
                    return false;
                }
                executable = NormalizePath(buffer.ToString());
                return !string.IsNullOrWhiteSpace(executable);
            } catch {
                executable = null;
                return false;
            } finally {
                CloseHandle(handle);
            }
        }

        /// <summary>
        /// Reads the command line through WMI and returns the first row's value, or null when no
        /// process has that PID.
        /// </summary>
        private static string ReadProcessCommandLine(int pid) {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + pid))
            using (ManagementObjectCollection processes = searcher.Get()) {
                foreach (ManagementObject item in processes) {
                    using (item) {
                        return Convert.ToString(item["CommandLine"]);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Empty input or a failed native call yields an empty array, which
        /// TryValidateNodeServerProcess treats as having no script argument.
        /// </summary>
        private static string[] ParseWindowsCommandLine(string commandLine) {
            if (string.IsNullOrWhiteSpace(commandLine)) {
                return new string[0];
            }
            int count;
            IntPtr argv = CommandLineToArgvW(commandLine, out count);
            if (argv == IntPtr.Zero || count <= 0) {
                return new string[0];
            }
            try {
                string[] result = new string[count];
                for (int index = 0; index < count; index++) {
                    // argv is an array of pointers, so entry i sits at byte offset i ×
                    // IntPtr.Size, and each entry points to a UTF-16 string inside the same block.
                    IntPtr arg = Marshal.ReadIntPtr(argv, index * IntPtr.Size);
                    result[index] = Marshal.PtrToStringUni(arg) ?? "";
                }
                return result;
            } finally {
                // The block is freed once, after every string has been copied into managed memory.
                LocalFree(argv);
            }
        }

        private static InstanceInfo ReadInstanceInfo() {
            return ReadInstanceInfo(Port);
        }

        private static InstanceInfo ReadInstanceInfo(int port) {
            try {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/api/instance?stamp=" + DateTime.UtcNow.Ticks);
                request.Method = "GET";
                request.Timeout = 900;
                request.ReadWriteTimeout = 900;
                request.KeepAlive = false;
                request.Proxy = null;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                    string json = reader.ReadToEnd();
                    string product = JsonString(json, "product");
                    if (string.IsNullOrWhiteSpace(product)) {
                        return null;
                    }
                    return new InstanceInfo {
                        Product = product,
                        Build = JsonString(json, "build") ?? "",
                        SiteDir = JsonString(json, "siteDir") ?? "",
                        InstanceToken = JsonString(json, "instanceToken") ?? "",
                        Pid = JsonInt(json, "pid")
                    };
                }
            } catch {
                return null;
            }
        }

        private static LegacyInstance ReadLegacyInstance() {
            return ReadLegacyInstance(Port);
        }

        /// <summary>
        /// Accepts a /api/status reply only if its port field equals the probed port and the text
        /// contains a libraryRoots key. The roots come from anime/movies or, when those are absent,
        /// from animeRoot/moviesRoot, and both must be present.
        /// </summary>
        private static LegacyInstance ReadLegacyInstance(int port) {
            try {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/api/status?stamp=" + DateTime.UtcNow.Ticks);
                request.Method = "GET";
                request.Timeout = 900;
                request.ReadWriteTimeout = 900;
                request.KeepAlive = false;
                request.Proxy = null;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                    string json = reader.ReadToEnd();
                    if (JsonInt(json, "port") != port || json.IndexOf("\"libraryRoots\"", StringComparison.OrdinalIgnoreCase) < 0) {
                        return null;
                    }
                    string anime = JsonString(json, "anime") ?? JsonString(json, "animeRoot");
                    string movies = JsonString(json, "movies") ?? JsonString(json, "moviesRoot");
                    if (string.IsNullOrWhiteSpace(anime) || string.IsNullOrWhiteSpace(movies)) {
                        return null;
                    }
                    return new LegacyInstance { AnimeRoot = anime, MoviesRoot = movies };
                }
            } catch {
                return null;
            }
        }

        private static int GetPortOwnerPid() {
            return GetPortOwnerPid(Port);
        }

        /// <summary>
        /// Returns the PID of the first netstat row that is listening on the port, or 0 when none
        /// is found or netstat fails.
        /// </summary>
        private static int GetPortOwnerPid(int port) {
            if (port < 1 || port > 65535) {
                return 0;
            }
            try {
                ProcessStartInfo psi = new ProcessStartInfo {
                    FileName = Path.Combine(Environment.SystemDirectory, "netstat.exe"),
                    Arguments = "-ano -p TCP",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using (Process process = Process.Start(psi)) {
                    if (process == null) {
                        return 0;
                    }
                    // Output is read to the end before waiting, so netstat cannot block on a full
                    // output pipe.
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit(2500);
                    foreach (string line in output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)) {
                        Match match = Regex.Match(line, @"^\s*TCP\s+\S+:" + port + @"\s+\S+\s+LISTENING\s+(\d+)\s*$", RegexOptions.IgnoreCase);
                        int pid;
                        if (match.Success && int.TryParse(match.Groups[1].Value, out pid)) {
                            return pid;
                        }
                    }
                }
            } catch {
                // Port inspection is best effort. The startup identity check remains authoritative.
            }
            return 0;
        }

        /// <summary>
        /// Writes legacy roots into the new folder's library-config.json only when both roots are
        /// non-empty and no config exists there yet; write errors are ignored.
        /// </summary>
        private static void TryWriteLibraryConfig(string animeRoot, string moviesRoot, string newSiteDir) {
            if (String.IsNullOrWhiteSpace(animeRoot) || String.IsNullOrWhiteSpace(moviesRoot)) {
                return;
            }
            string configPath = Path.Combine(newSiteDir, "data", "library-config.json");
            if (File.Exists(configPath)) {
                return;
            }
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(configPath));
                // JsonEscape doubles backslashes, so a root of C:\Media is stored as "C:\\Media".
                string json = "{\r\n  \"animeRoot\": \"" + JsonEscape(animeRoot) + "\",\r\n  \"moviesRoot\": \"" + JsonEscape(moviesRoot) + "\"\r\n}\r\n";
                File.WriteAllText(configPath, json, new UTF8Encoding(false));
            } catch {
            }
        }

        /// <summary>
        /// Copies the old folder's library-config.json unless the folders are the same, the new
        /// folder already has a config, or the old folder has none. File.Copy with overwrite false
        /// also refuses an existing target.
        /// </summary>
        private static void TryImportLibraryConfig(string oldSiteDir, string newSiteDir) {
            if (String.IsNullOrWhiteSpace(oldSiteDir) || PathsEqual(oldSiteDir, newSiteDir)) {
                return;
            }
            string config = Path.Combine(newSiteDir, "data", "library-config.json");
            if (File.Exists(config)) {
                return;
            }
            string previousConfig = Path.Combine(oldSiteDir, "data", "library-config.json");
            if (!File.Exists(previousConfig)) {
                return;
            }
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(config));
                File.Copy(previousConfig, config, false);
            } catch {
            }
        }

        /// <summary>
        /// Kills the process and waits up to 4 seconds. GetProcessById throws ArgumentException for
        /// a missing PID, which counts as already stopped; any other error is rethrown with the
        /// previous-process message.
        /// </summary>
        private static void StopProcess(int pid) {
            if (pid <= 0) {
                throw new InvalidOperationException("The previous BrileTia Stream process could not be identified safely.");
            }
            try {
                using (Process process = Process.GetProcessById(pid)) {
                    process.Kill();
                    process.WaitForExit(4000);
                }
            } catch (ArgumentException) {
                // The process has already exited.
            } catch (Exception error) {
                throw new InvalidOperationException("The previous BrileTia Stream process could not be stopped: " + error.Message, error);
            }
        }

        /// <summary>
        /// Splits a route that starts with "/" at the '#' into path and fragment; any other route
        /// becomes a fragment on the root path. For example, "/cinema/#/guide" opens
        /// /cinema/?build=…&amp;refresh=…&amp;desktop=1#/guide, while "#/" gives path "/" and
        /// fragment "#/".
        /// </summary>
        private static bool OpenBrowser(string route) {
            string path = "/";
            string fragment = route ?? "";
            if (!string.IsNullOrWhiteSpace(route) && route.StartsWith("/", StringComparison.Ordinal)) {
                int fragmentStart = route.IndexOf('#');
                path = fragmentStart < 0 ? route : route.Substring(0, fragmentStart);
                fragment = fragmentStart < 0 ? "" : route.Substring(fragmentStart);
            }
            // The fragment goes after the query string, because browsers do not send anything
            // after '#' to the server.
            string pageUrl = "http://localhost:" + Port + path + "?build=" + Uri.EscapeDataString(ServerBuild) + "&refresh=" + DateTime.UtcNow.Ticks;
            string desktopUrl = pageUrl + "&desktop=1" + fragment;
            // Prefer the WebView2 runtime when it is installed; otherwise fall
            // back to Edge in app mode, then to the default browser.
            try {
                string runtimeVersion = CoreWebView2Environment.GetAvailableBrowserVersionString();
                if (!string.IsNullOrWhiteSpace(runtimeVersion)) {
                    using (BrileTiaAppForm window = new BrileTiaAppForm(desktopUrl, AppDomain.CurrentDomain.BaseDirectory, ReadAppWindowBounds())) {
                        window.ShowDialog();
                    }
                    // This is the only path that returns true, and it does so only after the modal
                    // window has closed.
                    return true;
                }
            } catch {
                // Continue with the Edge fallback below.
            }
            string edge = FindEdgeExecutable();
            if (!string.IsNullOrWhiteSpace(edge)) {
                AppWindowBounds bounds = ReadAppWindowBounds();
                Screen screen = Screen.FromPoint(Cursor.Position);
                Rectangle work = screen.WorkingArea;
                // Width and height are capped by the working area. For example, 1280 × 720 on a
                // 1920 × 1040 area at 0,0 gives left 320 and top 160, while a saved 2560 width on
                // that area shrinks to 1920.
                int width = bounds.Maximized ? work.Width : Math.Min(bounds.Width, work.Width);
                int height = bounds.Maximized ? work.Height : Math.Min(bounds.Height, work.Height);
                int left = work.Left + Math.Max(0, (work.Width - width) / 2);
                int top = work.Top + Math.Max(0, (work.Height - height) / 2);
                // Center the app window on the current screen at the saved size.
                string windowPlacement = " --window-position=" + left + "," + top +
                    " --window-size=" + width + "," + height;
                Process.Start(new ProcessStartInfo {
                    FileName = edge,
                    Arguments = "--app=\"" + desktopUrl.Replace("\"", "%22") + "\" --no-first-run" + windowPlacement,
                    WorkingDirectory = Path.GetDirectoryName(edge),
                    UseShellExecute = true
                });
                return false;
            }
            // The default browser gets the page without desktop=1.
            string publicUrl = pageUrl + fragment;
            Process.Start(new ProcessStartInfo(publicUrl) { UseShellExecute = true });
            return false;
        }

        /// <summary>
        /// Falls back to 1920 × 1080, not maximized, when the file is missing or unreadable, or
        /// when a size falls outside 640–7680 by 480–4320. A missing width or height reads as 0 and
        /// so also gives the defaults. This file lives under the application's base directory, not
        /// the site folder.
        /// </summary>
        internal static AppWindowBounds ReadAppWindowBounds() {
            AppWindowBounds bounds = new AppWindowBounds { Width = 1920, Height = 1080, Maximized = false };
            try {
                string configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "window-config.json");
                if (!File.Exists(configFile)) {
                    return bounds;
                }
                string text = File.ReadAllText(configFile, Encoding.UTF8);
                int width = JsonInt(text, "width");
                int height = JsonInt(text, "height");
                if (width < 640 || width > 7680 || height < 480 || height > 4320) {
                    return bounds;
                }
                return new AppWindowBounds { Width = width, Height = height, Maximized = JsonBool(text, "maximized") };
            } catch {
                return bounds;
            }
        }

        /// <summary>
        /// Ignores null or out-of-range sizes, using the same limits as ReadAppWindowBounds. The
        /// JSON goes to a uniquely named temp file, and the config file itself is touched only by
        /// the Replace or Move step. The finally deletes the temp file if that step did not consume
        /// it.
        /// </summary>
        internal static void WriteAppWindowBounds(AppWindowBounds bounds) {
            if (bounds == null || bounds.Width < 640 || bounds.Width > 7680 || bounds.Height < 480 || bounds.Height > 4320) {
                return;
            }
            string dataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            string configFile = Path.Combine(dataFolder, "window-config.json");
            string tempFile = Path.Combine(dataFolder, ".window-config-" + Guid.NewGuid().ToString("N") + ".tmp");
            Directory.CreateDirectory(dataFolder);
            try {
                string json = "{\r\n  \"width\": " + bounds.Width + ",\r\n  \"height\": " + bounds.Height + ",\r\n  \"maximized\": " + (bounds.Maximized ? "true" : "false") + "\r\n}\r\n";
                File.WriteAllText(tempFile, json, new UTF8Encoding(false));
                if (File.Exists(configFile)) {
                    File.Replace(tempFile, configFile, null);
                } else {
                    File.Move(tempFile, configFile);
                }
            } finally {
                try {
                    if (File.Exists(tempFile)) {
                        File.Delete(tempFile);
                    }
                } catch {
                }
            }
        }

        /// <summary>
        /// Checks the x86 Program Files, Program Files and per-user install locations in that
        /// order, then the default value of the App Paths registry entry. Returns null if none of
        /// them points to an existing file.
        /// </summary>
        private static string FindEdgeExecutable() {
            string[] candidates = new string[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Edge", "Application", "msedge.exe")
            };
            foreach (string candidate in candidates) {
                if (!String.IsNullOrWhiteSpace(candidate) && File.Exists(candidate)) {
                    return candidate;
                }
            }
            try {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe", false)) {
                    string path = key == null ? null : Convert.ToString(key.GetValue(null));
                    if (!String.IsNullOrWhiteSpace(path) && File.Exists(path)) {
                        return path;
                    }
                }
            } catch {
                // Registry lookup is optional; the known installation paths are checked above.
            }
            return null;
        }

        /// <summary>
        /// Returns the first "key": "value" pair anywhere in the text, including nested objects,
        /// and allows escaped characters inside the value. "\/" becomes "/", and the rest is
        /// decoded with Regex.Unescape. For example, "siteDir":"C:\\Sites\\A" gives C:\Sites\A; an
        /// unknown escape makes Unescape throw, which each caller's try block absorbs.
        /// </summary>
        private static string JsonString(string json, string key) {
            Match match = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:\\\\.|[^\"])*)\"");
            if (!match.Success) {
                return null;
            }
            return Regex.Unescape(match.Groups[1].Value.Replace("\\/", "/"));
        }

        /// <summary>
        /// Same pattern as JsonLong for int: "port": 9000 gives 9000, while a negative, missing or
        /// too-large value gives 0, which IsValidPort and the size checks reject.
        /// </summary>
        private static int JsonInt(string json, string key) {
            Match match = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*(\\d+)");
            int value;
            return match.Success && int.TryParse(match.Groups[1].Value, out value) ? value : 0;
        }

        /// <summary>
        /// Accepts true or false in any letter case; a missing key gives false.
        /// </summary>
        private static bool JsonBool(string json, string key) {
            Match match = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*(true|false)", RegexOptions.IgnoreCase);
            bool value;
            return match.Success && bool.TryParse(match.Groups[1].Value, out value) && value;
        }

        /// <summary>
        /// Backslashes must be escaped before quotes; the other order would double the backslash
        /// added in front of each quote.
        /// </summary>
        private static string JsonEscape(string value) {
            return (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Reads data\server-config.json in the site folder. A missing file, a read error or a port
        /// outside 1024–65535 gives DefaultPort.
        /// </summary>
        public static int ReadConfiguredPort(string siteDir) {
            try {
                string configFile = Path.Combine(siteDir, "data", "server-config.json");
                if (!File.Exists(configFile)) {
                    return DefaultPort;
                }
                string text = File.ReadAllText(configFile, Encoding.UTF8);
                int value = JsonInt(text, "port");
                return IsValidPort(value) ? value : DefaultPort;
            } catch {
                return DefaultPort;
            }
        }

        /// <summary>
        /// Throws for an invalid port instead of writing it. Like WriteAppWindowBounds, it writes a
        /// temp file, replaces or moves it into place, and deletes the temp file if it is left
        /// over.
        /// </summary>
        public static void WriteConfiguredPort(string siteDir, int port) {
            if (!IsValidPort(port)) {
                throw new InvalidOperationException("Port must be between 1024 and 65535.");
            }
            string dataFolder = Path.Combine(siteDir, "data");
            Directory.CreateDirectory(dataFolder);
            string configFile = Path.Combine(dataFolder, "server-config.json");
            string tempFile = Path.Combine(dataFolder, ".server-config-" + Guid.NewGuid().ToString("N") + ".tmp");
            try {
                File.WriteAllText(tempFile, "{\r\n  \"port\": " + port + "\r\n}\r\n", new UTF8Encoding(false));
                if (File.Exists(configFile)) {
                    File.Replace(tempFile, configFile, null);
                } else {
                    File.Move(tempFile, configFile);
                }
            } finally {
                try {
                    if (File.Exists(tempFile)) {
                        File.Delete(tempFile);
                    }
                } catch {
                }
            }
        }

        /// <summary>
        /// Ports below 1024 are refused here, even though GetPortOwnerPid accepts 1–65535.
        /// </summary>
        private static bool IsValidPort(int port) {
            return port >= 1024 && port <= 65535;
        }

        /// <summary>
        /// Resolves relative parts through Path.GetFullPath and trims trailing separators, so
        /// X:\Site\ and X:\Site\runtime\.. both become X:\Site. It can throw on invalid input,
        /// which PathsEqual catches.
        /// </summary>
        private static string NormalizePath(string value) {
            return Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Compares normalized paths without regard to case. Null, blank or invalid paths never
        /// compare equal, not even to each other.
        /// </summary>
        private static bool PathsEqual(string left, string right) {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) {
                return false;
            }
            try {
                return string.Equals(NormalizePath(left), NormalizePath(right), StringComparison.OrdinalIgnoreCase);
            } catch {
                return false;
            }
        }

        private static bool PortOpen() {
            return PortOpen(Port);
        }

        private static bool PortOpen(int port) {
            try {
                using (TcpClient client = new TcpClient()) {
                    IAsyncResult result = client.BeginConnect("127.0.0.1", port, null, null);
                    bool succeeded = result.AsyncWaitHandle.WaitOne(120);
                    if (succeeded) {
                        client.EndConnect(result);
                    }
                    return succeeded;
                }
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Does nothing when the site folder lacks its executable. When the shared desktop already
        /// has the shortcut, a per-user copy is deleted, unless both desktop paths are the same
        /// file. Otherwise the per-user shortcut is written again on every call.
        /// </summary>
        public static void CreateShortcut(string siteDir) {
            string executable = Path.Combine(siteDir, "NeoX Stream.exe");
            if (!File.Exists(executable)) {
                return;
            }
            string icon = Path.Combine(siteDir, "public", "img", "NeoXAnime-shortcut-white.ico");
            string currentUserDesktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string publicDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            string publicShortcut = Path.Combine(publicDesktop, "NeoX Stream.lnk");
            string currentShortcut = Path.Combine(currentUserDesktop, "NeoX Stream.lnk");
            if (File.Exists(publicShortcut)) {
                // A shared desktop shortcut exists; remove the duplicate personal one.
                try {
                    if (!PathsEqual(currentShortcut, publicShortcut) && File.Exists(currentShortcut)) {
                        // The attributes are reset first, so a read-only shortcut can still be
                        // deleted.
                        File.SetAttributes(currentShortcut, FileAttributes.Normal);
                        File.Delete(currentShortcut);
                    }
                } catch {
                }
                return;
            }
            TryRepairShortcut(currentShortcut, executable, siteDir, icon);
        }

        /// <summary>
        /// Writes the shortcut through NeoXShortcutSupport with the --start argument, the site
        /// folder and the icon path; any failure is ignored.
        /// </summary>
        private static void TryRepairShortcut(string shortcutPath, string executable, string siteDir, string icon) {
            try {
                NeoXShortcutSupport.WindowsShortcut.Save(shortcutPath, executable, "--start", siteDir, icon, ProductName);
            } catch {
            }
        }
    }
}
