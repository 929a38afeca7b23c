using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace NeoXShortcutSupport {
  // Shared by the setup and the launcher: saves a .lnk through the Windows shell (WScript.Shell).
  internal static class WindowsShortcut {
    public static void Save(string shortcutPath,string target,string arguments,string workingDirectory,string icon,string description){
      Type shellType=Type.GetTypeFromProgID("WScript.Shell");
      if(shellType==null)throw new InvalidOperationException("The Windows shell could not create the shortcut.");
      object shell=Activator.CreateInstance(shellType);
      object shortcut=null;
      try{
        shortcut=shellType.InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{shortcutPath});
        Type type=shortcut.GetType();
        string[,] properties={{"TargetPath",target},{"Arguments",arguments},{"WorkingDirectory",workingDirectory},{"IconLocation",icon},{"Description",description}};
        for(int i=0;i<properties.GetLength(0);i++)type.InvokeMember(properties[i,0],BindingFlags.SetProperty,null,shortcut,new object[]{properties[i,1]});
        type.InvokeMember("Save",BindingFlags.InvokeMethod,null,shortcut,null);
      }finally{
        if(shortcut!=null&&Marshal.IsComObject(shortcut))Marshal.FinalReleaseComObject(shortcut);
        if(Marshal.IsComObject(shell))Marshal.FinalReleaseComObject(shell);
      }
    }
  }
}
