using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NeoXAnimeStandaloneSetup {
  internal sealed class SetupForm : Form {
    private readonly TableLayoutPanel layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,Padding=new Padding(10)};
    private readonly TextBox installFolder,animeSeries,animeMovies,cinemaMovies,cinemaSeries,port;
    private readonly Label status=new Label{Dock=DockStyle.Fill};
    private readonly Button install=new Button{Text="تثبيت • Install",AutoSize=true};
    private readonly int previousPort;

    public SetupForm(){
      Text="NeoX Stream Setup";
      RightToLeft=RightToLeft.Yes;RightToLeftLayout=true;
      FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;
      ClientSize=new Size(680,250);
      layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
      layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      Program.InstallRoot=Installer.GetSuggestedInstallRoot();
      installFolder=AddRow("مجلد التثبيت • Install folder",Program.InstallRoot,true);
      // The library folders of the suggested install are shown again, so an update keeps them.
      string libraryFile=Path.Combine(Program.SiteDir,"data","library-config.json");
      string libraryConfig=File.Exists(libraryFile)?File.ReadAllText(libraryFile,Encoding.UTF8):"";
      animeSeries=AddRow("مسلسلات الأنمي • Anime series",Installer.JsonString(libraryConfig,"animeRoot"),true);
      animeMovies=AddRow("أفلام الأنمي • Anime movies",Installer.JsonString(libraryConfig,"moviesRoot"),true);
      cinemaMovies=AddRow("أفلام السينما • Cinema movies",Installer.JsonString(libraryConfig,"cinemaMoviesRoot"),true);
      cinemaSeries=AddRow("مسلسلات السينما • Cinema series",Installer.JsonString(libraryConfig,"cinemaSeriesRoot"),true);
      // The port shown at start is also the previous port that Install and Launch hand over from.
      previousPort=Installer.ReadConfiguredPort();
      port=AddRow("المنفذ • Port",previousPort.ToString(),false);
      layout.Controls.Add(status,0,layout.RowCount);
      layout.SetColumnSpan(status,2);
      layout.Controls.Add(install,2,layout.RowCount);
      install.Click+=OnInstall;
      Controls.Add(layout);
    }

    private TextBox AddRow(string caption,string value,bool browse){
      int row=layout.RowCount++;
      TextBox box=new TextBox{Text=value,Dock=DockStyle.Fill};
      layout.Controls.Add(new Label{Text=caption,AutoSize=true,Anchor=AnchorStyles.Left|AnchorStyles.Right},0,row);
      layout.Controls.Add(box,1,row);
      if(browse){
        Button button=new Button{Text="استعراض • Browse",AutoSize=true};
        button.Click+=delegate{using(FolderBrowserDialog dialog=new FolderBrowserDialog{SelectedPath=box.Text})if(dialog.ShowDialog(this)==DialogResult.OK)box.Text=dialog.SelectedPath;};
        layout.Controls.Add(button,2,row);
      }
      return box;
    }

    private void OnInstall(object sender,EventArgs e){
      LibrarySelection libraries=new LibrarySelection{AnimeSeries=animeSeries.Text,AnimeMovies=animeMovies.Text,CinemaMovies=cinemaMovies.Text,CinemaSeries=cinemaSeries.Text};
      int selectedPort;int.TryParse(port.Text,out selectedPort);
      string portError;
      try{Program.InstallRoot=Installer.ValidateInstallLocation(installFolder.Text,libraries);}
      catch(InvalidOperationException ex){status.Text=ex.Message;return;}
      if(!Installer.TryValidatePortChoice(selectedPort,out portError)){status.Text=portError;return;}
      install.Enabled=false;
      Task.Run(()=>Installer.Install(text=>BeginInvoke((Action)(()=>status.Text=text)),selectedPort,previousPort,libraries)).ContinueWith(task=>{
        if(task.Exception!=null){status.Text=task.Exception.GetBaseException().Message;install.Enabled=true;return;}
        try{Installer.Launch(previousPort);Close();}
        catch(Exception ex){status.Text=ex.Message;}
      },TaskScheduler.FromCurrentSynchronizationContext());
    }
  }
}
