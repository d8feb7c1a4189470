/*
 * Acts as a launcher: it searches upward from its own folder for ARC6-Setup.exe, starts it through
 * the shell, and exits with 0, or with 3 after an information message if the search or start
 * fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
namespace Arc6Upgrade {
 internal static class SetupCompatibilityEntry {
  internal static string FindSetup(string directory) {
   var d=new DirectoryInfo(Path.GetFullPath(directory));
   // Checks the start folder and up to nine parents, stopping early at the root, where Parent is
   // null.
   for(int i=0;d!=null && i<10;d=d.Parent,i++){var path=Path.Combine(d.FullName,"ARC6-Setup.exe"); if(File.Exists(path)) return path;}
   throw new FileNotFoundException("Keep the complete extracted kit together and run ARC6-Setup.exe.");
  }
  [STAThread]
  private static int Main(string[] args) {
   try {
    var setup=FindSetup(AppDomain.CurrentDomain.BaseDirectory);
    // Setup runs with its own folder as the current directory.
    var psi=new ProcessStartInfo(setup); psi.UseShellExecute=true; psi.WorkingDirectory=Path.GetDirectoryName(setup);
    // The handle is disposed at once, so the launcher never waits for setup to finish.
    using(var process=Process.Start(psi)) { if(process==null) throw new InvalidOperationException("Setup could not start."); }
    return 0;
   } catch(Exception ex) { MessageBox.Show("To install or upgrade AR-Cluster, run ARC6-Setup.exe.\r\n\r\n"+ex.Message,"AR-Cluster Setup",MessageBoxButtons.OK,MessageBoxIcon.Information); return 3; }
  }
 }
}
