/*
 * Installs the app from a zip embedded in the setup executable, whose SHA-256 is checked while it
 * is written to a hidden work folder next to the install root. The zip is then extracted with path
 * checks, checked for required files, and copied over the install root, keeping Site\data. Before
 * any files are replaced, the server on the old or chosen port is identified through its loopback
 * HTTP endpoints, netstat and the node.exe command line read via WMI, and only then stopped; the
 * desktop launcher is also closed so its files unlock. After copying, JSON configs are written
 * with small regex helpers, earlier data is merged, and the uninstall entry and shortcut are
 * registered. Program supplies the install, site and legacy paths that every step shares.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO.Compression;
using System.Management;
using Microsoft.Win32;
using NeoXShortcutSupport;

namespace NeoXAnimeStandaloneSetup {
  internal static class Installer {
    /// <summary>
    /// Port returned by ReadConfiguredPort when none of the candidate config files holds a port in
    /// 1024..65535.
    /// </summary>
    private const int DefaultPort = 8427;
    /// <summary>
    /// Subkey that RegisterUninstall writes under HKLM (deleting any HKCU copy) and that
    /// ReadRegisteredInstallRoot reads InstallLocation from.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NeoX Stream";
    /// <summary>
    /// Splits a command line with the shell's own quoting rules; the returned block is an array of
    /// string pointers that must be released with LocalFree.
    /// </summary>
    [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string commandLine, out int argumentCount);
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr memory);

  /// <summary>
  /// Prefers the registered InstallLocation when it passes IsAllowedInstallRoot, so a rerun targets
  /// the existing folder; otherwise falls back to Program.DefaultInstallRoot.
  /// </summary>
  public static string GetSuggestedInstallRoot(){string registered=ReadRegisteredInstallRoot();if(IsAllowedInstallRoot(registered))return registered;return Program.DefaultInstallRoot;}
    /// <summary>
    /// Returns the full path without a trailing separator, or throws with a bilingual message when
    /// the input is empty, malformed, disallowed by IsAllowedInstallRoot, or overlapping a chosen
    /// library folder.
    /// </summary>
    public static string ValidateInstallLocation(string value,LibrarySelection libraries){
      if(string.IsNullOrWhiteSpace(value))throw new InvalidOperationException("اختر مكان تثبيت البرنامج • Choose an install location");
      string fullPath;
      // GetFullPath throws on illegal characters or unsupported formats; any such failure becomes
      // one user-facing message.
      try{fullPath=Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);}
      catch{throw new InvalidOperationException("مسار تثبيت البرنامج غير صالح • The install location is invalid");}
      if(!IsAllowedInstallRoot(fullPath))throw new InvalidOperationException("اختر مجلداً آمناً خارج AppData ومجلدات Windows • Choose a safe folder outside AppData and Windows folders");
      // Overlap is tested both ways: D:\Media\App fails when AnimeSeries is D:\Media, and D:\App
      // fails when a library is D:\App\Anime. A null selection skips the check, and blank library
      // entries are ignored.
      if(libraries!=null){string[] roots=new[]{libraries.AnimeSeries,libraries.AnimeMovies,libraries.CinemaMovies,libraries.CinemaSeries};foreach(string root in roots)if(!string.IsNullOrWhiteSpace(root)&&PathsOverlap(fullPath,root))throw new InvalidOperationException("مجلد البرنامج يجب أن يكون منفصلاً تماماً عن مكتبات المشاهدة • Keep the app folder separate from every media library");}
      return fullPath;
    }
    public static string ReadRegisteredInstallRoot(){
      // HKLM is read first, so a machine-wide entry wins over a per-user one; a registry error on
      // one hive is swallowed and the next hive is tried.
      foreach(RegistryKey hive in new[] { Microsoft.Win32.Registry.LocalMachine, Microsoft.Win32.Registry.CurrentUser }){
        try{using(RegistryKey key=hive.OpenSubKey(UninstallKey)){string value=key==null?null:Convert.ToString(key.GetValue("InstallLocation"));if(!String.IsNullOrWhiteSpace(value))return value;}}catch{}
      }
      return null;
    }
    /// <summary>
    /// Returns false instead of throwing. It rejects relative paths and drive roots (C:\ trims to
    /// C:, which equals its root). It also rejects anything at or under local or roaming AppData,
    /// Windows, the system folder or temp, and any Program Files folder itself.
    /// </summary>
    private static bool IsAllowedInstallRoot(string value){
      try{
        if(String.IsNullOrWhiteSpace(value)||!Path.IsPathRooted(value))return false;
        string path=Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
        string root=Path.GetPathRoot(path).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
        if(String.Equals(path,root,StringComparison.OrdinalIgnoreCase))return false;
        string[] blocked=new[]{Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),Environment.GetFolderPath(Environment.SpecialFolder.Windows),Environment.SystemDirectory,Path.GetTempPath()};
        foreach(string deny in blocked)if(IsInsideOrEqual(deny,path))return false;
        // This list is only compared for equality, so C:\Program Files fails while C:\Program
        // Files\App passes.
        string[] programFiles=new[]{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86)};
        // GetFolderPath returns an empty string for a folder the system lacks, so such entries are
        // skipped instead of being normalised.
        foreach(string deny in programFiles)if(!String.IsNullOrWhiteSpace(deny)){string denied=Path.GetFullPath(deny).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);if(String.Equals(denied,path,StringComparison.OrdinalIgnoreCase))return false;}
        return true;
      }catch{return false;}
    }
    /// <summary>
    /// Symmetric: true when either path contains the other or both are equal.
    /// </summary>
    private static bool PathsOverlap(string left,string right){return IsInsideOrEqual(left,right)||IsInsideOrEqual(right,left);}

    /// <summary>
    /// Does a case-insensitive prefix test on normalised paths. Appending the separator keeps
    /// C:\Apps from counting as inside C:\App. Blank input, or a path that cannot be normalised,
    /// yields false.
    /// </summary>
    private static bool IsInsideOrEqual(string parent,string candidate){
      try{
        if(String.IsNullOrWhiteSpace(parent)||String.IsNullOrWhiteSpace(candidate))return false;
        string left=Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
        string right=Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
        if(String.Equals(left,right,StringComparison.OrdinalIgnoreCase))return true;
        return right.StartsWith(left+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
      }catch{return false;}
    }

    /// <summary>
    /// Installs into Program.InstallRoot, sending progress text to report. The order matters. The
    /// payload is verified and staged before anything running is stopped, and old processes stop
    /// before files are deleted. Files are copied before configs are written, and the marker and
    /// registry are written before the older folder is removed. Exceptions reach the caller only
    /// after the work folder has been deleted.
    /// </summary>
    public static void Install(Action<string> report,int selectedPort,int previousPort,LibrarySelection libraries) {
      if(!IsValidPort(selectedPort))throw new InvalidOperationException("Port must be between 1024 and 65535.");
      if(libraries==null)throw new InvalidOperationException("Library selection is missing.");
      string installRoot=Path.GetFullPath(Program.InstallRoot).TrimEnd(Path.DirectorySeparatorChar);
      // The work folder is created in this parent, which is on the drive that EnsureDiskSpace
      // checks.
      string installParent=Directory.GetParent(installRoot).FullName;
      Directory.CreateDirectory(installParent);
      EnsureDiskSpace(installParent);
      LibraryMigration migration=null;
      string previousInstallRoot=ReadRegisteredInstallRoot();
      // A registered location counts as a separate install only if it differs from the target and
      // holds the install.json marker and launcher. Its Site folder then becomes the default
      // migration source.
      bool otherRegisteredInstall=!string.IsNullOrWhiteSpace(previousInstallRoot)&&!PathsEqual(previousInstallRoot,installRoot)&&IsNeoXInstallRoot(previousInstallRoot);
      if(otherRegisteredInstall)migration=new LibraryMigration{SiteDir=Path.Combine(previousInstallRoot,"Site")};
      // The GUID gives each run its own work folder; DeleteOwnedWorkDirectory deletes only folders
      // carrying this name prefix.
      string unique=Guid.NewGuid().ToString("N");
      string workRoot=Path.Combine(installParent,".NeoX-Stream-Setup-"+unique);
      string archive=Path.Combine(workRoot,"payload.zip");
      string stageRoot=Path.Combine(workRoot,"stage");
      Directory.CreateDirectory(stageRoot);
      try {
        report("التحقق من سلامة الحزمة…");
        // The digest is computed while the archive is written, so a mismatched payload throws
        // before extraction starts.
        ExtractEmbeddedArchive(archive);
        report("استخراج مكونات NeoX Stream…");
        ExtractZipSecurely(archive,stageRoot);
        ValidateStage(stageRoot);
        string portError;
        // The port choice is checked again at install time, since another process may have bound
        // it after it was picked.
        if(!TryValidatePortChoice(selectedPort,out portError))throw new InvalidOperationException(portError);
        // Only when the previous port answers is the listener identified and stopped. If it was
        // recognised, its site folder or library roots replace the migration source taken from the
        // registry.
        if(IsValidPort(previousPort)&&PortOpen(previousPort)){report("إغلاق منفذ NeoX السابق بأمان…");LibraryMigration oldLibraries=StopTrustedNeoXOnPort(previousPort);if(oldLibraries!=null)migration=oldLibraries;}
        // Also stops the server whose pid is recorded in the current Site\data, but only when that
        // pid matches what previousPort reports.
        StopOwnedServer(Program.SiteDir,previousPort);
        report("إغلاق نافذة NeoX Stream السابقة بأمان…");
        // The desktop launcher must exit before CleanExistingInstall deletes Site, or its locked
        // files make the delete fail. So must the one of a registered install in another folder,
        // before RemoveSupersededInstall deletes that folder.
        StopTrustedDesktopLauncher(Program.SiteDir);
        if(otherRegisteredInstall)StopTrustedDesktopLauncher(Path.Combine(previousInstallRoot,"Site"));
        report("تثبيت ملفات البرنامج…");
        Directory.CreateDirectory(installRoot);
        // Deletes everything under the install root except Site\data, after refusing folders that
        // hold unrelated files.
        CleanExistingInstall();
        // preserveData keeps any Site\data file that already exists, so payload defaults do not
        // overwrite user data.
        CopyTree(stageRoot,installRoot,true);
        // Legacy backup data is copied first, then the migration source overwrites it, so the
        // migration source wins on conflicts. The library and server configs are then rewritten
        // from the current choices.
        RestoreLegacyPreservedData();
        ApplyDataMigration(migration);
        WriteLibraryConfig(libraries);
        WriteServerConfig(selectedPort);
        PreparePersistentCache();
        GrantRuntimeDataAccess();
        // The registry entry and install.json are in place before shortcuts are made and the older
        // folder is removed.
        RegisterUninstall();
        WriteInstallMarker();
        string shortcutWarning=CreateShortcuts();
        // A shortcut failure does not fail the install; it is only reported.
        if(!String.IsNullOrWhiteSpace(shortcutWarning))
          report("NeoX Stream installed. Shortcut repair will run when the app opens. "+shortcutWarning);
        // Runs after the migration copy so the old data is already in the new Site\data. After
        // eight failed delete attempts this throws out of Install.
        RemoveSupersededInstall(previousInstallRoot,installRoot);
        RemoveLegacyBackupData();
      }
      finally {
        // Runs on success and failure alike, removing payload.zip and the stage folder.
        DeleteOwnedWorkDirectory(workRoot,installParent);
      }
    }

    /// <summary>
    /// Starts the launcher through the Shell.Application COM object's ShellExecute rather than
    /// Process.Start, so it runs under the Explorer shell's user. It passes --start and the old
    /// port; the final 1 is the normal window show mode.
    /// </summary>
    public static void Launch(int previousPort) {
      string exe=Path.Combine(Program.SiteDir,"NeoX Stream.exe");
      if(!File.Exists(exe))throw new FileNotFoundException("Launcher missing.",exe);
      Type shellType=Type.GetTypeFromProgID("Shell.Application");
      if(shellType==null)throw new InvalidOperationException("Windows Explorer could not launch NeoX Stream as the signed-in user.");
      object shell=Activator.CreateInstance(shellType);
      if(shell==null)throw new InvalidOperationException("Windows Explorer could not launch NeoX Stream as the signed-in user.");
      try {
        shellType.InvokeMember("ShellExecute",BindingFlags.InvokeMethod,null,shell,new object[]{exe,"--start --previous-port "+previousPort,Program.SiteDir,"open",1});
      } finally {
        // Releases the COM object even when ShellExecute throws.
        if(Marshal.IsComObject(shell))Marshal.FinalReleaseComObject(shell);
      }
    }

    /// <summary>
    /// Tries four config files in order: the current Site\data, the registered install, the legacy
    /// install, then the legacy backup. The first valid port wins. A missing or unreadable file
    /// reads as 0 and is skipped.
    /// </summary>
    public static int ReadConfiguredPort() {
      List<string> candidates=new List<string>();
      candidates.Add(Path.Combine(Program.SiteDir,"data","server-config.json"));
      string registered=ReadRegisteredInstallRoot();
      if(!string.IsNullOrWhiteSpace(registered))candidates.Add(Path.Combine(registered,"Site","data","server-config.json"));
      candidates.Add(Path.Combine(Program.LegacyInstallRoot,"Site","data","server-config.json"));
      candidates.Add(Path.Combine(Program.LegacyBackupDataDir,"server-config.json"));
      foreach(string file in candidates){int port=ReadConfiguredPortFile(file);if(IsValidPort(port))return port;}
      return DefaultPort;
    }

    /// <summary>
    /// Accepts an in-range port that has no loopback listener, or one held by a server from an
    /// earlier install. The listener is accepted either because /api/instance describes a process
    /// IsTrustedInstance confirms, or because an older server answers /api/status and its pid runs
    /// &lt;site&gt;\runtime\node.exe with &lt;site&gt;\server.js.
    /// </summary>
    public static bool TryValidatePortChoice(int port,out string error) {
      error=null;
      if(!IsValidPort(port)){error="اختر منفذاً بين 1024 و65535 • Port must be between 1024 and 65535";return false;}
      if(!PortOpen(port))return true;
      InstanceInfo current=ReadInstanceInfo(port);
      if(current!=null&&IsTrustedInstance(current,port))return true;
      int pid=GetPortOwnerPid(port);
      string ownerSite;
      // The listening pid is read again after the HTTP call, so the same process must still own
      // the port when its executable is inspected.
      if(ReadLegacyInstance(port)!=null&&pid>0&&GetPortOwnerPid(port)==pid&&TryGetTrustedSiteFromProcess(pid,out ownerSite))
        return true;
      error="المنفذ "+port+" مستخدم من برنامج آخر؛ اختر منفذاً مختلفاً • Port is already in use";
      return false;
    }

    /// <summary>
    /// Returns what to migrate from the server it stopped, or null when the listener was not
    /// recognised and was left running. A current server yields its whole site folder. An older one
    /// yields only its anime and movie roots, and its site is derived twice from the pid and must
    /// match both times before it is killed.
    /// </summary>
    private static LibraryMigration StopTrustedNeoXOnPort(int port) {
      if(!IsValidPort(port)||!PortOpen(port))return null;
      InstanceInfo current=ReadInstanceInfo(port);
      if(current!=null&&IsTrustedInstance(current,port)){
        LibraryMigration migration=new LibraryMigration{SiteDir=current.SiteDir};
        if(!IsTrustedInstance(current,port))return null;
        // If the port is still open about 5 s after the kill, WaitForPortToClose throws, aborting
        // before any installed file is touched.
        StopProcess(current.Pid);
        WaitForPortToClose(port);
        return migration;
      }
      LegacyInstance legacy=ReadLegacyInstance(port);
      int pid=GetPortOwnerPid(port);
      string siteDir;
      if(legacy==null||pid<=0||!TryGetTrustedSiteFromProcess(pid,out siteDir))return null;
      string ownerSiteDir;
      if(GetPortOwnerPid(port)!=pid||!TryGetTrustedSiteFromProcess(pid,out ownerSiteDir)||!PathsEqual(ownerSiteDir,siteDir))return null;
      StopProcess(pid);
      WaitForPortToClose(port);
      return new LibraryMigration{AnimeRoot=legacy.AnimeRoot,MoviesRoot=legacy.MoviesRoot};
    }

    /// <summary>
    /// Kills the process and waits up to 5 s. An ArgumentException from GetProcessById means it has
    /// already exited and is ignored; any other failure aborts the install.
    /// </summary>
    private static void StopProcess(int pid){
      try{using(Process process=Process.GetProcessById(pid)){process.Kill();process.WaitForExit(5000);}}
      catch(ArgumentException){}
      catch(Exception ex){throw new InvalidOperationException("The previous NeoX Stream process could not be stopped: "+ex.Message,ex);}
    }

    /// <summary>
    /// Only processes whose image path equals this site's launcher are closed. Each first gets
    /// CloseMainWindow and 3 s to exit, then is killed after rechecking that its pid still maps to
    /// that exe. A process whose MainModule cannot be read is skipped.
    /// </summary>
    private static void StopTrustedDesktopLauncher(string siteDir){
      string launcher=Path.GetFullPath(Path.Combine(siteDir,"NeoX Stream.exe"));
      foreach(Process candidate in Process.GetProcessesByName("NeoX Stream")){
        using(candidate){
          string path;try{path=candidate.MainModule==null?null:candidate.MainModule.FileName;}catch{continue;}
          if(!PathsEqual(path,launcher))continue;
          int pid=candidate.Id;
          try{
            candidate.CloseMainWindow();
            // The continue still disposes candidate because it leaves the using block.
            if(candidate.WaitForExit(3000))continue;
            using(Process live=Process.GetProcessById(pid)){
              string livePath=live.MainModule==null?null:live.MainModule.FileName;
              if(!PathsEqual(livePath,launcher))throw new InvalidOperationException("NeoX Stream changed identity before it could be stopped.");
              live.Kill();
              if(!live.WaitForExit(5000))throw new InvalidOperationException("The previous NeoX Stream window did not close.");
            }
          }catch(ArgumentException){}
          catch(Exception ex){throw new InvalidOperationException("The previous NeoX Stream window could not be stopped: "+ex.Message,ex);}
        }
      }
      // Waits up to 50 × 100 ms until the WebView2 core DLL opens with no sharing, which shows no
      // process holds it; if the file is absent, the loop ends without error.
      string runtime=Path.Combine(siteDir,"Microsoft.Web.WebView2.Core.dll");
      for(int attempt=0;attempt<50&&File.Exists(runtime);attempt++){
        try{using(new FileStream(runtime,FileMode.Open,FileAccess.Read,FileShare.None))return;}
        catch(IOException){Thread.Sleep(100);}
      }
      if(File.Exists(runtime))throw new InvalidOperationException("NeoX Stream files are still in use. Close the app and run the update again.");
    }

    /// <summary>
    /// Polls about 5 s (50 × 100 ms) for the listener to go away.
    /// </summary>
    private static void WaitForPortToClose(int port){
      for(int attempt=0;attempt<50&&PortOpen(port);attempt++)Thread.Sleep(100);
      if(PortOpen(port))throw new InvalidOperationException("NeoX could not close its previous port "+port+". Restart Windows once, then run setup again.");
    }
    /// <summary>
    /// Uses one source: the old site's whole data folder, copied with overwrite, or, when only
    /// older roots are known, a new library-config.json holding animeRoot and moviesRoot.
    /// WriteLibraryConfig runs next and rewrites that file from the selection, keeping only
    /// cinemaSources and tmdbToken.
    /// </summary>
    private static void ApplyDataMigration(LibraryMigration migration){
      if(migration==null)return;
      string dataDir=Path.Combine(Program.SiteDir,"data");
      Directory.CreateDirectory(dataDir);
      if(!String.IsNullOrWhiteSpace(migration.SiteDir)){
        string oldData=Path.Combine(migration.SiteDir,"data");
        // Skipped when the stopped server ran from this same site, because File.Copy of a file
        // onto itself fails.
        if(Directory.Exists(oldData)&&!PathsEqual(oldData,dataDir)){
          CopySimpleTree(oldData,dataDir,true);
          return;
        }
      }
      // Both roots are needed; with either blank nothing is written.
      if(String.IsNullOrWhiteSpace(migration.AnimeRoot)||String.IsNullOrWhiteSpace(migration.MoviesRoot))return;
      string configFile=Path.Combine(dataDir,"library-config.json");
      string json="{\r\n  \"animeRoot\": \""+JsonEscape(migration.AnimeRoot)+"\",\r\n  \"moviesRoot\": \""+JsonEscape(migration.MoviesRoot)+"\"\r\n}\r\n";
      File.WriteAllText(configFile,json,new UTF8Encoding(false));
    }

    private static bool IsValidPort(int port){return port>=1024&&port<=65535;}

    /// <summary>
    /// Returns 0 for a missing, unreadable or port-less file, which IsValidPort then rejects.
    /// </summary>
    private static int ReadConfiguredPortFile(string file){
      try{
        if(!File.Exists(file))return 0;
        string json=File.ReadAllText(file,Encoding.UTF8);
        return JsonInt(json,"port");
      }catch{return 0;}
    }

    /// <summary>
    /// Writes a uniquely named temp file in the same folder, then swaps it in with File.Replace or
    /// Move, so a failed write leaves the previous config intact. The finally removes the temp file
    /// if the swap did not consume it.
    /// </summary>
    private static void WriteServerConfig(int port){
      if(!IsValidPort(port))throw new InvalidOperationException("Invalid NeoX port.");
      string dataDir=Path.Combine(Program.SiteDir,"data");
      Directory.CreateDirectory(dataDir);
      string file=Path.Combine(dataDir,"server-config.json");
      string tempFile=Path.Combine(dataDir,".server-config-"+Guid.NewGuid().ToString("N")+".tmp");
      try{
        File.WriteAllText(tempFile,"{\r\n  \"port\": "+port+"\r\n}\r\n",new UTF8Encoding(false));
        if(File.Exists(file))File.Replace(tempFile,file,null);
        else File.Move(tempFile,file);
      }finally{try{if(File.Exists(tempFile))File.Delete(tempFile);}catch{}}
    }
    /// <summary>
    /// Creates the poster folders and rewrites cache-policy.json on every run; cached files survive
    /// because CleanExistingInstall keeps Site\data.
    /// </summary>
    private static void PreparePersistentCache(){
      string cacheDir=Path.Combine(Program.SiteDir,"data","cache");
      Directory.CreateDirectory(Path.Combine(cacheDir,"posters","anime"));
      Directory.CreateDirectory(Path.Combine(cacheDir,"posters","cinema"));
      string policy="{\r\n  \"version\": 1,\r\n  \"scope\": \"installation\",\r\n  \"preserveOnUpdate\": true,\r\n  \"removeOnUninstall\": true,\r\n  \"mediaLibrariesAreExternal\": true\r\n}\r\n";
      File.WriteAllText(Path.Combine(cacheDir,"cache-policy.json"),policy,new UTF8Encoding(false));
    }

    /// <summary>
    /// Creates each chosen library folder, then rebuilds library-config.json. The four roots come
    /// from the selection, blank ones written as "". cinemaSources (raw JSON, default []) and
    /// tmdbToken are carried over from the existing file, and any other key in it is dropped.
    /// </summary>
    private static void WriteLibraryConfig(LibrarySelection libraries){
      string[] roots=new[]{libraries.AnimeSeries,libraries.AnimeMovies,libraries.CinemaMovies,libraries.CinemaSeries};
      foreach(string root in roots)if(!string.IsNullOrWhiteSpace(root))Directory.CreateDirectory(root);
      string dataDir=Path.Combine(Program.SiteDir,"data");
      Directory.CreateDirectory(dataDir);
      string file=Path.Combine(dataDir,"library-config.json");
      string tempFile=Path.Combine(dataDir,".library-config-"+Guid.NewGuid().ToString("N")+".tmp");
      string existing=File.Exists(file)?File.ReadAllText(file,Encoding.UTF8):"";
      string cinemaSources=JsonArrayValue(existing,"cinemaSources");
      string tmdbToken=JsonString(existing,"tmdbToken");
      // For example, an existing "cinemaSources": [{"n":"a"}] is copied verbatim, and the
      // tmdbToken line is left out when no token was found.
      string json="{\r\n  \"animeRoot\": \""+JsonEscape(libraries.AnimeSeries)+"\",\r\n  \"moviesRoot\": \""+JsonEscape(libraries.AnimeMovies)+"\",\r\n  \"cinemaMoviesRoot\": \""+JsonEscape(libraries.CinemaMovies)+"\",\r\n  \"cinemaSeriesRoot\": \""+JsonEscape(libraries.CinemaSeries)+"\",\r\n  \"cinemaSources\": "+cinemaSources+
        (!String.IsNullOrWhiteSpace(tmdbToken)?",\r\n  \"tmdbToken\": \""+JsonEscape(tmdbToken)+"\"":"")+"\r\n}\r\n";
      try{
        File.WriteAllText(tempFile,json,new UTF8Encoding(false));
        if(File.Exists(file))File.Replace(tempFile,file,null);
        else File.Move(tempFile,file);
      }finally{try{if(File.Exists(tempFile))File.Delete(tempFile);}catch{}}
    }

    /// <summary>
    /// A listener counts as present when a loopback connect completes within 160 ms. A refused
    /// connect makes EndConnect throw, and the catch turns that into false.
    /// </summary>
    private static bool PortOpen(int port) {
      try {
        using(var client=new TcpClient()) {
          IAsyncResult async=client.BeginConnect("127.0.0.1",port,null,null);
          bool ready=async.AsyncWaitHandle.WaitOne(160);
          if(ready)client.EndConnect(async);
          return ready;
        }
      } catch { return false; }
    }

    /// <summary>
    /// Queries /api/instance; the ticks stamp makes each URL unique, and Proxy = null keeps the
    /// request off any proxy. Any network, HTTP or read failure returns null. Missing strings
    /// become "" and a missing pid becomes 0.
    /// </summary>
    private static InstanceInfo ReadInstanceInfo(int port) {
      try {
        HttpWebRequest request=(HttpWebRequest)WebRequest.Create("http://127.0.0.1:"+port+"/api/instance?stamp="+DateTime.UtcNow.Ticks);
        request.Method="GET";request.Timeout=900;request.ReadWriteTimeout=900;request.KeepAlive=false;request.Proxy=null;
        using(HttpWebResponse response=(HttpWebResponse)request.GetResponse())
        using(StreamReader reader=new StreamReader(response.GetResponseStream(),Encoding.UTF8)){
          string json=reader.ReadToEnd();
          return new InstanceInfo{Product=JsonString(json,"product")??"",SiteDir=JsonString(json,"siteDir")??"",Pid=JsonInt(json,"pid")};
        }
      } catch { return null; }
    }

    /// <summary>
    /// For older servers, /api/status must echo the same port and contain a libraryRoots key. The
    /// roots come from anime/movies or animeRoot/moviesRoot keys anywhere in the body, and both
    /// must be present.
    /// </summary>
    private static LegacyInstance ReadLegacyInstance(int port) {
      try {
        HttpWebRequest request=(HttpWebRequest)WebRequest.Create("http://127.0.0.1:"+port+"/api/status?stamp="+DateTime.UtcNow.Ticks);
        request.Method="GET";request.Timeout=900;request.ReadWriteTimeout=900;request.KeepAlive=false;request.Proxy=null;
        using(HttpWebResponse response=(HttpWebResponse)request.GetResponse())
        using(StreamReader reader=new StreamReader(response.GetResponseStream(),Encoding.UTF8)){
          string json=reader.ReadToEnd();
          if(JsonInt(json,"port")!=port||json.IndexOf("\"libraryRoots\"",StringComparison.OrdinalIgnoreCase)<0)return null;
          string anime=JsonString(json,"anime")??JsonString(json,"animeRoot");
          string movies=JsonString(json,"movies")??JsonString(json,"moviesRoot");
          if(String.IsNullOrWhiteSpace(anime)||String.IsNullOrWhiteSpace(movies))return null;
          return new LegacyInstance{AnimeRoot=anime,MoviesRoot=movies};
        }
      } catch { return null; }
    }

    /// <summary>
    /// The reported product must match exactly, netstat must show the reported pid listening on the
    /// port, and that pid must run node.exe with &lt;SiteDir&gt;\server.js. The server's own report
    /// alone is not enough.
    /// </summary>
    private static bool IsTrustedInstance(InstanceInfo instance,int port) {
      if(instance==null||!String.Equals(instance.Product,"NeoX Stream",StringComparison.Ordinal)||instance.Pid<=0||String.IsNullOrWhiteSpace(instance.SiteDir)||GetPortOwnerPid(port)!=instance.Pid)return false;
      string verifiedSite;
      return TryGetIdentifiedSiteFromProcess(instance.Pid,instance.SiteDir,out verifiedSite)&&PathsEqual(verifiedSite,instance.SiteDir);
    }

    /// <summary>
    /// Normalises the reported folder and confirms that its server.js exists and is the script
    /// argument of the process.
    /// </summary>
    private static bool TryGetIdentifiedSiteFromProcess(int pid,string reportedSiteDir,out string siteDir) {
      siteDir=null;
      if(pid<=0||String.IsNullOrWhiteSpace(reportedSiteDir))return false;
      try{
        string candidate=NormalizePath(reportedSiteDir);
        string server=Path.Combine(candidate,"server.js");
        string executable;
        if(!File.Exists(server)||!TryValidateNodeServerProcess(pid,server,out executable))return false;
        siteDir=candidate;
        return true;
      } catch {return false;}
    }

    /// <summary>
    /// Derives the site from the process image, which must be &lt;site&gt;\runtime\node.exe. For
    /// example, D:\Apps\X\Site\runtime\node.exe gives D:\Apps\X\Site. &lt;site&gt;\server.js must
    /// exist and match the command line's script.
    /// </summary>
    private static bool TryGetTrustedSiteFromProcess(int pid,out string siteDir) {
      siteDir=null;
      if(pid<=0)return false;
      try{
        using(Process process=Process.GetProcessById(pid)){
          string executable=process.MainModule.FileName;
          string runtimeDir=Path.GetDirectoryName(executable);
          DirectoryInfo site=runtimeDir==null?null:Directory.GetParent(runtimeDir);
          string siteRoot=site==null?null:site.FullName;
          if(String.IsNullOrWhiteSpace(siteRoot))return false;
          string nodePath=Path.Combine(siteRoot,"runtime","node.exe");
          string server=Path.Combine(siteRoot,"server.js");
          string executablePath;
          if(!File.Exists(server)||!PathsEqual(executable,nodePath)||!TryValidateNodeServerProcess(pid,server,out executablePath)||!PathsEqual(executablePath,nodePath))return false;
          siteDir=NormalizePath(siteRoot);
          return true;
        }
      } catch {return false;}
    }

    /// <summary>
    /// Argument 0 is the executable; argument 1 must be a rooted path equal to expectedServer, so a
    /// relative "node server.js" fails. Failure to read the module or command line also returns
    /// false.
    /// </summary>
    private static bool TryValidateNodeServerProcess(int pid,string expectedServer,out string executable) {
      executable=null;
      try{
        using(Process process=Process.GetProcessById(pid))executable=NormalizePath(process.MainModule.FileName);
        if(!String.Equals(Path.GetFileName(executable),"node.exe",StringComparison.OrdinalIgnoreCase))return false;
        string[] arguments=ParseWindowsCommandLine(ReadProcessCommandLine(pid));
        return arguments.Length>1&&Path.IsPathRooted(arguments[1])&&PathsEqual(arguments[1],expectedServer);
      } catch { executable=null;return false; }
    }

    /// <summary>
    /// The pid is an int, so only digits enter the WQL text. Returns the first row's CommandLine,
    /// or null when no process matches.
    /// </summary>
    private static string ReadProcessCommandLine(int pid) {
      using(ManagementObjectSearcher searcher=new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = "+pid))
      using(ManagementObjectCollection results=searcher.Get())
      foreach(ManagementObject process in results)using(process)return Convert.ToString(process["CommandLine"]);
      return null;
    }

    /// <summary>
    /// Copies each pointer of the returned array into a managed string. The finally frees the block
    /// even if marshalling throws. Blank input returns an empty array without calling the API.
    /// </summary>
    private static string[] ParseWindowsCommandLine(string commandLine) {
      if(String.IsNullOrWhiteSpace(commandLine))return new string[0];
      int count;
      IntPtr args=CommandLineToArgvW(commandLine,out count);
      if(args==IntPtr.Zero||count<=0)return new string[0];
      try{
        string[] parsed=new string[count];
        for(int i=0;i<count;i++){
          IntPtr value=Marshal.ReadIntPtr(args,i*IntPtr.Size);
          parsed[i]=Marshal.PtrToStringUni(value)??"";
        }
        return parsed;
      }finally{LocalFree(args);}
    }

    private static int GetPortOwnerPid(int port) {
      if(!IsValidPort(port))return 0;
      try {
        ProcessStartInfo info=new ProcessStartInfo();
        info.FileName=Path.Combine(Environment.SystemDirectory,"netstat.exe");
        info.Arguments="-ano -p TCP";info.UseShellExecute=false;info.RedirectStandardOutput=true;info.CreateNoWindow=true;
        info.WindowStyle=ProcessWindowStyle.Hidden;
        using(Process process=Process.Start(info)) {
          if(process==null)return 0;
          // Output is read to the end before WaitForExit, so netstat cannot block on a full pipe.
          string output=process.StandardOutput.ReadToEnd();
          process.WaitForExit(2500);
          foreach(string line in output.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries)) {
            Match match=Regex.Match(line,@"^\s*TCP\s+\S+:"+port+@"\s+\S+\s+LISTENING\s+(\d+)\s*$",RegexOptions.IgnoreCase);
            int pid;if(match.Success&&int.TryParse(match.Groups[1].Value,out pid))return pid;
          }
        }
      } catch {}
      return 0;
    }

    /// <summary>
    /// A regex finds the first "key": "string" pair anywhere in the text, ignoring nesting. \/
    /// becomes / and the other escapes are undone by Regex.Unescape. For example, "siteDir":"C:\\A"
    /// yields C:\A. Returns null when the key is absent or not a string.
    /// </summary>
    internal static string JsonString(string json,string key) {
      Match match=Regex.Match(json,"\\\""+Regex.Escape(key)+"\\\"\\s*:\\s*\\\"((?:\\\\.|[^\\\"])*)\\\"");
      if(!match.Success)return null;
      return Regex.Unescape(match.Groups[1].Value.Replace("\\/","/"));
    }

    /// <summary>
    /// Matches the first "key": digits. A negative value gives 0, "1.5" gives 1, and an overflowing
    /// value fails TryParse and gives 0.
    /// </summary>
    private static int JsonInt(string json,string key) {
      Match match=Regex.Match(json,"\\\""+Regex.Escape(key)+"\\\"\\s*:\\s*(\\d+)");
      int number;return match.Success&&int.TryParse(match.Groups[1].Value,out number)?number:0;
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes are
    /// not doubled again. Null becomes "".
    /// </summary>
    private static string JsonEscape(string value){return (value??"").Replace("\\","\\\\").Replace("\"","\\\"");}

    /// <summary>
    /// Returns the raw array text after "key":, brackets included, by counting brackets while
    /// skipping string contents. It returns "[]" when the key is absent or the array is
    /// unterminated. For example, [1,["]"],2] comes back whole, because the ] inside quotes is
    /// ignored.
    /// </summary>
    private static string JsonArrayValue(string json,string key){
      Match match=Regex.Match(json??"","\\\""+Regex.Escape(key)+"\\\"\\s*:\\s*\\[");
      if(!match.Success)return "[]";
      // start is the opening [ the regex ended on, so depth becomes 1 on the first iteration.
      int start=match.Index+match.Length-1,depth=0;bool inString=false,escaped=false;
      for(int i=start;i<json.Length;i++){
        char ch=json[i];
        if(inString){
          if(escaped)escaped=false;
          else if(ch=='\\')escaped=true;
          else if(ch=='"')inString=false;
          continue;
        }
        if(ch=='"'){inString=true;continue;}
        if(ch=='[')depth++;
        else if(ch==']'&&--depth==0)return json.Substring(start,i-start+1);
      }
      return "[]";
    }

    private static string NormalizePath(string value){
      return Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Streams the resource through a SHA-256 CryptoStream into a new file, so hashing and writing
    /// take one pass. The lowercase hex digest is compared case-insensitively with
    /// PayloadDigest.Sha256. CreateNew throws if the file already exists.
    /// </summary>
    private static void ExtractEmbeddedArchive(string archivePath) {
      using(Stream source=Assembly.GetExecutingAssembly().GetManifestResourceStream("NeoXPayload"))
      {
        if(source==null)throw new InvalidDataException("Embedded NeoX payload is missing.");
        string actual;
        using(FileStream output=new FileStream(archivePath,FileMode.CreateNew,FileAccess.Write,FileShare.None))
        using(SHA256CryptoServiceProvider sha=new SHA256CryptoServiceProvider())
        using(CryptoStream hash=new CryptoStream(output,sha,CryptoStreamMode.Write)) {
          source.CopyTo(hash);hash.FlushFinalBlock();actual=ToHex(sha.Hash);
        }
        if(!String.Equals(actual,PayloadDigest.Sha256,StringComparison.OrdinalIgnoreCase))
          throw new InvalidDataException("Payload integrity check failed. Download the installer again.");
      }
    }

    /// <summary>
    /// Each entry's resolved path must start with the destination plus a separator, so an entry
    /// resolving outside, such as ..\x, throws before it is written. Entries with an empty Name are
    /// directories. Existing files are overwritten.
    /// </summary>
    private static void ExtractZipSecurely(string archivePath,string destination) {
      string normalizedDestination=Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
      using(var archive=ZipFile.OpenRead(archivePath)) {
        foreach(ZipArchiveEntry entry in archive.Entries) {
          string target=Path.GetFullPath(Path.Combine(destination,entry.FullName.Replace('/',Path.DirectorySeparatorChar)));
          if(!target.StartsWith(normalizedDestination,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Unsafe path in embedded payload.");
          if(String.IsNullOrEmpty(entry.Name))Directory.CreateDirectory(target);
          else{Directory.CreateDirectory(Path.GetDirectoryName(target));entry.ExtractToFile(target,true);}
        }
      }
    }

    /// <summary>
    /// Every listed file must exist and be non-empty. The paths are relative to the stage root,
    /// whose layout mirrors the install root.
    /// </summary>
    private static void ValidateStage(string stageRoot) {
      string[] required={@"Site\server.js",@"Site\runtime\node.exe",@"Site\bin\ffmpeg.exe",@"Site\bin\ffprobe.exe",@"Site\public\index.html",@"Site\NeoX Stream.exe",@"Uninstall NeoX Stream.exe"};
      foreach(string relative in required) {
        string path=Path.Combine(stageRoot,relative);
        if(!File.Exists(path)||new FileInfo(path).Length==0)throw new InvalidDataException("The embedded payload is incomplete: "+relative);
      }
    }

    /// <summary>
    /// Recreates the directory tree, then copies files. With preserveData, a Site\data file already
    /// in the destination is kept and only new ones are added; for example, stage\Site\data\x.json
    /// is skipped if installRoot\Site\data\x.json exists. sourceRoot ends in a separator, so
    /// Substring yields a clean relative path.
    /// </summary>
    private static void CopyTree(string source,string destination,bool preserveData) {
      string sourceRoot=Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
      foreach(string dir in Directory.GetDirectories(source,"*",SearchOption.AllDirectories)) {
        string relativeDir=dir.Substring(sourceRoot.Length);
        Directory.CreateDirectory(Path.Combine(destination,relativeDir));
      }
      foreach(string file in Directory.GetFiles(source,"*",SearchOption.AllDirectories)) {
        string relative=file.Substring(sourceRoot.Length);
        string target=Path.Combine(destination,relative);
        bool userData=relative.StartsWith(@"Site"+Path.DirectorySeparatorChar+"data"+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
        if(preserveData&&userData&&File.Exists(target))continue;
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        File.Copy(file,target,true);
      }
    }

    /// <summary>
    /// Refuses a disallowed root, and a non-empty folder without the install marker; an empty or
    /// new folder passes. It then deletes Site's files and its subfolders except data, followed by
    /// the root's files and its subfolders except Site.
    /// </summary>
    private static void CleanExistingInstall() {
      string installRoot=Path.GetFullPath(Program.InstallRoot).TrimEnd(Path.DirectorySeparatorChar);
      if(!IsAllowedInstallRoot(installRoot))throw new InvalidOperationException("Refusing to clean an unexpected installation path.");
      bool hasContent=Directory.Exists(installRoot)&&(Directory.GetFiles(installRoot).Length>0||Directory.GetDirectories(installRoot).Length>0);
      if(hasContent&&!IsNeoXInstallRoot(installRoot))throw new InvalidOperationException("The selected folder contains files that do not belong to NeoX Stream. Choose an empty folder.");
      string site=Path.GetFullPath(Program.SiteDir).TrimEnd(Path.DirectorySeparatorChar);
      if(Directory.Exists(site)){
        foreach(string file in Directory.GetFiles(site))File.Delete(file);
        foreach(string dir in Directory.GetDirectories(site))
          if(!String.Equals(Path.GetFileName(dir),"data",StringComparison.OrdinalIgnoreCase))Directory.Delete(dir,true);
      }
      foreach(string file in Directory.GetFiles(installRoot))File.Delete(file);
      foreach(string dir in Directory.GetDirectories(installRoot)){
        string fullDir=Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);
        if(!String.Equals(fullDir,site,StringComparison.OrdinalIgnoreCase))Directory.Delete(dir,true);
      }
    }
    /// <summary>
    /// Copies the legacy backup with overwrite into Site\data; returns at once when there is no
    /// backup.
    /// </summary>
    private static void RestoreLegacyPreservedData(){
      if(!Directory.Exists(Program.LegacyBackupDataDir))return;
      string target=Path.Combine(Program.SiteDir,"data");
      Directory.CreateDirectory(target);
      CopySimpleTree(Program.LegacyBackupDataDir,target,true);
    }

    /// <summary>
    /// A folder counts only when install.json and Site's launcher both exist and the manifest
    /// contains the exact product pair, with one space, as WriteInstallMarker writes it.
    /// </summary>
    private static bool IsNeoXInstallRoot(string value){
      try{
        if(String.IsNullOrWhiteSpace(value))return false;
        string root=Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar);
        string manifest=Path.Combine(root,"install.json");
        string launcher=Path.Combine(root,"Site","NeoX Stream.exe");
        if(!File.Exists(manifest)||!File.Exists(launcher))return false;
        string json=File.ReadAllText(manifest,Encoding.UTF8);
        return json.IndexOf("\"product\": \"NeoX Stream\"",StringComparison.Ordinal)>=0;
      }catch{return false;}
    }

    /// <summary>
    /// Adds an inheritable Allow rule for the built-in Users group on Site\data, so the app started
    /// by Launch as the signed-in user can change files created during setup. ChangePermissions and
    /// TakeOwnership are not granted. Only platform-support exceptions are swallowed.
    /// </summary>
    private static void GrantRuntimeDataAccess(){
      string dataDir=Path.Combine(Program.SiteDir,"data");
      Directory.CreateDirectory(dataDir);
      try{
        DirectorySecurity security=Directory.GetAccessControl(dataDir);
        SecurityIdentifier usersSid=new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid,null);
        FileSystemAccessRule rights=new FileSystemAccessRule(
          usersSid,
          FileSystemRights.ReadData|FileSystemRights.WriteData|FileSystemRights.AppendData|
          FileSystemRights.ReadExtendedAttributes|FileSystemRights.WriteExtendedAttributes|
          FileSystemRights.ExecuteFile|FileSystemRights.ReadAttributes|FileSystemRights.WriteAttributes|
          FileSystemRights.Delete|FileSystemRights.ReadPermissions|FileSystemRights.Synchronize,
          InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,
          PropagationFlags.None,
          AccessControlType.Allow);
        security.AddAccessRule(rights);
        Directory.SetAccessControl(dataDir,security);
      }
      catch(PlatformNotSupportedException){}
      catch(NotSupportedException){}
    }
    /// <summary>
    /// Removes the older folder only if it differs from the target and still carries the marker. It
    /// makes up to eight attempts 350 ms apart; the eighth failure is not caught.
    /// </summary>
    private static void RemoveSupersededInstall(string previousInstallRoot,string currentInstallRoot){
      if(String.IsNullOrWhiteSpace(previousInstallRoot)||PathsEqual(previousInstallRoot,currentInstallRoot)||!IsNeoXInstallRoot(previousInstallRoot))return;
      for(int attempt=0;attempt<8;attempt++){
        try{Directory.Delete(previousInstallRoot,true);return;}
        catch when(attempt<7){Thread.Sleep(350);}
      }
    }

    /// <summary>
    /// Deletes the backup only when Program.LegacyBackupDataDir is exactly LocalApplicationData
    /// plus the app and UserData folders, then removes that parent if it is empty. All errors are
    /// ignored.
    /// </summary>
    private static void RemoveLegacyBackupData(){
      try{
        string target=Path.GetFullPath(Program.LegacyBackupDataDir).TrimEnd(Path.DirectorySeparatorChar);
        string legacyRoot=Path.Combine(
          Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
          "NeoX Stream","UserData");
        legacyRoot=Path.GetFullPath(legacyRoot).TrimEnd(Path.DirectorySeparatorChar);
        if(!String.Equals(target,legacyRoot,StringComparison.OrdinalIgnoreCase))return;
        if(Directory.Exists(target))Directory.Delete(target,true);
        string parent=Directory.GetParent(target).FullName;
        if(Directory.Exists(parent)&&Directory.GetFileSystemEntries(parent).Length==0)Directory.Delete(parent);
      }catch{}
    }
    /// <summary>
    /// Copies files only, so empty folders are not recreated; with overwrite false, an existing
    /// target throws.
    /// </summary>
    private static void CopySimpleTree(string source,string destination,bool overwrite){
      string sourceRoot=Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
      foreach(string file in Directory.GetFiles(source,"*",SearchOption.AllDirectories)){
        string relative=file.Substring(sourceRoot.Length);
        string target=Path.Combine(destination,relative);
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        File.Copy(file,target,overwrite);
      }
    }

    /// <summary>
    /// Writes install.json, whose product line is what IsNeoXInstallRoot searches for; the
    /// timestamp is UTC in round-trip format.
    /// </summary>
    private static void WriteInstallMarker() {
      string json="{\r\n  \"product\": \"NeoX Stream\",\r\n  \"version\": \"4.1.65\",\r\n  \"installedAt\": \""+DateTime.UtcNow.ToString("o")+"\"\r\n}\r\n";
      File.WriteAllText(Path.Combine(Program.InstallRoot,"install.json"),json,new UTF8Encoding(false));
    }

    /// <summary>
    /// Creates one all-users desktop shortcut to the launcher with --start, then removes older
    /// per-user desktop and Start menu entries. Returns null, or the failures joined with " | ".
    /// </summary>
    private static string CreateShortcuts() {
      string exe=Path.Combine(Program.SiteDir,"NeoX Stream.exe");
      string icon=Path.Combine(Program.SiteDir,"public","img","NeoXAnime-shortcut-white.ico");
      string commonDesktop=Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
      List<string> failures=new List<string>();
      TryCreateShortcut(Path.Combine(commonDesktop,"NeoX Stream.lnk"),exe,"--start",Program.SiteDir,icon,"NeoX Stream",failures);
      RemoveLegacyShortcuts(commonDesktop);
      return failures.Count==0?null:String.Join(" | ",failures.ToArray());
    }

    private static void TryCreateShortcut(string shortcutPath,string target,string arguments,string workingDirectory,string icon,string description,List<string> failures){
      try{NeoXShortcutSupport.WindowsShortcut.Save(shortcutPath,target,arguments,workingDirectory,icon,description);}
      catch(Exception ex){failures.Add(Path.GetFileName(shortcutPath)+": "+ex.Message);}
    }

    /// <summary>
    /// The per-user shortcut is deleted only when its path differs from the common one. Every error
    /// here is ignored.
    /// </summary>
    private static void RemoveLegacyShortcuts(string commonDesktop) {
      try {
        string personalDesktop=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"NeoX Stream.lnk");
        if(!PathsEqual(personalDesktop,Path.Combine(commonDesktop,"NeoX Stream.lnk"))&&File.Exists(personalDesktop))File.Delete(personalDesktop);
      } catch {}
      string[] folders=new[]{
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"NeoX Stream"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),"NeoX Stream")
      };
      foreach(string folder in folders){try{if(Directory.Exists(folder))Directory.Delete(folder,true);}catch{}}
    }

    /// <summary>
    /// Writes the machine-wide uninstall entry; a null key throws. The HKCU copy is then deleted so
    /// the key exists under the current user no longer.
    /// </summary>
    private static void RegisterUninstall() {
      using(RegistryKey key=Microsoft.Win32.Registry.LocalMachine.CreateSubKey(UninstallKey)) {
        if(key==null)throw new InvalidOperationException("Could not register the uninstaller.");
        string uninstaller=Path.Combine(Program.InstallRoot,"Uninstall NeoX Stream.exe");
        string icon=Path.Combine(Program.SiteDir,"public","img","NeoXAnime-shortcut-white.ico");
        key.SetValue("DisplayName","NeoX Stream",RegistryValueKind.String);
        key.SetValue("DisplayVersion","4.1.65",RegistryValueKind.String);
        key.SetValue("Publisher","Syrinix",RegistryValueKind.String);
        key.SetValue("InstallLocation",Program.InstallRoot,RegistryValueKind.String);
        key.SetValue("DisplayIcon",icon,RegistryValueKind.String);
        key.SetValue("UninstallString","\""+uninstaller+"\"",RegistryValueKind.String);
        key.SetValue("QuietUninstallString","\""+uninstaller+"\" --quiet",RegistryValueKind.String);
        key.SetValue("EstimatedSize",314226,RegistryValueKind.DWord);
        key.SetValue("NoModify",1,RegistryValueKind.DWord);
        key.SetValue("NoRepair",1,RegistryValueKind.DWord);
        key.SetValue("SystemComponent",0,RegistryValueKind.DWord);
      }
      try{Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(UninstallKey,false);}catch{}
    }
    /// <summary>
    /// Requires the first constant plus the larger of 512 MiB and the second: 321768124 + 536870912
    /// = 858639036 bytes, reported as 818 MB.
    /// </summary>
    private static void EnsureDiskSpace(string installParent) {
      string root=Path.GetPathRoot(Path.GetFullPath(installParent));
      DriveInfo drive=new DriveInfo(root);
      long required=321768124L+Math.Max(512L*1024*1024,107256041L);
      if(drive.AvailableFreeSpace<required)throw new IOException("Not enough free disk space. At least "+(required/1024/1024)+" MB is required.");
    }
    /// <summary>
    /// Stops the server only when the site's pid file holds a positive pid equal to the one
    /// /api/instance reports on port, the reported site equals siteDir, and IsTrustedInstance
    /// passes. Otherwise it does nothing.
    /// </summary>
    private static void StopOwnedServer(string siteDir,int port) {
      if(!IsValidPort(port))return;
      string pidFile=Path.Combine(siteDir,"data","portable-server.pid");
      if(!File.Exists(pidFile))return;
      int pid;
      if(!Int32.TryParse(File.ReadAllText(pidFile).Trim(),out pid)||pid<=0)return;
      InstanceInfo info=ReadInstanceInfo(port);
      if(info==null||info.Pid!=pid||!PathsEqual(info.SiteDir,siteDir)||!IsTrustedInstance(info,port))return;
      if(!IsTrustedInstance(info,port))return;
      StopProcess(pid);
    }

    /// <summary>
    /// Case-insensitive after normalising and trimming a trailing separator. A null or invalid path
    /// makes GetFullPath throw, which yields false.
    /// </summary>
    private static bool PathsEqual(string left,string right){
      try{
        string a=Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar);
        string b=Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar);
        return String.Equals(a,b,StringComparison.OrdinalIgnoreCase);
      }catch{return false;}
    }
    /// <summary>
    /// Deletes only a folder inside installParent whose name has the setup prefix. Errors are
    /// ignored, so cleanup in Install's finally cannot replace the original exception.
    /// </summary>
    private static void DeleteOwnedWorkDirectory(string workRoot,string installParent) {
      try {
        string expected=Path.GetFullPath(workRoot);
        string parentPrefix=Path.GetFullPath(installParent).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        if(expected.StartsWith(parentPrefix,StringComparison.OrdinalIgnoreCase) &&
           Path.GetFileName(expected).StartsWith(".NeoX-Stream-Setup-",StringComparison.Ordinal))
          Directory.Delete(expected,true);
      } catch { }
    }

    /// <summary>
    /// Two lowercase hex digits per byte, matching the case-insensitive digest comparison.
    /// </summary>
    private static string ToHex(byte[] bytes){
      StringBuilder builder=new StringBuilder(bytes.Length*2);
      foreach(byte value in bytes)builder.Append(value.ToString("x2",CultureInfo.InvariantCulture));
      return builder.ToString();
    }
    /// <summary>
    /// Fields parsed from an /api/instance reply.
    /// </summary>
    private sealed class InstanceInfo { public string Product {get;set;} public string SiteDir {get;set;} public int Pid {get;set;} }
    /// <summary>
    /// Roots parsed from an older server's /api/status reply.
    /// </summary>
    private sealed class LegacyInstance { public string AnimeRoot {get;set;} public string MoviesRoot {get;set;} }
    /// <summary>
    /// When SiteDir is set, ApplyDataMigration copies that site's data folder; otherwise it uses
    /// AnimeRoot and MoviesRoot.
    /// </summary>
    private sealed class LibraryMigration { public string SiteDir {get;set;} public string AnimeRoot {get;set;} public string MoviesRoot {get;set;} }
  }
}
