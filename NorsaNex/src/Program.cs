/*
 * Removes the installed application from the folder holding the running executable, without
 * touching the user's chosen media folders. Main checks that folder with IsExpectedInstallRoot
 * and, unless quiet, asks for confirmation. It then stops the bundled server named in a pid file
 * and deletes the shortcuts and the matching uninstall registry entry. Finally it starts a copy of
 * itself from the temp folder with --finish, its own pid and the root. That copy waits for the
 * parent to exit, checks the root again and deletes the tree, retrying and then falling back to
 * deletion at reboot.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NorsaNex {
  static class Program {
    /// <summary>
    /// Flag for MoveFileEx: with a null target, the file or empty directory is deleted at the next
    /// reboot instead of being moved.
    /// </summary>
    const int MoveFileDelayUntilReboot = 0x00000004;
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NeoX Stream";
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool MoveFileEx(string existingFile, string newFile, int flags);

    [STAThread]
    static void Main(string[] args) {
      // Finisher mode expects the parent pid in args[1] and the install root in args[2]; a
      // non-numeric pid ends the process with nothing done. With fewer than three arguments,
      // control falls through to the normal uninstall.
      if (args.Length >= 3 && args[0] == "--finish") {
        int pid;
        if (int.TryParse(args[1], out pid)) FinishUninstall(pid, args[2]);
        return;
      }
      // Quiet mode hides every dialog, including the confirmation, so the uninstall runs straight
      // through.
      bool quiet = args.Length > 0 && args[0] == "--quiet";
      Application.EnableVisualStyles();
      // Trailing separators are trimmed so "C:\Apps\X\" becomes "C:\Apps\X", which also keeps a
      // backslash from escaping the closing quote that StartFinisher puts after the root.
      string installRoot = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
      if (!IsExpectedInstallRoot(installRoot)) {
        if (!quiet) MessageBox.Show("تعذر التحقق من مسار تثبيت BrileTia Stream.", "BrileTia Stream", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
        return;
      }
      // The default button is the second one (No), so pressing Enter cancels.
      if (!quiet && MessageBox.Show("هل تريد إلغاء تثبيت BrileTia Stream؟\r\n\r\nستُحذف ملفات البرنامج وإعداداته بالكامل من مجلد التثبيت. لن تُحذف مجلدات الأنمي أو الأفلام أو المسلسلات التي اخترتها.", "إلغاء تثبيت BrileTia Stream",
          MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading) != DialogResult.Yes)
        return;
      // The server is stopped before anything is deleted so the bundled runtime releases its
      // files. The folder itself is left to the finisher, because this executable runs from inside
      // it. Any exception skips the remaining steps, so no finisher is started.
      try {
        StopOwnedServer(Path.Combine(installRoot, "Site"));
        RemoveShortcuts();
        RemoveRegisteredUninstallEntry(installRoot);

        StartFinisher(installRoot);
        if (!quiet) MessageBox.Show("تمت إزالة BrileTia Stream بالكامل. لم يتم لمس مكتبات الوسائط الخاصة بك.", "BrileTia Stream", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
      } catch (Exception error) {
        if (!quiet) MessageBox.Show("تعذر إكمال الإزالة:\r\n" + error.Message, "BrileTia Stream", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
      }
    }

    /// <summary>
    /// The copy gets a unique temp name so it runs outside the tree it will delete. For root
    /// C:\Apps\X and pid 1234, the arguments become: --finish 1234 "C:\Apps\X".
    /// </summary>
    static void StartFinisher(string installRoot) {
      string tempDir = Path.GetTempPath();
      string tempExe = Path.Combine(tempDir, "BrileTiaStreamUninstall-" + Guid.NewGuid().ToString("N") + ".exe");
      File.Copy(Application.ExecutablePath, tempExe, true);
      Process.Start(new ProcessStartInfo {
        FileName = tempExe,
        Arguments = "--finish " + Process.GetCurrentProcess().Id + " \"" + installRoot.Replace("\"", "\\\"") + "\"",
        UseShellExecute = false,
        CreateNoWindow = true,
        WindowStyle = ProcessWindowStyle.Hidden
      });
    }

    static void FinishUninstall(int parentPid, string installRoot) {
      // Waiting for the parent to exit, which it does once its last dialog is closed, frees its
      // executable file. If the parent is already gone, the lookup throws and the wait is skipped.
      try { using (Process parent = Process.GetProcessById(parentPid)) parent.WaitForExit(); } catch {}
      // The root arrives on the command line, so it passes the same guard again before anything is
      // deleted.
      if (IsExpectedInstallRoot(installRoot)) {
        // Up to 12 attempts, 500 ms apart, give the parent's files time to be released. A folder
        // that no longer exists counts as success. After the twelfth failure, the remaining tree
        // is scheduled for reboot instead of waiting again.
        for (int attempt = 0; attempt < 12; attempt++) {
          try {
            if (Directory.Exists(installRoot)) Directory.Delete(installRoot, true);
            break;
          } catch {
            if (attempt == 11) ScheduleRemainingTreeForReboot(installRoot);
            else System.Threading.Thread.Sleep(500);
          }
        }
      }
      // A running executable cannot delete itself, so the temp copy is only queued for removal at
      // reboot.
      MoveFileEx(Application.ExecutablePath, null, MoveFileDelayUntilReboot);
    }

    /// <summary>
    /// Accepts only a rooted path that is not a drive root and not inside a protected folder. It
    /// must also hold the manifest, launcher and uninstaller, with the manifest naming the product.
    /// Any exception yields false.
    /// </summary>
    static bool IsExpectedInstallRoot(string value) {
      try {
        if (string.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value)) return false;
        string full = Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string root = Path.GetPathRoot(full).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // For C:\ the trimmed full path and root are both "C:", so a bare drive root is refused.
        if (string.Equals(full, root, StringComparison.OrdinalIgnoreCase)) return false;
        string[] protectedParents = new string[] {
          Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
          Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
          Environment.GetFolderPath(Environment.SpecialFolder.Windows),
          Environment.SystemDirectory,
          Path.GetTempPath()
        };
        // Any install placed under the local or roaming app data, Windows, system or temp folder
        // is refused, even if it is a real install.
        foreach (string parent in protectedParents) if (IsInsideOrEqual(parent, full)) return false;
        string manifest = Path.Combine(full, "install.json");
        string launcher = Path.Combine(full, "Site", "NeoX Stream.exe");
        string uninstaller = Path.Combine(full, "Uninstall NeoX Stream.exe");
        if (!File.Exists(manifest) || !File.Exists(launcher) || !File.Exists(uninstaller)) return false;

        string text = File.ReadAllText(manifest, System.Text.Encoding.UTF8);
        // This is an exact ordinal substring match, not JSON parsing, so the manifest must use
        // exactly this key, spacing and value.
        return text.IndexOf("\"product\": \"NeoX Stream\"", StringComparison.Ordinal) >= 0;
      } catch { return false; }
    }

    /// <summary>
    /// The separator appended before StartsWith keeps C:\Windows from matching C:\WindowsApps.
    /// GetFullPath turns "/" into "\", so checking only the main separator is enough.
    /// </summary>
    static bool IsInsideOrEqual(string parent, string candidate) {
      try {
        if (string.IsNullOrWhiteSpace(parent)) return false;
        string left = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string right = Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase) || right.StartsWith(left + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
      } catch { return false; }
    }

    static void RemoveRegisteredUninstallEntry(string installRoot) {
      RemoveRegisteredUninstallEntry(Registry.LocalMachine, installRoot);
      RemoveRegisteredUninstallEntry(Registry.CurrentUser, installRoot);
    }

    /// <summary>
    /// The key is opened read-only and closed before the delete. A missing key or value gives null,
    /// so PathsEqual is false and that hive is left alone.
    /// </summary>
    static void RemoveRegisteredUninstallEntry(RegistryKey hive, string installRoot) {
      using (RegistryKey key = hive.OpenSubKey(UninstallKey, false)) {
        string registeredPath = key == null ? null : Convert.ToString(key.GetValue("InstallLocation"));
        if (!PathsEqual(registeredPath, installRoot)) return;
      }
      hive.DeleteSubKeyTree(UninstallKey, false);
    }

    static bool PathsEqual(string left, string right) {
      try {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        string a = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string b = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
      } catch { return false; }
    }

    static void ScheduleRemainingTreeForReboot(string installRoot) {
      try {
        if (!Directory.Exists(installRoot)) return;
        // Files are scheduled first, so each directory is empty when its turn comes at reboot.
        foreach (string file in Directory.GetFiles(installRoot, "*", SearchOption.AllDirectories)) MoveFileEx(file, null, MoveFileDelayUntilReboot);
        string[] directories = Directory.GetDirectories(installRoot, "*", SearchOption.AllDirectories);
        // Longest paths come first, and a child path is always longer than its parent, so each
        // subdirectory is queued before the directory that contains it.
        Array.Sort(directories, delegate(string left, string right) { return right.Length.CompareTo(left.Length); });
        foreach (string directory in directories) MoveFileEx(directory, null, MoveFileDelayUntilReboot);
        MoveFileEx(installRoot, null, MoveFileDelayUntilReboot);
      } catch {}
    }

    /// <summary>
    /// Deletes the desktop shortcut and the Start menu folder for all users and for the current
    /// user. Missing items and failures are ignored.
    /// </summary>
    static void RemoveShortcuts() {
      string[] desktops = new string[] {
        Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
      };
      foreach (string desktop in desktops) TryDeleteFile(Path.Combine(desktop, "NeoX Stream.lnk"));

      string[] roots = new string[] {
        Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
        Environment.GetFolderPath(Environment.SpecialFolder.Programs)
      };
      foreach (string root in roots) TryDeleteDirectory(Path.Combine(root, "NeoX Stream"));
    }

    static void TryDeleteFile(string path) {
      try {
        if (!File.Exists(path)) return;
        // Clears read-only and similar attributes, so a read-only shortcut can still be deleted.
        File.SetAttributes(path, FileAttributes.Normal);
        File.Delete(path);
      } catch {}
    }

    static void TryDeleteDirectory(string path) {
      try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch {}
    }

    static void StopOwnedServer(string siteDir) {
      string pidFile = Path.Combine(siteDir, "data", "portable-server.pid");
      if (!File.Exists(pidFile)) return;
      // The pid file must hold a positive integer; otherwise nothing is stopped.
      int pid; if (!int.TryParse(File.ReadAllText(pidFile).Trim(), out pid) || pid <= 0) return;
      try {
        using (Process p = Process.GetProcessById(pid)) {
          string exe = p.MainModule.FileName;
          string expectedNode = Path.Combine(siteDir, "runtime", "node.exe");
          // The process is only killed when its image is the bundled node.exe. A pid reused by an
          // unrelated process, or one whose image cannot be read, is left running.
          if (!string.Equals(Path.GetFullPath(exe), Path.GetFullPath(expectedNode), StringComparison.OrdinalIgnoreCase)) return;
          p.Kill();
          // Waits at most 5 seconds. A process that has already exited, an unreadable image or
          // denied access is swallowed, so the uninstall goes on.
          p.WaitForExit(5000);
        }
      } catch (ArgumentException) { } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
    }
  }
}
