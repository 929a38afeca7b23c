/*
 * Drives Launcher.TryStartAvailableUpdate against a node update server started for each case; the
 * server serves a given file and version and prints listening once it is ready. A background
 * thread started in the constructor answers every open form other than UpdateDownloadForm with Yes
 * and records its caption, so the tests can assert how many questions were asked. Dispose stops
 * that thread, kills any started update setup by its folder name with pkill, and deletes the home
 * folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using MelnoVan;
using Xunit;

namespace Program.Tests {
    // Runs against the update stand-in (stubs/update-server.js), which answers for updates.example.
    public sealed class UpdateTests : IDisposable {
        private readonly string home = Support.NewFolder();
        private readonly List<string> messageBoxes = new List<string>();
        private readonly CancellationTokenSource stop = new CancellationTokenSource();

        public UpdateTests() {
            // Answers "Yes" to every message box the update opens, and records their captions.
            new Thread(() => {
                // Each form is answered and recorded once, because Add returns false for a form
                // already seen.
                HashSet<Form> answered = new HashSet<Form>();
                while (!stop.IsCancellationRequested) {
                    Form[] forms = new Form[Application.OpenForms.Count];
                    // OpenForms can grow between Count and CopyTo, which leaves the array too
                    // small; that pass is skipped and the next one retries. If the collection
                    // shrinks, the trailing slots stay null.
                    try { ((ICollection)Application.OpenForms).CopyTo(forms, 0); } catch (ArgumentException) { }
                    foreach (Form form in forms) {
                        if (form == null || form is UpdateDownloadForm || !answered.Add(form)) continue;
                        lock (messageBoxes) messageBoxes.Add(form.Text);
                        // DialogResult has to be set on the form's own thread, so it is posted
                        // with BeginInvoke; setting it closes the modal box.
                        form.BeginInvoke((Action)(() => form.DialogResult = DialogResult.Yes));
                    }
                    Thread.Sleep(100);
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() {
            stop.Cancel();
            Support.Run("pkill", "-f BrileTiaStreamUpdate-");
            Support.Delete(home);
        }

        private string RandomFile(string name, int bytes) {
            string path = Path.Combine(home, name);
            byte[] data = new byte[bytes];
            // Seeding with the size makes the content repeatable for each size, so release.exe and
            // small.exe get different bytes.
            new Random(bytes).NextBytes(data);
            File.WriteAllBytes(path, data);
            return path;
        }

        private static Process UpdateServer(string file, string version, string installerBase = "") {
            Process server = Process.Start(new ProcessStartInfo("node", "\"" + Path.Combine(Support.Stubs, "update-server.js") + "\" \"" + file + "\" " + version + " " + installerBase) {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // ReadLine blocks until the server's first line arrives, so no update check runs
            // before the server listens.
            Assert.Equal("listening", server.StandardOutput.ReadLine());
            return server;
        }

        [Fact]
        public void UpdateDownloadsAndVerifiesANewerSetupThenStartsIt() {
            // The setup that the build makes, grown past the 1 MiB that a release must have.
            string setup = Path.Combine(home, "NeoX Stream Setup.exe");
            File.Copy(Path.Combine(Support.Bin, "NeoX Stream Setup.exe"), setup);
            using (FileStream stream = new FileStream(setup, FileMode.Append)) stream.Write(new byte[1024 * 1024], 0, 1024 * 1024);
            // The version 4.1.66 appears in the temporary folder name with its dots turned into
            // hyphens.
            string downloaded = Path.Combine(Path.GetTempPath(), "BrileTiaStreamUpdate-4-1-66", "BrileTia Stream Setup.exe");
            using (Process server = UpdateServer(setup, "4.1.66")) {
                try {
                    Assert.True(Launcher.TryStartAvailableUpdate());
                    Assert.Equal(File.ReadAllBytes(setup), File.ReadAllBytes(downloaded));
                    // pkill exits with 0 only when it matched a process, so success proves the
                    // setup is running and also ends it.
                    Assert.True(Support.WaitFor(() => Support.Run("pkill", "-f BrileTiaStreamUpdate-4-1-66") == 0), "the downloaded setup was not started");
                    // Only one form was recorded, so the update asked a single question and opened
                    // no other box.
                    Assert.Single(messageBoxes);
                } finally {
                    server.Kill();
                    Support.Delete(Path.GetDirectoryName(downloaded));
                }
            }
        }

        [Fact]
        public void UpdateRules() {
            string release = RandomFile("release.exe", 1024 * 1024);
            // No update and no question: not newer, not https, another host, under 1 MiB.
            string[][] refused = {
                new[] { release, "4.1.65", "" },
                new[] { release, "4.1.66", "http://updates.example/" },
                new[] { release, "4.1.66", "https://other.example/" },
                new[] { RandomFile("small.exe", 1024 * 1024 - 1), "4.1.66", "" }
            };
            // Each offer gets its own server, and the joined offer names the failing case in the
            // assertion message.
            foreach (string[] offer in refused) {
                using (Process server = UpdateServer(offer[0], offer[1], offer[2])) {
                    try { Assert.False(Launcher.TryStartAvailableUpdate(), string.Join(" ", offer)); } finally { server.Kill(); }
                }
            }
            // Refused offers must not even ask the question.
            Assert.Empty(messageBoxes);
            // A download that does not match the published digest is refused after the question.
            using (Process server = UpdateServer(release, "4.1.67")) {
                try {
                    // Zeros replace the release only after the server is listening, and this is
                    // what makes the download fail the digest check.
                    File.WriteAllBytes(release, new byte[1024 * 1024]);
                    Assert.False(Launcher.TryStartAvailableUpdate());
                    // Both boxes come from this offer, since the refused offers recorded none.
                    Assert.Equal(2, messageBoxes.Count);
                } finally {
                    server.Kill();
                    // Removes the temporary download folder for 4.1.67, since no setup is started
                    // from it.
                    Support.Delete(Path.Combine(Path.GetTempPath(), "BrileTiaStreamUpdate-4-1-67"));
                }
            }
        }
    }
}
