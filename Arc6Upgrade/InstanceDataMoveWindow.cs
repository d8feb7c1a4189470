/*
 * Moves one registered instance's data into ProgramData, or finishes an interrupted move, by
 * running an external worker and watching its log. InstanceDataMovePlan.Read checks the
 * registration against the package, the program version, the stored node identity and any earlier
 * rollback, then derives the destination and whether to migrate or recover. The window rereads
 * that plan before starting and refuses while the instance process runs. It then launches a script
 * command that copies the data and reruns this program with --finish-data-move to refresh
 * registration. A 500 ms timer polls the log and the worker, and closing is blocked until the
 * worker's result is recorded.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ArcShared.ArcUtils;

namespace Arc6Upgrade {
sealed class InstanceDataMovePlan {
 internal InstanceRecord Record;
 internal ServerDataPaths Paths;
 internal ServerIdentity Identity;
 internal string Destination, Mode;
 internal bool AlreadyUsingProgramData;
 /// <summary>
 /// Each check throws InvalidDataException with a message for the user, so a caller gets either a
 /// complete plan or none.
 /// </summary>
 internal static InstanceDataMovePlan Read(string installation, string registrationId) {
  InstanceRecord record = InstanceCatalog.ReadDataMoveRegistration(installation, registrationId);
  // The parent of this program's folder holds the maintenance package; the window uses the same
  // folder as its support root and finds the migration script there.
  string outer = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
  string packageOrigin = Arc6Update.UpdateOrigin.Read(UpgradeKitPaths.OuterRoot(outer));
  // Without a recorded origin the package is accepted; with one, it must name this installation,
  // compared without case.
  if (packageOrigin != null && !string.Equals(packageOrigin, record.Installation, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("This maintenance package belongs to another installation.");
  string expected = typeof(ArcEngine.ArcServerConfig.ArcServerCfg).Assembly.GetName().Version.ToString();
  if (record.Version != expected) throw new InvalidDataException("Use the current Setup to update or repair this instance before moving its data.");
  ServerDataPaths paths = ServerDataBinding.ResolveInstallation(record.Installation,ServerDataPaths.DefaultProgramDataRoot());
  ServerIdentity identity = ServerIdentityStore.Read(Path.Combine(paths.ConfigRoot,"ArcServerCfg.xml"));
  // Registrations without a separate ServerIdentityId fall back to their Id; Guid.Parse throws on
  // text that is not a Guid, which also stops planning.
  if (identity == null || identity.Id != Guid.Parse(record.ServerIdentityId ?? record.Id)) throw new InvalidDataException("The selected node identity differs from its maintenance registration.");
  // Checked only for data still beside the program: any rollback file there ends planning instead
  // of copying over retained data.
  if (!paths.UsesProgramData && Directory.GetFiles(record.Installation,".Arc6DataBinding.rollback-*.xml").Length != 0) throw new InvalidDataException("A previous data move was rolled back. Review the retained copies with support before changing storage; data will not be merged.");
  // An instance already bound to ProgramData keeps its current root; otherwise the location is
  // derived from the installation and the node callsign.
  string destination = paths.UsesProgramData ? paths.InstanceRoot : ServerDataPaths.ProgramData(record.Installation, ServerDataPaths.DefaultProgramDataRoot(), identity.Call).InstanceRoot;
  bool already = paths.UsesProgramData && record.StorageId == paths.InstanceId && string.Equals(record.DataRoot, paths.InstanceRoot, StringComparison.OrdinalIgnoreCase);
  // An existing destination means an earlier move stopped partway, so the plan recovers rather
  // than migrating afresh.
  return new InstanceDataMovePlan { Record=record, Paths=paths, Identity=identity, Destination=destination, AlreadyUsingProgramData=already, Mode=(paths.UsesProgramData || Directory.Exists(destination)) ? "RecoverData" : "MigrateData" };
 }
}
sealed class InstanceDataMoveWindow : Form {
 readonly string installation, registrationId, support;
 /// <summary>
 /// worker is set while a move runs; it gates the Move button, window closing and Poll.
 /// </summary>
 Process worker; UpgradeProgress progress; string log; string operationMode; bool completed; DateTimeOffset operationStarted;
 internal bool Failed {get;private set;}
 readonly Label details=new Label{AutoSize=true,Dock=DockStyle.Top}, status=new Label{AutoSize=true,Dock=DockStyle.Top};
 readonly CheckBox confirm=new CheckBox{AutoSize=true,Text="This instance is stopped and its automatic restart/watchdog is paused."};
 readonly Button move=new Button{Text="Move data to ProgramData",AutoSize=true},openLog=new Button{Text="Open log",AutoSize=true,Enabled=false},close=new Button{Text="Close",AutoSize=true,DialogResult=DialogResult.Cancel};
 readonly Timer timer=new Timer{Interval=500}; readonly Stopwatch elapsed=new Stopwatch();
 internal InstanceDataMoveWindow(string installation,string registrationId){this.installation=InstanceCatalog.LocalPath(installation);this.registrationId=registrationId;support=Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,".."));
  Text="AR-Cluster - Move data to ProgramData";Font=new Font("Segoe UI",11F);AutoScaleMode=AutoScaleMode.Font;ClientSize=new Size(740,420);MinimumSize=new Size(620,380);StartPosition=FormStartPosition.CenterScreen;
  var layout=new TableLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,Padding=new Padding(16),ColumnCount=1,RowCount=5}; layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));
  layout.Controls.Add(details);layout.Controls.Add(new Label{AutoSize=true,Dock=DockStyle.Top,Text="The program stays in its current folder. Configuration, databases, lists, logs and saved security state are copied and verified. The original data is retained. ARC6 stays stopped when finished."});layout.Controls.Add(confirm);layout.Controls.Add(status);var actions=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true};actions.Controls.AddRange(new Control[]{move,openLog,close});layout.Controls.Add(actions);Controls.Add(layout);CancelButton=close;
  // Caps label width to the usable client area: with a 740-pixel client, 32 pixels of padding and
  // a 17-pixel scroll bar, labels wrap at 683 pixels, and never below 240. The button row is left
  // unconstrained.
  EventHandler fit=delegate{int width=Math.Max(240,layout.ClientSize.Width-layout.Padding.Horizontal-SystemInformation.VerticalScrollBarWidth-8);foreach(Control child in layout.Controls)if(!(child is FlowLayoutPanel))child.MaximumSize=new Size(width,0);};layout.SizeChanged+=fit;
  // Closing is cancelled while a worker runs so its final result is still recorded; the timer is
  // disposed once the form has closed.
  confirm.CheckedChanged+=delegate{move.Enabled=worker==null&&!completed&&confirm.Checked;};move.Click+=delegate{StartMove();};openLog.Click+=delegate{if(File.Exists(log))Process.Start(new ProcessStartInfo("notepad.exe","\""+log+"\""){UseShellExecute=true});};timer.Tick+=delegate{Poll();};FormClosing+=delegate(object sender,FormClosingEventArgs e){if(worker!=null){e.Cancel=true;status.Text="Data maintenance is running. Wait for its final result before closing.";}};FormClosed+=delegate{timer.Dispose();};RefreshPlan();fit(this,EventArgs.Empty);}
 /// <summary>
 /// Errors from Read are not caught here, so an invalid registration stops the constructor itself.
 /// An instance already using ProgramData leaves Move and the confirmation disabled.
 /// </summary>
 void RefreshPlan(){InstanceDataMovePlan plan=InstanceDataMovePlan.Read(installation,registrationId);details.Text="Selected node: "+plan.Identity.Call+"\r\nProgram: "+installation+"\r\nSource data: "+plan.Paths.InstanceRoot+"\r\nProgramData destination: "+plan.Destination;completed=plan.AlreadyUsingProgramData;move.Text=plan.Mode=="RecoverData"?"Complete interrupted data move":"Move data to ProgramData";move.Enabled=!completed&&confirm.Checked;confirm.Enabled=!completed;if(completed)status.Text="This instance already uses ProgramData. No data was changed.";}
 /// <summary>
 /// Builds a PowerShell single-quoted literal; PowerShell also treats the four typographic single
 /// quotes as quote marks, so each is doubled like the apostrophe.
 /// </summary>
 static string Quote(string value){return "'"+value.Replace("'","''").Replace("\u2018","\u2018\u2018").Replace("\u2019","\u2019\u2019").Replace("\u201A","\u201A\u201A").Replace("\u201B","\u201B\u201B")+"'";}
 /// <summary>
 /// The plan is read again instead of reused, so a later start sees current state. The script
 /// accepts Committed for a migration and Recovered or AlreadyCommitted for a recovery. It then
 /// requires the same installation and destination, compared without case, before a hidden run of
 /// this program refreshes registration, with its stderr quoted in any failure. Reading Handle,
 /// here and in the script, keeps the process handle so the exit code can still be read after the
 /// process ends.
 /// </summary>
 void StartMove(){try{if(!confirm.Checked||worker!=null||completed)return;InstanceDataMovePlan plan=InstanceDataMovePlan.Read(installation,registrationId);if(plan.AlreadyUsingProgramData){RefreshPlan();return;}using(Process running=InstanceProcessControl.Find(installation,null))if(running!=null)throw new InvalidOperationException("Stop this selected instance normally before moving its data. No instance was stopped automatically.");string logs=Path.Combine(InstanceCatalog.Control(installation),"SetupLogs");InstanceCatalog.RejectLinks(logs);Directory.CreateDirectory(logs);log=Path.Combine(logs,"data-move-"+InstallerText.UtcStamp(DateTime.UtcNow)+"-"+Guid.NewGuid().ToString("N").Substring(0,6)+".log");operationMode=plan.Mode;string requestedMode=operationMode=="MigrateData"?"Migrate":"Recover";string expectedResult=operationMode=="MigrateData"?"Committed":"Recovered";string exe=typeof(InstanceDataMoveWindow).Assembly.Location;string command="WriteInstallationStage 'Verifying and copying selected instance data';$record=& "+Quote(Path.Combine(support,"migrate-programdata.ps1"))+" -Mode "+requestedMode+" -InstallationDirectory "+Quote(installation)+" -ExpectedServerIdentityId "+Quote(plan.Identity.Id.ToString("D"))+" -ConfirmStopped;if($record.Result -ne '"+expectedResult+"'"+(requestedMode=="Recover"?" -and $record.Result -ne 'AlreadyCommitted'":"")+"){throw 'Data move did not report its expected final state.'};if($record.Installation -ine "+Quote(installation)+" -or $record.Instance -ine "+Quote(plan.Destination)+"){throw 'Data move returned another destination.'};WriteInstallationStage 'Refreshing Installed Apps registration';$registration=Start-Process -FilePath "+Quote(exe)+" -ArgumentList @('--finish-data-move',"+Quote("\""+installation+"\"")+","+Quote(registrationId)+") -WorkingDirectory "+Quote(Path.GetDirectoryName(exe))+" -WindowStyle Hidden -PassThru -RedirectStandardOutput "+Quote(log+".registration.txt")+" -RedirectStandardError "+Quote(log+".registration.err")+";try{$null=$registration.Handle;while(!$registration.WaitForExit(500)){};$registration.Refresh();if($registration.ExitCode -ne 0){throw ('Data was moved but maintenance registration did not finish. '+[IO.File]::ReadAllText("+Quote(log+".registration.err")+"))}}finally{$registration.Dispose()};('PROGRAMDATA|'+$record.Result+'|'+$record.Instance)";command=UpgradeWorker.TimedCommand(support,command,log);progress=new UpgradeProgress();operationStarted=DateTimeOffset.Now;elapsed.Restart();worker=Process.Start(UpgradeWorker.Create(support,command));IntPtr workerHandle=worker.Handle;Failed=false;confirm.Enabled=move.Enabled=close.Enabled=false;timer.Start();status.Text=progress.Running(elapsed.Elapsed);}catch(Exception ex){Failed=true;status.Text="Could not start: "+ex.Message;}}
 /// <summary>
 /// Log reads that hit a locked or denied file are skipped and retried on the next tick. After
 /// exit, one last read captures the final lines. Success needs exit code 0, Completed set and no
 /// Failed flag, so exit 0 without Completed still counts as Failed.
 /// </summary>
 void Poll(){try{if(File.Exists(log)){openLog.Enabled=true;progress.Read(UpgradeProgress.ReadTail(log),operationMode);}}catch(IOException){}catch(UnauthorizedAccessException){}if(!worker.HasExited){status.Text=progress.Running(elapsed.Elapsed);return;}try{if(File.Exists(log))progress.Read(UpgradeProgress.ReadTail(log),operationMode);}catch(IOException){}catch(UnauthorizedAccessException){}int exit=worker.ExitCode;worker.Dispose();worker=null;timer.Stop();elapsed.Stop();Failed=!(exit==0&&progress.Completed)||progress.Failed;completed=!Failed;close.Enabled=true;string logWriteError;bool logUpdated=UpgradeLogOutcome.TryAppend(log,operationMode,completed,false,out logWriteError,false,elapsed.Elapsed,operationStarted);status.Text=completed?"Completed. Data and maintenance registration now use ProgramData. ARC6 remains stopped; start it normally after reviewing the log.\r\n"+progress.Destination:"Data maintenance did not finish. Keep this instance stopped and review the log. Reopen Move data to ProgramData to complete an interrupted copy. If registration is pending, use Update / Repair with the current Setup for this same instance.\r\n"+log;if(!logUpdated)status.Text+="\r\nCould not write the log summary: "+logWriteError;}
}}
