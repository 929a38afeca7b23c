using System;
using System.IO;
using System.Windows.Forms;

namespace NeoXAnimeStandaloneSetup {
  internal static class Program {
    internal static readonly string DefaultInstallRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"NeoX Stream");
    // The old per-user install lived in LocalAppData\NeoX Stream, and its backup in UserData there.
    internal static readonly string LegacyInstallRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"NeoX Stream");
    internal static readonly string LegacyBackupDataDir=Path.Combine(LegacyInstallRoot,"UserData");
    internal static string InstallRoot=DefaultInstallRoot;
    internal static string SiteDir{get{return Path.Combine(InstallRoot,"Site");}}

    [STAThread]
    static void Main(string[] args){
      // --update, passed by the launcher to a downloaded setup, opens the same window.
      Application.EnableVisualStyles();
      Application.Run(new SetupForm());
    }
  }

  internal sealed class LibrarySelection{
    public string AnimeSeries{get;set;}
    public string AnimeMovies{get;set;}
    public string CinemaMovies{get;set;}
    public string CinemaSeries{get;set;}
  }
}
