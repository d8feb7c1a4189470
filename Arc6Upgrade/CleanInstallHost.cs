/*
 * Drives AR-Cluster setup from the command line, where the first argument selects one operation:
 * shortcut context, reference-data refresh, updater registration, data move, registration,
 * restore, interactive configuration or clean install. The configure step writes a plan file and
 * its summary, and the install step reads that plan back and checks it against the target
 * directory. Install and Restore hash-check payload files from the CleanDefaults folder, copy them
 * into sibling staging directories named with a fresh Guid, and publish or move those directories
 * only after rechecking the targets. Registration runs under a maintenance lease and builds an
 * InstanceRecord from the server identity, the data binding and any earlier or pending record.
 * Results reach the calling process as pipe-separated STAGE, RESULT and INSTALLED lines and as
 * exit codes 0, 1 or 2.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Drawing;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;
using ArcEngine.ArcServerConfig;
using ArcEngine.ArcServerConfig.Caches;
using ArcShared.ArcUtils;
using ArcShared.MaintenanceUpdates;

namespace Arc6Upgrade {
    /// <summary>
    /// Holds no instance state apart from the shared serializer, so every call depends only on its
    /// arguments, the executable's location and the file system.
    /// </summary>
    internal static class CleanInstallHost {
        /// <summary>
        /// Built from the ArcServerCfg assembly version: version 6.2 yields "ARC6.2".
        /// </summary>
        internal static string Series { get { Version v=typeof(ArcServerCfg).Assembly.GetName().Version; return "ARC"+v.Major+"."+v.Minor; } }
        /// <summary>
        /// Resolves to a CleanDefaults folder beside the executable's directory. It holds
        /// payload.json, the payload files and the reference data.
        /// </summary>
        static string Defaults { get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"../CleanDefaults")); } }
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        [STAThread]
        static int Main(string[] args) {
            InstallerText.InitializeOutput();
            try {
                // Here args[1] is the installation and args[2] is a plan file. If that file
                // exists, it supplies the operator account instead of any stored record.
                if (args.Length==3 && args[0]=="--shortcut-context") {
                    // Resolve the exact identity dialogs will preserve. A pending recovery
                    // record wins over an older accepted registration, and absence means the
                    // first attempt so a new identity is not copied from an unrelated directory.
                    InstanceRecord record;
                    if (File.Exists(args[2])) {
                        CleanInstallPlan contextPlan=Json.Deserialize<CleanInstallPlan>(File.ReadAllText(args[2]));
                        // Outside Windows the account is never translated and the SID stays null.
                        SecurityIdentifier inheritedSid=Environment.OSVersion.Platform!=PlatformID.Win32NT ? null : (SecurityIdentifier)new NTAccount(contextPlan.OperatorAccount).Translate(typeof(SecurityIdentifier));
                        record=new InstanceRecord{OperatorSid=inheritedSid==null ? null : inheritedSid.Value};
                    } else if (InstanceCatalog.PendingRegistration(args[1])!=null) record=InstanceCatalog.PendingRegistration(args[1]);
                    else if (File.Exists(Path.Combine(InstanceCatalog.Control(args[1]),"instance.json"))) record=InstanceCatalog.Read(args[1]);
                    else record=new InstanceRecord();
                    // Forces an operator-scoped Start menu entry whatever the source record held.
                    // foldersCaptured reports to the caller whether the operator folders could be
                    // read.
                    record.StartMenuScope="Operator"; record.CreateStartMenu=true; String foldersCaptured="1";
                    try { InstanceCatalog.CaptureOperatorFolders(record); }
                    catch(Exception e) when(e is IOException || e is System.Security.SecurityException || e is UnauthorizedAccessException || e is ArgumentException) { foldersCaptured="0"; }
                    // Pipes in the operator name become spaces so the caller can split on the
                    // single separator, for example "name|1".
                    Console.WriteLine(InstanceCatalog.OperatorName(record.OperatorSid).Replace('|',' ')+"|"+foldersCaptured);
                    return 0;
                }
                // Downloads fresh reference datasets into the CleanDefaults kit and returns
                // without touching any installation.
                if (args.Length==1 && args[0]=="--refresh-defaults") { RefreshReferenceDefaults(); return 0; }
                if (args.Length==2 && args[0]=="--register-updater") {
                    RegisterUpdaterInstance(args[1]);
                    Console.WriteLine("STAGE|Updated existing Installed Apps registration and preserved standalone Setup.");
                    return 0;
                }
                if (args.Length==3 && args[0]=="--move-data") {
                    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
                    // The dialog runs the move. Exit code 2 signals failure to the caller, and 0
                    // covers both completion and a closed dialog without failure.
                    using(InstanceDataMoveWindow mover=new InstanceDataMoveWindow(args[1],args[2])) { mover.ShowDialog(); return mover.Failed ? 2 : 0; }
                }
                if(args.Length==3 && args[0]=="--finish-data-move") {
                    // The maintenance executable has already committed the binding. Register only
                    // after that switch and verify the binding afterwards.
                    InstanceDataMovePlan move=InstanceDataMovePlan.Read(args[1],args[2]);
                    if(!move.Paths.UsesProgramData) throw new InvalidDataException("Data binding is not committed; registration was not changed.");
                    RegisterUpdaterInstance(move.Record.Installation);
                    InstanceDataMovePlan verified=InstanceDataMovePlan.Read(args[1],args[2]);
                    if(!verified.AlreadyUsingProgramData) throw new InvalidDataException("The moved data and maintenance registration differ.");
                    Console.WriteLine("STAGE|ProgramData binding and maintenance registration verified.");
                    return 0;
                }
                // The optional fourth argument holds shortcut choices such as "1,0,O,A". Its
                // format is checked in RegisterInstanceLocked.
                if ((args.Length==3 || args.Length==4) && args[0]=="--register") { RegisterInstance(args[1],args[2],args.Length==4?args[3]:null); return 0; }
                // Only program files are replaced. The INSTALLED line is printed only after
                // Restore returns without throwing.
                if (args.Length==2 && args[0]=="--restore") { Restore(args[1]); Console.WriteLine("INSTALLED|"+args[1]); Console.WriteLine("RESULT|PASS|Program files restored; retained configuration and databases were not changed."); return 0; }
                if (args.Length==4 && args[0]=="--configure") {
                    string target=ValidateTarget(args[1]);
                    Application.EnableVisualStyles();
                    // Callbook caches may legitimately take a long time to check or
                    // download. Parent the picker to the same Setup window that will own
                    // the configure wizard.
                    SetupOwnerWindow ownerWindow=new SetupOwnerWindow(args[3]);
                    // Only Windows lets a window of another process (Setup) own these dialogs.
                    if(Environment.OSVersion.Platform!=PlatformID.Win32NT) ownerWindow=null;
                    // The callbook picker runs before the wizard, and its chosen directory is
                    // passed in so the plan can record it.
                    string callbookDirectory=InstallerCallbookCache.Choose(ownerWindow);
                    using(CleanInstallWizard wizard=new CleanInstallWizard(target,Defaults,callbookDirectory)) {
                        // Cancelling the wizard returns 1 and writes neither the plan nor the
                        // summary.
                        if(wizard.ShowDialog(ownerWindow)!=DialogResult.OK) return 1;
                        // Writes UTF-8 without a byte-order mark. The plan is the same JSON that
                        // the install branch later deserializes.
                        File.WriteAllText(args[2],Json.Serialize(wizard.Plan),new UTF8Encoding(false));
                        File.WriteAllText(args[2]+".summary",wizard.Summary,new UTF8Encoding(false));
                    }
                    return 0;
                }
                // Every argument shape not matched above ends here, so only "--install target
                // plan" reaches installation.
                if (args.Length!=3 || args[0]!="--install") throw new ArgumentException("Run ARC6-Setup.exe from the complete kit.");
                // The 16384-byte cap is checked before the plan file is read or deserialized.
                Console.WriteLine("HOST|"+InstallerText.Diagnostic()); FileInfo argumentsFile=new FileInfo(args[2]); if(argumentsFile.Length>16384) throw new InvalidDataException("Setup choices are too large."); CleanInstallPlan plan=Json.Deserialize<CleanInstallPlan>(File.ReadAllText(args[2]));
                string value=ValidateTarget(args[1]);
                // The plan must name the same normalized directory, compared case-insensitively,
                // so a plan prepared for one folder cannot install into another.
                if(plan==null || !string.Equals(value,plan.Installation,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Setup choices belong to a different directory.");
                Install(value,plan);
                Console.WriteLine("INSTALLED|"+value);
                Console.WriteLine("RESULT|PASS|Clean installation created; no server was started.");
                return 0;
            } catch(OperationCanceledException) { return 1; }
            catch(Exception error) { Console.Error.WriteLine("RESULT|FAIL|"+error.Message.Replace("\r"," ").Replace("\n"," ")); if(args.Length!=0 && (args[0]=="--configure" || args[0]=="--move-data")) MessageBox.Show(error.Message,"AR-Cluster Setup",MessageBoxButtons.OK,MessageBoxIcon.Error); return 2; }
        }
        /// <summary>
        /// Deletes, downloads, validates and hashes each dataset in turn, then writes a receipt.
        /// Any failure throws before the receipt is written.
        /// </summary>
        static void RefreshReferenceDefaults() {
            // Forces TLS 1.2 for the downloads made through the .NET networking stack.
            System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12;
            // Points server data at the CleanDefaults folder in the legacy layout, so the cache
            // manager's URLs come from the kit's own configuration.
            ServerDataRuntime.Configure(ServerDataPaths.Legacy(Defaults,"ARC6"));
            CacheCfgManager manager=new CacheCfgManager();
            string[][] downloads={
                new[] { "BadWord.dat", manager.BadWord.Url },
                new[] { "BandMode.dat", manager.BandMode.Url },
                new[] { "CallBlock.dat", manager.CallBlock.Url },
                new[] { "ConnectBlock.dat", manager.ConnectBlock.Url },
                new[] { "DxSpotBlock.dat", manager.DxSpotBlock.Url },
                new[] { "DxCluster.dat", manager.DxCluster.Url },
                new[] { "LotwUsers.dat", manager.Lotw.Url },
                new[] { "Master.scp.dat", manager.MasterCall.Url },
                new[] { "FocMembers.dat", manager.Foc.Url },
                new[] { "DxPubTop100.dat", manager.Top100.Url }
            };
            var receipts=new System.Collections.Generic.List<object>();
            foreach(string[] item in downloads) {
                string path=Path.Combine(Defaults,"Cfg/Setup",item[0]);
                // Deleting first keeps a stale copy from passing the File.Exists check if the
                // download leaves no file behind.
                File.Delete(path);
                if(!HostedDatasets.Download(item[1],path) || !File.Exists(path)) throw new InvalidDataException("Fresh installer reference download failed: "+item[0]);
                HostedDatasets.Validate(item[0],path);
                // Each receipt entry records the file name, its source URL, a UTC timestamp in
                // round-trip "o" format and the hash of the downloaded bytes.
                receipts.Add(new { name=item[0], url=item[1], created=DateTime.UtcNow.ToString("o"), hash=HostedDatasets.Hash(File.ReadAllBytes(path)) });
                Console.WriteLine("REFERENCE_PREPARED|"+item[0]);
            }
            File.WriteAllText(Path.Combine(Defaults,"reference-data-receipt.json"),Json.Serialize(receipts));
        }
        /// <summary>
        /// Returns the absolute path with any trailing backslash removed. Install and the install
        /// branch of Main compare this normalized form.
        /// </summary>
        internal static string ValidateTarget(string value) {
            if(!Path.IsPathRooted(value)) throw new InvalidDataException("Select an absolute local installation directory.");
            string full=Path.GetFullPath(value).TrimEnd('\\');
            // On Windows the path must look like "D:\name". "D:\" trims to "D:", which is only 2
            // characters and is rejected. Other platforms only need at least 2 characters.
            if(Environment.OSVersion.Platform==PlatformID.Win32NT ? (full.Length<4 || full[1]!=':' || full[2]!='\\') : full.Length<2) throw new InvalidDataException("Select a local directory below a drive root.");
            RejectLinks(full);
            // Refuses an existing file, a non-empty directory, or a leftover ".ARC6-maintenance"
            // directory unless RetainedInstance allows a fresh start. An existing empty directory
            // is accepted.
            if(File.Exists(full) || Directory.Exists(full+".ARC6-maintenance") && !RetainedInstance.CanStartFresh(full,ServerDataPaths.DefaultProgramDataRoot()) || Directory.Exists(full) && Directory.GetFileSystemEntries(full).Length!=0) throw new InvalidDataException("Clean installation requires a new or empty directory. Existing files are preserved.");
            if(!Directory.Exists(Path.GetDirectoryName(full))) throw new InvalidDataException("Create or select an existing parent directory first.");
            return full;
        }
        /// <summary>
        /// Walks from the path up through every parent to the root. It rejects the first existing
        /// component that is a reparse point and skips components that do not exist yet.
        /// </summary>
        static void RejectLinks(string value) { for(DirectoryInfo item=new DirectoryInfo(value); item!=null; item=item.Parent) if(item.Exists && (item.Attributes & FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("Setup cannot use a redirected directory."); }
        /// <summary>
        /// Checks each '/'- or '\'-separated segment. "Cfg//x", "..", "a." or "b " all fail. Only
        /// then does it pass the relative path to InstanceCatalog.OwnedPath under the root.
        /// </summary>
        static string PayloadPath(string root,string relative) { if(String.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative)) throw new InvalidDataException("Invalid clean payload path."); foreach(string part in relative.Replace('\\','/').Split('/')) { if(String.IsNullOrEmpty(part) || part=="." || part==".." || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars())>=0) throw new InvalidDataException("Ambiguous clean payload path."); } return InstanceCatalog.OwnedPath(root,relative); }
        /// <summary>
        /// Runs in a fixed order: validate the payload and identity, stage program files and data
        /// separately, create the configuration and databases, write the bindings, recheck, then
        /// publish.
        /// </summary>
        static void Install(string target,CleanInstallPlan plan) {
            // Validate every trusted input before creating directories or writing identity.
            // Server data is never moved here; the staging copy receives a new Guid and the
            // payload is verified hash by hash before anything becomes visible under Program Files.
            ArcServerCfg cfg=plan.Draft(); string callbook=InstallerCallbookCache.ValidateSelection(plan.CallbookCacheDirectory); cfg.Configuration.AutoFccVeCallsignDB=callbook!=null;
            string defaults=Defaults;
            CleanPayloadFile[] payload=Json.Deserialize<CleanPayloadFile[]>(File.ReadAllText(Path.Combine(defaults,"payload.json")));
            if(payload==null || payload.Length==0) throw new InvalidDataException("Clean payload is missing.");
            // The case-insensitive name set serves as both the duplicate check and the lookup for
            // the required-file list.
            HashSet<string> names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(CleanPayloadFile file in payload) {
                string source=PayloadPath(defaults,file.Path);
                // A path listed twice, or a source file that is itself a reparse point, stops the
                // install before anything is created.
                if(!names.Add(file.Path) || (File.GetAttributes(source) & FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("Duplicate or linked clean payload file.");
                RejectLinks(Path.GetDirectoryName(source));
                // BitConverter produces dash-separated upper-case hex. After the dashes are
                // removed, it is compared case-insensitively with the manifest's SHA256.
                using(FileStream stream=File.OpenRead(source)) using(SHA256 digest=SHA256.Create()) if(!String.Equals(BitConverter.ToString(digest.ComputeHash(stream)).Replace("-",""),file.SHA256,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Clean payload verification failed: "+file.Path);
            }
            // The server executable, its config, the logging and DI files, the login texts and the
            // country file must all be present.
            foreach(string required in new[] {"ArcServer.exe","ArcServer.exe.config","Cfg/Libs/ArcServerDi.xml","Cfg/Libs/ArcServerLog4net.xml","Cfg/Login/PreLoginWelcome.txt","Cfg/Login/PostLoginWelcome.txt","Cfg/Setup/cty_wt_mod.dat"}) if(!names.Contains(required)) throw new InvalidDataException("Clean payload lacks "+required);
            // Rejects any payload name ending in .sdf, .sqlite, .sqlite-wal, .sqlite-shm or
            // ArcServerCfg.xml, and anything ending in License.art. Databases and configuration
            // are always created fresh.
            if(names.Any(n=>!(!n.EndsWith(".sdf",StringComparison.OrdinalIgnoreCase) && !n.EndsWith(".sqlite",StringComparison.OrdinalIgnoreCase) && !n.EndsWith(".sqlite-wal",StringComparison.OrdinalIgnoreCase) && !n.EndsWith(".sqlite-shm",StringComparison.OrdinalIgnoreCase) && !n.EndsWith("ArcServerCfg.xml",StringComparison.OrdinalIgnoreCase)) || n.EndsWith("License.art",StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Clean payload contains installation-specific data.");
            string call=ServerIdentity.ValidateCall(plan.Call);
            ServerDataPaths final=ServerDataPaths.ProgramData(target,ServerDataPaths.DefaultProgramDataRoot(),call);
            InstanceCatalog.RejectLinks(final.InstanceRoot); RequireAvailableData(final);
            SecurityIdentifier sid=Environment.OSVersion.Platform!=PlatformID.Win32NT ? null : (SecurityIdentifier)new NTAccount(plan.OperatorAccount).Translate(typeof(SecurityIdentifier));
            // Refuses the well-known Everyone, Authenticated Users, Users, Administrators and
            // LocalSystem SIDs as the operator.
            if(sid!=null && new[]{"S-1-1-0","S-1-5-11","S-1-5-32-545","S-1-5-32-544","S-1-5-18"}.Contains(sid.Value)) throw new ArgumentException("Choose the individual Windows account that will run this node.");
            // Staging directories sit beside their final targets, each with its own random Guid
            // suffix, so concurrent attempts do not share a staging folder.
            string staging=target+".clean-"+Guid.NewGuid().ToString("N"), dataStaging=final.InstanceRoot+".clean-"+Guid.NewGuid().ToString("N");
            // Program staging is given no operator SID. Data staging is given the operator SID, or
            // null outside Windows.
            Directory.CreateDirectory(staging); Directory.CreateDirectory(dataStaging); InstanceCatalog.Permissions(staging,null,false); InstanceCatalog.Permissions(dataStaging,sid==null ? null : sid.Value,true);
            Console.WriteLine("STAGE|Preparing program files and isolated instance data");
            try {
                // DataRelative decides where each file goes. A null result keeps the file under
                // program staging, and any other result moves it to its mapped place under data
                // staging. Each copy is checked against the same SHA256.
                foreach(CleanPayloadFile file in payload) { string dataRelative=DataRelative(file.Path), destination=dataRelative==null ? PayloadPath(staging,file.Path) : PayloadPath(dataStaging,dataRelative); Directory.CreateDirectory(Path.GetDirectoryName(destination)); InstanceCatalog.CopyVerifiedPayload(PayloadPath(defaults,file.Path),destination,file.SHA256); }
                // Populate only the declared bound state folders.
                foreach(string relative in new[]{"Config","Database","Logs","Data/Setup","Data/Login","Data/Downloads","Callbook","UpgradeHistory","Cfg/Libs"}) Directory.CreateDirectory(Path.Combine(dataStaging,relative));
                // Copy only the exact recognized callbook files. Selecting an
                // unrelated directory cannot populate or overwrite instance data.
                if(callbook!=null) { foreach(string file in InstallerCallbookCache.Names) File.Copy(Path.Combine(callbook,file),Path.Combine(dataStaging,"Callbook",file),false); Directory.CreateDirectory(Path.Combine(dataStaging,"Inputs")); File.Copy(Path.Combine(plan.CallbookCacheDirectory,"receipt.json"),Path.Combine(dataStaging,"Inputs","callbook-data-receipt.json"),false); }
                // The lookup reads the reference and callbook data just staged, not the kit
                // copies. When no country is found, the drafted Cty and Cont stay unchanged.
                NodeIdentityLookup lookup=new NodeIdentityLookup(Path.Combine(dataStaging,"Data/Setup"),Path.Combine(dataStaging,"Callbook"));
                NodeIdentityPreview identity=lookup.Preview(plan.Call);
                if(identity.Country!=null) { cfg.Configuration.Cty=identity.Country.Cty; cfg.Configuration.Cont=identity.Country.Continent; }
                cfg.Configuration.State=identity.Region;
                cfg.Configuration.DbConnect=ServerDataConnectionStrings.BindSqlite(cfg.Configuration.DbConnect,final,"ArClusterDb.sqlite");
                cfg.Configuration.LocalDbConnect=ServerDataConnectionStrings.BindSqlite(cfg.Configuration.LocalDbConnect,final,"ArClusterLocalDb.sqlite");
                cfg.SaveToFileOrThrow(Path.Combine(dataStaging,"Config/ArcServerCfg.xml"));
                string logFile=Path.Combine(staging,"Cfg/Libs/ArcServerLog4net.xml");
                // Setting XmlResolver to null stops external entities from being resolved while
                // loading the log policy.
                XmlDocument logDocument=new XmlDocument{XmlResolver=null}; logDocument.Load(logFile);
                XmlElement logElement=logDocument.SelectSingleNode("/log4net/appender[@name='RollingLogFileAppender']/file") as XmlElement; if(logElement==null) throw new InvalidDataException("Missing log policy.");
                // The rolling log file is pointed at the final log root. The edited policy is
                // saved in both the program staging and the data staging copies.
                logElement.SetAttribute("value",Path.Combine(final.LogRoot,"ArcServer.log")); logDocument.Save(logFile); logDocument.Save(Path.Combine(dataStaging,"Cfg/Libs/ArcServerLog4net.xml"));
                Console.WriteLine("STAGE|Creating both empty operational databases");
                // CreationConnection keeps every connection setting except Data Source, which is
                // redirected into data staging, so the databases are created before publication.
                ArcEngine.ArcDatabase.FreshDatabaseCreation.EnsureMissing(CreationConnection(cfg.Configuration.DbConnect,Path.Combine(dataStaging,"Database/ArClusterDb.sqlite")),CreationConnection(cfg.Configuration.LocalDbConnect,Path.Combine(dataStaging,"Database/ArClusterLocalDb.sqlite")),dataStaging);
                // All three binding files carry the same plan Id as migrationId, which ties the
                // program directory to its data owner and migration destination.
                WriteBinding(Path.Combine(staging,"Arc6DataBinding.xml"),"Arc6DataBinding",final,plan.Id); WriteBinding(Path.Combine(dataStaging,"Arc6DataOwner.xml"),"Arc6DataOwner",final,plan.Id); WriteBinding(Path.Combine(dataStaging,"Arc6MigrationDestination.xml"),"Arc6MigrationDestination",final,plan.Id);
                // Rechecks the target and data location right before publishing, because another
                // process may have claimed either while staging ran.
                ValidateTarget(target); InstanceCatalog.RejectLinks(final.InstanceRoot); if(Directory.Exists(final.InstanceRoot)) throw new IOException("Another instance published its data; clean installation refused.");
                InstanceCatalog.PublishCleanDirectories(staging,target,dataStaging,final.InstanceRoot,plan.Id.ToString("D"));
            } catch {
                // On any failure both staging directories are kept and their paths are reported on
                // stderr. The rethrow lets Main print RESULT|FAIL and return 2.
                Console.Error.WriteLine("STAGE_RETAINED|"+staging+"|"+dataStaging+"|"+final.InstanceRoot); throw;
            }
        }
        /// <summary>
        /// Maps kit-relative paths to data-relative ones. "Cfg\Setup\cty_wt_mod.dat" becomes
        /// "Data/Setup/cty_wt_mod.dat", and "reference-data-receipt.json" becomes
        /// "Inputs/reference-data-receipt.json". Program files such as "ArcServer.exe" return null.
        /// </summary>
        internal static string DataRelative(string relative) { relative=relative.Replace('\\','/'); foreach(string[] pair in new[]{new[]{"Cfg/Setup/","Data/Setup/"},new[]{"Cfg/Login/","Data/Login/"},new[]{"Cfg/UsVeCallbook/","Callbook/"},new[]{"Cfg/Downloads/","Data/Downloads/"}}) if(relative.StartsWith(pair[0],StringComparison.OrdinalIgnoreCase)) return pair[1]+relative.Substring(pair[0].Length); return relative=="callbook-data-receipt.json" || relative=="reference-data-receipt.json" ? "Inputs/"+relative : null; }
        static void Restore(string installation) {
            // Reinstall changes only program files. The selected instance lease,
            // registration proof, identity binding and retained data are verified
            // first. No configuration or database path is imported from this kit.
            installation=InstanceCatalog.LocalPath(installation);
            // The maintenance lease is held for the whole restore, including the final move.
            using(InstallationLease.AcquireForMaintenance(installation)) {
                InstanceRecord record=RetainedInstance.Verify(installation,ServerDataPaths.DefaultProgramDataRoot());
                // A retained record from a newer build than this kit stops the restore, so older
                // binaries never run against newer data.
                if(Version.Parse(record.Version)>typeof(ArcServerCfg).Assembly.GetName().Version) throw new InvalidDataException("Reinstall will not downgrade retained data.");
                CleanPayloadFile[] payload=Json.Deserialize<CleanPayloadFile[]>(File.ReadAllText(Path.Combine(Defaults,"payload.json")));
                if(payload==null || !payload.Any(f=>f.Path=="ArcServer.exe")) throw new InvalidDataException("Program payload is missing.");
                string staging=installation+".reinstall-"+Guid.NewGuid().ToString("N");
                Directory.CreateDirectory(staging); InstanceCatalog.Permissions(staging,null,false);
                Console.WriteLine("STAGE|Restoring program files; retained data remains unchanged");
                foreach(CleanPayloadFile file in payload.Where(f=>DataRelative(f.Path)==null)) {
                    if(!(!file.Path.EndsWith(".sdf",StringComparison.OrdinalIgnoreCase)&&!file.Path.EndsWith(".sqlite",StringComparison.OrdinalIgnoreCase)&&!file.Path.EndsWith(".sqlite-wal",StringComparison.OrdinalIgnoreCase)&&!file.Path.EndsWith(".sqlite-shm",StringComparison.OrdinalIgnoreCase)&&!file.Path.EndsWith("ArcServerCfg.xml",StringComparison.OrdinalIgnoreCase))||file.Path.EndsWith("License.art",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Reinstall payload contains instance data.");
                    string source=PayloadPath(Defaults,file.Path);
                    InstanceCatalog.RejectLinks(source); if(InstallerCallbookCache.Hash(source)!=file.SHA256) throw new InvalidDataException("Program payload hash mismatch.");
                    string destination=PayloadPath(staging,file.Path); Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    InstanceCatalog.CopyVerifiedPayload(source,destination,file.SHA256);
                }
                ServerDataPaths paths=ServerDataPaths.ProgramData(installation,ServerDataPaths.DefaultProgramDataRoot(),record.StorageId);
                // The new binding reuses the retained storage id and owner from the verified
                // record instead of creating a new identity.
                WriteBinding(Path.Combine(staging,"Arc6DataBinding.xml"),"Arc6DataBinding",paths,Guid.Parse(record.StorageOwner));
                // Verifies the retained instance a second time after staging, just before the old
                // program files are removed.
                RetainedInstance.Verify(installation,ServerDataPaths.DefaultProgramDataRoot());
                // Staging is a sibling of the installation, which keeps Directory.Move on one
                // volume, where it can succeed.
                RetainedInstance.DeleteEmptyPrograms(installation); Directory.Move(staging,installation);
            }
        }
        /// <summary>
        /// Refuses an existing directory or an existing file at the instance root, so a new install
        /// never adopts or overwrites data.
        /// </summary>
        internal static void RequireAvailableData(ServerDataPaths paths) { InstanceCatalog.RejectLinks(paths.InstanceRoot); if(Directory.Exists(paths.InstanceRoot) || File.Exists(paths.InstanceRoot)) throw new InvalidDataException("The data folder already exists: "+paths.InstanceRoot+". Choose a different node callsign or SSID for this new installation. Existing data will not be overwritten."); }
        /// <summary>
        /// Replaces only the Data Source key, for example swapping the final database path for a
        /// staging path, and keeps every other key.
        /// </summary>
        static string CreationConnection(string connection,string file) { DbConnectionStringBuilder b=new DbConnectionStringBuilder{ConnectionString=connection}; b["Data Source"]=file; return b.ConnectionString; }
        /// <summary>
        /// Writes one attribute-only element with no XML declaration, such as &lt;Arc6DataBinding
        /// version="1" instanceId=… installRoot=… migrationId=…/&gt;.
        /// </summary>
        static void WriteBinding(string file,string element,ServerDataPaths paths,Guid id) { XmlWriterSettings s=new XmlWriterSettings{OmitXmlDeclaration=true}; using(XmlWriter writer=XmlWriter.Create(file,s)) { writer.WriteStartElement(element); writer.WriteAttributeString("version","1"); writer.WriteAttributeString("instanceId",paths.InstanceId); writer.WriteAttributeString("installRoot",paths.InstallRoot); writer.WriteAttributeString("migrationId",id.ToString("D")); writer.WriteEndElement(); } }
        static void RegisterUpdaterInstance(string installation) {
            installation=InstanceCatalog.LocalPath(installation);
            // Updater registration only refreshes an existing registration. A missing
            // instance.json sends the operator to the full Setup.
            if(!File.Exists(Path.Combine(InstanceCatalog.Control(installation),"instance.json"))) throw new InvalidDataException("This instance has no maintenance registration. Run the complete current Setup for this same installation to create registration and shortcuts.");
            InstanceRecord record=InstanceCatalog.Read(installation);
            // This kit already contains a new updater. Use its proven maintenance
            // registration path without replacing standalone Setup or shortcut scope.
            string setupDest=Path.Combine(InstanceCatalog.Control(installation),"Setup","ARC6-Setup.exe");
            // The cached Setup executable must still hash to the value stored in the record before
            // it is registered as the maintenance installer.
            using(FileStream file=File.OpenRead(setupDest)) using(SHA256 digest=SHA256.Create()) if(BitConverter.ToString(digest.ComputeHash(file)).Replace("-","")!=record.InstallerHash) throw new InvalidDataException("Cached standalone Setup changed; use a fresh standalone installer to finish maintenance registration.");
            // Shortcut choices come from the stored record, so the updater keeps the operator's
            // existing shortcut scope.
            RegisterInstance(installation,setupDest,InstanceCatalog.ShortcutDefaults(record,false));
        }
        static void RegisterInstance(string installation,string installer,string shortcutChoices) {
            installation=InstanceCatalog.LocalPath(installation);
            using(InstallationLease.AcquireForMaintenance(installation)) {
                // Refuses while a process for this installation is running. The using block
                // disposes the Process handle.
                using(Process owner=InstanceProcessControl.Find(installation,null)) { if(owner!=null) throw new InvalidOperationException("Stop this selected instance before registering maintenance."); }
                // Identity is the authority for registration and therefore for whether
                // Settings may manage this installation. A data folder can narrow the
                // support level, but it must never make an identity-less server eligible.
                RegisterInstanceLocked(installation,installer,shortcutChoices);
            }
        }
        /// <summary>
        /// Expects the caller to hold the maintenance lease. It builds the record, reconciles it
        /// with any previous and pending registration, applies shortcut choices and operator
        /// detection, then registers.
        /// </summary>
        static void RegisterInstanceLocked(string installation,string installer,string shortcutChoices) {
            ServerDataPaths paths=ServerDataBinding.ResolveInstallation(installation,ServerDataPaths.DefaultProgramDataRoot());
            ServerIdentity identity=ServerIdentityStore.Read(Path.Combine(paths.ConfigRoot,"ArcServerCfg.xml"));
            // Without a persistent server identity there is nothing to register.
            if(identity==null) throw new InvalidDataException("Configure a persistent node identity before registering maintenance.");
            CleanPayloadFile[] payload=Json.Deserialize<CleanPayloadFile[]>(File.ReadAllText(Path.Combine(Defaults,"payload.json")));
            // Records only program files, plus the binding file when data lives in ProgramData, so
            // maintenance never treats data files as removable programs.
            List<string> files=payload.Where(file => DataRelative(file.Path)==null).Select(file => file.Path).ToList();
            if(paths.UsesProgramData) files.Add("Arc6DataBinding.xml");
            InstanceRecord record=new InstanceRecord{Format=1,Id=InstanceCatalog.RegistrationId(identity.Id.ToString("D"),installation),ServerIdentityId=identity.Id.ToString("D"),Call=identity.Call,Installation=installation,DataRoot=paths.InstanceRoot,Version=typeof(ArcServerCfg).Assembly.GetName().Version.ToString(),ProgramFiles=files.ToArray(),SupportsDataMove=true};
            // Reads storage id and owner from the data folder's owner file, which Install writes
            // as Arc6DataOwner.xml.
            if(paths.UsesProgramData) { XmlDocument owner=new XmlDocument{XmlResolver=null}; owner.Load(Path.Combine(paths.InstanceRoot,"Arc6DataOwner.xml")); record.StorageId=owner.DocumentElement.GetAttribute("instanceId"); record.StorageOwner=owner.DocumentElement.GetAttribute("migrationId"); }
            string control=InstanceCatalog.Control(installation), file=Path.Combine(control,"instance.json");
            if(File.Exists(file)) {
                InstanceRecord previous=InstanceCatalog.Read(installation);
                // A previous record without ServerIdentityId is compared by its Id. A match keeps
                // the old registration Id.
                if((previous.ServerIdentityId??previous.Id)==record.ServerIdentityId) record.Id=previous.Id;
                else if(previous.Id!=record.Id) {
                    // A different identity can replace only a removed registration on ProgramData.
                    // The old record is archived once under its Guid without dashes.
                    if(!previous.Removed || !paths.UsesProgramData) throw new InvalidDataException("The installation GUID changed; maintenance will not replace another active instance registration.");
                    string archive=Path.Combine(control,"removed-"+Guid.Parse(previous.Id).ToString("N")+".json");
                    if(!File.Exists(archive)) File.Copy(file,archive,false);
                }
                // Shortcut settings and the operator SID carry over from the previous record
                // unless the steps below override them.
                record.CreateStartMenu=previous.CreateStartMenu; record.CreateDesktop=previous.CreateDesktop; record.StartMenuScope=previous.StartMenuScope; record.DesktopScope=previous.DesktopScope; record.OperatorSid=previous.OperatorSid;
                // Rebuilding the same registration installs a newer executable. Do not
                // forget obsolete helpers, because updater cleanup must still retire them.
                if(previous.Id==record.Id) record.ProgramFiles=previous.ProgramFiles.Concat(record.ProgramFiles).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            }
            InstanceRecord pending=InstanceCatalog.PendingRegistration(installation);
            if(pending!=null) {
                // A pending recovery record must match both the identity and the data root. Its Id
                // then replaces any Id chosen above.
                if((pending.ServerIdentityId??pending.Id)!=record.ServerIdentityId || !String.Equals(pending.DataRoot,record.DataRoot,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Registration recovery identity does not match the current server.");
                record.Id=pending.Id;
            }
            if(shortcutChoices!=null) {
                // Accepts "1,0" or "1,0,O,A". With "1,0,O,A", the Start menu is operator-scoped
                // and created, and the desktop is all-users and not created. The short form keeps
                // the earlier scopes.
                if(!Regex.IsMatch(shortcutChoices,"^[01],[01](?:,[AO],[AO])?$")) throw new ArgumentException("Invalid shortcut choices.");
                if(shortcutChoices.Length==7) { record.StartMenuScope=shortcutChoices[4]=='O'?"Operator":"AllUsers"; record.DesktopScope=shortcutChoices[6]=='O'?"Operator":"AllUsers"; }
                record.CreateStartMenu=shortcutChoices[0]=='1'; record.CreateDesktop=shortcutChoices[2]=='1';
            }
            if(paths.UsesProgramData && Environment.OSVersion.Platform==PlatformID.Win32NT) {
                AuthorizationRuleCollection rules=Directory.GetAccessControl(paths.InstanceRoot).GetAccessRules(true,false,typeof(SecurityIdentifier));
                // Considers only explicit, non-inherited Allow rules that grant at least Modify,
                // excluding the same well-known group and system SIDs refused during install.
                string[] principals=rules.Cast<FileSystemAccessRule>().Where(rule => rule.AccessControlType==AccessControlType.Allow && (rule.FileSystemRights & FileSystemRights.Modify)==FileSystemRights.Modify && !new[]{"S-1-5-18","S-1-5-32-544","S-1-5-32-545","S-1-1-0","S-1-5-11"}.Contains(rule.IdentityReference.Value)).Select(rule=>rule.IdentityReference.Value).Distinct().ToArray();
                // Exactly one remaining principal becomes the operator. With none or several, the
                // earlier operator SID is kept.
                if(principals.Length==1) record.OperatorSid=principals[0];
            }
            // The maintenance executable is resolved relative to this executable's directory, in
            // the same parent folder as CleanDefaults.
            InstanceCatalog.Register(record,Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"../ARC6-Instance-Maintenance.exe"),installer);
        }
    }
}
