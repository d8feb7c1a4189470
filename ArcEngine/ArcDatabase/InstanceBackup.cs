/*
 * Builds, checks, restores and migrates ZIP backups of one server instance: configuration, setup
 * and login data, the logging policy, the SQLite databases and the security state. Create stages
 * copies in a hidden folder beside the archive through a caller-supplied capture callback, writes
 * manifest.json, zips everything to a .partial file, re-extracts it with Inspect, and only then
 * moves it into place. Restore and Migrate extract and verify an archive into a recovery folder
 * under the maintenance directory, then PublishManifest saves each current target, writes a
 * journal and replaces targets one by one. The journal file is the shared state: while it exists
 * RequireNoRestore blocks new work, and Recover puts the saved copies back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using ArcEngine.ArcDatabase.Sqlite;
using ArcEngine.ArcServerConfig.Io;
using ArcShared.ArcUtils;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace ArcEngine.ArcDatabase {
    public static class InstanceBackup {
        /// <summary>
        /// The 8 GiB cap bounds each single component and each stream copy; the 20 GiB cap bounds
        /// the summed Bytes of all manifest entries.
        /// </summary>
        const long MaximumFile = 8L * 1024 * 1024 * 1024;
        const long MaximumArchive = 20L * 1024 * 1024 * 1024;
        /// <summary>
        /// A fresh serializer is built per call with a 2 MiB JSON limit, matching the 2 MiB size
        /// checks applied to the manifest and the journal before they are parsed.
        /// </summary>
        static System.Web.Script.Serialization.JavaScriptSerializer Serializer() {
            return new System.Web.Script.Serialization.JavaScriptSerializer {
                MaxJsonLength = 2 * 1024 * 1024
            };
        }
        /// <summary>
        /// The suffix is appended to the InstallRoot string, so the maintenance folder is a sibling
        /// of the installation, not a child: "C:\Arc" gives "C:\Arc.ARC6-maintenance".
        /// </summary>
        static string Control(ServerDataPaths paths) { return paths.InstallRoot + ".ARC6-maintenance"; }
        /// <summary>
        /// While this file exists, a publish has started and has not finished.
        /// </summary>
        static string JournalPath(ServerDataPaths paths) { return Path.Combine(Control(paths), "backup-restore.pending.json"); }
        /// <summary>
        /// Create, Restore, Migrate and CheckRestoreAccess all call this first, so none of them
        /// proceeds until Recover has consumed a leftover journal.
        /// </summary>
        public static void RequireNoRestore(ServerDataPaths paths) {
            if (File.Exists(JournalPath(paths))) throw new IOException("An interrupted backup restore requires recovery before continuing.");
        }
        /// <summary>
        /// A relative Data Source is joined to DatabaseRoot, so "Data Source=User.sqlite" resolves
        /// to DatabaseRoot\User.sqlite. The result must lie under DatabaseRoot, contain no reparse
        /// points and already exist; ConnectionTarget applies the same rules without the existence
        /// check.
        /// </summary>
        public static string DatabasePath(string connection, ServerDataPaths paths) {
            var b = new SqliteConnectionStringBuilder(connection);
            if (string.IsNullOrWhiteSpace(b.DataSource) || b.DataSource == ":memory:") throw new InvalidDataException("Persistent SQLite database required.");
            var file = Path.GetFullPath(Path.IsPathRooted(b.DataSource) ? b.DataSource : Path.Combine(paths.DatabaseRoot, b.DataSource));
            RequireUnder(file, paths.DatabaseRoot); RejectLinks(file);
            if (!File.Exists(file)) throw new FileNotFoundException("The instance database is missing.", file);
            return file;
        }
        static void RequireUnder(string file, string root) {
            // A directory separator is appended to the root so that a sibling like "DataOld" does not pass
            // as being under "Data". Comparison ignores case, matching Windows paths.
            if (!Path.GetFullPath(file).StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Backup path is outside its instance-owned directory.");
        }
        /// <summary>
        /// Walks from the full path up through each parent until GetDirectoryName returns null at
        /// the drive root. Any existing component that is a reparse point (symbolic link or
        /// junction) throws. Missing components are skipped, so a target that does not exist yet
        /// still passes.
        /// </summary>
        static void RejectLinks(string path) {
            for (var p = Path.GetFullPath(path); !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p)) if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked backup/restore paths are not supported.");
        }
        /// <summary>
        /// Maps the manifest's area names to live directories. An unknown area throws, so a
        /// manifest naming any other area fails in Target.
        /// </summary>
        static string AreaRoot(ServerDataPaths paths, string area) {
            switch (area) {
                case "config": return paths.ConfigRoot;
                case "setup": return paths.SetupDataRoot;
                case "login": return paths.LoginDataRoot;
                case "database": return paths.DatabaseRoot;
                case "security": return Path.Combine(paths.InstanceRoot, "Security");
                case "policy": return Path.GetDirectoryName(paths.LogPolicyPath);
                default: throw new InvalidDataException("Unknown backup component.");
            }
        }
        /// <summary>
        /// Maps a manifest entry to its live file. Relative must use forward slashes, must not be
        /// rooted, and must not contain ':' or '\' or any empty, "." or ".." segment. "Libs/a.xml"
        /// passes; "Libs//a.xml" and "../a.xml" are refused.
        /// </summary>
        static string Target(ServerDataPaths paths, BackupFile file) {
            if (string.IsNullOrWhiteSpace(file.Relative) || Path.IsPathRooted(file.Relative) || file.Relative.IndexOfAny(new[] { ':', '\\' }) >= 0 || file.Relative.Split('/').Any(p => p == "" || p == "." || p == "..")) throw new InvalidDataException("Unsafe backup entry path.");
            var extension = Path.GetExtension(file.Relative).ToLowerInvariant();
            // Executables, temp and .restore files and WAL/SHM sidecars are always refused. The
            // database area accepts only .sqlite files, the security area only the exact name
            // SecurityState.sqlite, and every other area anything except .sqlite.
            if (new[] { ".exe", ".dll", ".sdf", ".tmp", ".restore" }.Contains(extension) || file.Relative.EndsWith("-wal") || file.Relative.EndsWith("-shm") || (file.Area=="database" ? extension!=".sqlite" : file.Area=="security" ? file.Relative!="SecurityState.sqlite" : extension==".sqlite")) throw new InvalidDataException("Unsupported restore file type.");
            // A policy entry must carry exactly this machine's policy file name, so it always
            // resolves to LogPolicyPath.
            if (file.Area == "policy" && file.Relative != Path.GetFileName(paths.LogPolicyPath)) throw new InvalidDataException("Unexpected logging policy.");
            // After the join, the full path is checked against the area root again, which catches
            // any escape the textual checks above missed.
            var root = AreaRoot(paths, file.Area); var target = Path.GetFullPath(Path.Combine(root, file.Relative.Replace('/', '\\')));
            RequireUnder(target, root); RejectLinks(target);
            // An existing directory at the target would make the later copy or replace fail, so it
            // is refused here.
            if (Directory.Exists(target)) throw new InvalidDataException("Restore file target is a directory.");
            return target;
        }
        /// <summary>
        /// Hash returns the SHA-256 as 64 uppercase hex digits with the dashes removed, which is
        /// exactly the form the manifest regex in InspectCore accepts.
        /// </summary>
        public static string ArchiveHash(string file) { return Hash(file); }
        static string Hash(string file) { using (var s=File.OpenRead(file)) using (var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(s)).Replace("-",""); }
        /// <summary>
        /// Serializes to a unique .tmp sibling opened with CreateNew and flushed to disk. The temp
        /// file then replaces or moves onto the path, so a reader sees either the whole old file or
        /// the whole new one. The finally block removes the temp file if the swap did not consume
        /// it.
        /// </summary>
        static void WriteJson(string path,object data){var tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(var f=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){var b=Encoding.UTF8.GetBytes(Serializer().Serialize(data));f.Write(b,0,b.Length);f.Flush(true);} if(File.Exists(path))File.Replace(tmp,path,null);else File.Move(tmp,path);}finally{if(File.Exists(tmp))File.Delete(tmp);}}
        /// <summary>
        /// The size is checked before the text is read, so an oversized journal is rejected without
        /// being loaded.
        /// </summary>
        static T ReadJson<T>(string path){if(new FileInfo(path).Length>2*1024*1024)throw new InvalidDataException("Backup metadata is too large.");return Serializer().Deserialize<T>(File.ReadAllText(path));}
        /// <summary>
        /// Copies in 64 KiB chunks and checks cancellation after each read. A chunk that would push
        /// the running total past the maximum throws before it is written: with maximum 100 and one
        /// 150-byte read, n becomes 150 and nothing is written.
        /// </summary>
        static void CopyStream(Stream source,Stream target,CancellationToken cancel,long maximum){var b=new byte[65536];long n=0;int r;while((r=source.Read(b,0,b.Length))!=0){cancel.ThrowIfCancellationRequested();n+=r;if(n>maximum)throw new InvalidDataException("Backup component exceeds its size limit.");target.Write(b,0,r);}}
        /// <summary>
        /// Relative is the source with the area root and one separator cut off: root "C:\D\Config"
        /// and source "C:\D\Config\Libs\x.xml" give "Libs/x.xml". Entry names number files in the
        /// order they are added, so the first is files/00000.
        /// </summary>
        static void AddFile(ServerDataPaths paths,BackupManifest manifest,string stage,string area,string source,CancellationToken cancel){
            RejectLinks(source); var root=AreaRoot(paths,area); var relative=source.Substring(root.TrimEnd('\\').Length+1).Replace('\\','/');
            // Target validates the path and type before any copy. If an earlier entry already
            // resolves to the same live file (ignoring case), this file is skipped. That keeps
            // targets unique, as InspectCore demands, and leaves the count, and so the next entry
            // number, unchanged.
            var entry=new BackupFile{Area=area,Relative=relative,Entry="files/"+manifest.Files.Count.ToString("D5"),Existed=true}; var target=Target(paths,entry); if(manifest.Files.Any(f=>string.Equals(Target(paths,f),target,StringComparison.OrdinalIgnoreCase))) return; var output=Path.Combine(stage,entry.Entry.Replace('/','\\'));
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            // FileShare.Read lets other readers share the source, but the open fails if another
            // handle already has it open for writing. The staged output uses CreateNew, so it
            // never overwrites an existing staged entry.
            using(var sourceStream=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read)) using(var outputStream=new FileStream(output,FileMode.CreateNew,FileAccess.Write,FileShare.None)) CopyStream(sourceStream,outputStream,cancel,MaximumFile);
            // Size and hash come from the staged copy, because that copy is what gets zipped and
            // later re-checked.
            entry.Bytes = new FileInfo(output).Length; entry.Hash = Hash(output); manifest.Files.Add(entry);
        }
        /// <summary>
        /// Depth-first walk that handles files before subfolders, both sorted ignoring case, so the
        /// same tree always yields the same entry numbering. A missing directory adds nothing.
        /// </summary>
        static void AddTree(ServerDataPaths paths,BackupManifest manifest,string stage,string area,string directory,CancellationToken cancel){
            if(!Directory.Exists(directory)) return;
            RejectLinks(directory);
            foreach(var file in Directory.GetFiles(directory).OrderBy(f=>f,StringComparer.OrdinalIgnoreCase)){
                var ext=Path.GetExtension(file).ToLowerInvariant();
                // Databases are never taken from the tree: .sqlite files and SQLite sidecars are
                // skipped, along with the file types Target refuses and leftover .before-restore
                // files.
                if(ext!=".tmp"&&ext!=".before-restore"&&ext!=".restore"&&ext!=".sqlite"&&ext!=".sdf"&&ext!=".dll"&&ext!=".exe"&&!file.EndsWith("-wal")&&!file.EndsWith("-shm")) AddFile(paths,manifest,stage,area,file,cancel);
            }
            // The listed folder names are skipped only for the config area, but at every depth of
            // it, because the area passes unchanged down the recursion.
            foreach(var child in Directory.GetDirectories(directory).OrderBy(f=>f,StringComparer.OrdinalIgnoreCase)){var name=Path.GetFileName(child);if(area=="config" && new[]{"Setup","Login","Downloads","UsVeCallbook","UpgradeHistory"}.Contains(name,StringComparer.OrdinalIgnoreCase))continue;AddTree(paths,manifest,stage,area,child,cancel);}
        }
        /// <summary>
        /// The history database gets five minutes to snapshot and every other database 30 seconds;
        /// the copy is then checked against its role.
        /// </summary>
        public static void SnapshotDatabase(string source,string destination,bool history,CancellationToken cancel){SnapshotSqlite(source,destination,history?TimeSpan.FromMinutes(5):TimeSpan.FromSeconds(30),cancel);VerifyDatabase(destination,history);}
        /// <summary>
        /// The security snapshot is checked against the backup identity right after copying.
        /// </summary>
        static void SnapshotSecurity(string source,string destination,string identity,CancellationToken cancel){SnapshotSqlite(source,destination,TimeSpan.FromSeconds(30),cancel);VerifySecurity(destination,identity);}
        /// <summary>
        /// This uses the SQLite online backup API in 256-page steps, so the live database stays
        /// usable while it is copied. LOCKED and BUSY simply retry after a 10 ms wait. Any other
        /// code aborts, and the overall time limit bounds how long a busy writer can stall the
        /// snapshot. SQLite opens the names itself, so staged names (built with backslashes) are
        /// made full first, which gives the platform's own separators.
        /// </summary>
        static void SnapshotSqlite(string source,string destination,TimeSpan maximum,CancellationToken cancel){
            // The destination is opened with pooling off, so disposing the connection really
            // closes the file before it is reopened, hashed or zipped.
            using(var origin=SqliteStore.OpenReadOnly(new SqliteConnectionStringBuilder{DataSource=source}.ToString()))using(var copy=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=Path.GetFullPath(destination),Mode=SqliteOpenMode.ReadWriteCreate,Pooling=false,DefaultTimeout=5}.ToString())){
                // sqlite3_backup_init returns null when the two handles cannot start a backup; the
                // finally block below always calls backup_finish once it has started.
                copy.Open(); var backup=raw.sqlite3_backup_init(copy.Handle,"main",origin.Handle,"main"); if(backup==null)throw new IOException("SQLite snapshot could not start.");
                // Each step copies up to 256 pages: OK means more remain and DONE ends the loop. A
                // 1000-page database takes four steps (OK, OK, OK, DONE). After each unfinished
                // step the loop waits 10 ms on the cancellation handle, which also lets a cancel
                // end the wait early.
                var watch=Stopwatch.StartNew();int result;try{do{cancel.ThrowIfCancellationRequested(); if(watch.Elapsed>maximum)throw new TimeoutException("SQLite snapshot exceeded the allowed duration.");result=raw.sqlite3_backup_step(backup,256);if(result!=raw.SQLITE_OK&&result!=raw.SQLITE_DONE&&result!=raw.SQLITE_LOCKED&&result!=raw.SQLITE_BUSY)throw new IOException("SQLite snapshot failed: "+result);if(result!=raw.SQLITE_DONE && cancel.WaitHandle.WaitOne(10))cancel.ThrowIfCancellationRequested();}while(result!=raw.SQLITE_DONE);}finally{raw.sqlite3_backup_finish(backup);backup.Dispose();}
            }
            using(var c=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=Path.GetFullPath(destination),Mode=SqliteOpenMode.ReadWrite,Pooling=false}.ToString())){c.Open();using(var cmd=c.CreateCommand()){cmd.CommandText="PRAGMA journal_mode=DELETE";if(Convert.ToString(cmd.ExecuteScalar())!="delete")throw new IOException("Snapshot could not become a standalone database.");}}
        }
        /// <summary>
        /// The copy must pass SqliteSchema.RequireRole for its role, a quick_check returning
        /// exactly "ok" and SqliteIdentityContract.Validate. History copies also need RequireWcy;
        /// user copies need a User table with Call, Configuration and Dts columns.
        /// </summary>
        static void VerifyDatabase(string file,bool history){using(var c=SqliteStore.OpenReadOnly(new SqliteConnectionStringBuilder{DataSource=Path.GetFullPath(file)}.ToString())){SqliteSchema.RequireRole(c,history,false);using(var q=c.CreateCommand()){q.CommandText="PRAGMA quick_check";if(Convert.ToString(q.ExecuteScalar())!="ok")throw new InvalidDataException("Backup SQLite integrity check failed.");}SqliteIdentityContract.Validate(c,null);if(history)SqliteIdentityContract.RequireWcy(c,null);else{var columns=SqliteSchema.Columns(c,"User",null);foreach(var required in new[]{"Call","Configuration","Dts"})if(!columns.ContainsKey(required))throw new InvalidDataException("User database schema is incomplete.");}}}
        /// <summary>
        /// Runs ConfigureForWrite on the staged migration copy, then refuses the copy if any -wal,
        /// -shm or -journal file remains and verifies it again. Size and hash are refreshed because
        /// the file changed, so the post-publish hash check compares against the modified copy.
        /// </summary>
        static void PrepareMigrationDatabase(string file,BackupFile row,bool history){SqliteStore.InitializeProvider();using(var c=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=Path.GetFullPath(file),Mode=SqliteOpenMode.ReadWrite,Pooling=false}.ToString())){c.Open();SqliteLegacyTextContract.ConfigureForWrite(c);}if(File.Exists(file+"-wal")||File.Exists(file+"-shm")||File.Exists(file+"-journal"))throw new InvalidDataException("Migration database maintenance left a SQLite sidecar; import refused.");VerifyDatabase(file,history);row.Bytes=new FileInfo(file).Length;row.Hash=Hash(file);}
        /// <summary>
        /// The identity must be a non-empty GUID. The database must pass quick_check, carry the
        /// fixed application_id and user_version 1, and hold row Id 1 naming the same instance in
        /// "D" form with a payload of at most 32 MiB. A missing row fails because Read returns
        /// false.
        /// </summary>
        static void VerifySecurity(string file,string identity){Guid parsed;if(!Guid.TryParse(identity,out parsed)||parsed==Guid.Empty)throw new InvalidDataException("Backup security identity is invalid.");using(var c=SqliteStore.OpenReadOnly(new SqliteConnectionStringBuilder{DataSource=Path.GetFullPath(file)}.ToString())){using(var q=c.CreateCommand()){q.CommandText="PRAGMA quick_check";if(Convert.ToString(q.ExecuteScalar())!="ok")throw new InvalidDataException("Security SQLite integrity check failed.");q.CommandText="PRAGMA application_id";if(Convert.ToInt32(q.ExecuteScalar())!=0x41524353)throw new InvalidDataException("Security database application identity is invalid.");q.CommandText="PRAGMA user_version";if(Convert.ToInt32(q.ExecuteScalar())!=1)throw new InvalidDataException("Security database version is unsupported.");q.CommandText="SELECT Instance, length(Payload) FROM SecurityState WHERE Id=1";using(var reader=q.ExecuteReader()){if(!reader.Read()||reader.GetString(0)!=parsed.ToString("D")||reader.GetInt64(1)>32L*1024*1024)throw new InvalidDataException("Security database identity or payload is incompatible.");}}}}
        /// <summary>
        /// Archives inside the install root, the instance root or the maintenance folder are
        /// refused, using a case-insensitive prefix test with a trailing separator. The stage
        /// folder and the .partial file sit in the archive's own directory, so the final move or
        /// replace stays within that directory.
        /// </summary>
        public static void Create(ServerDataPaths paths,ServerIdentity identity,string archive,bool history,Action<string,BackupManifest,CancellationToken> capture,CancellationToken cancel,Action<string> progress) {
            RequireNoRestore(paths);RejectLinks(archive);var full=Path.GetFullPath(archive);foreach(var protectedRoot in new[]{paths.InstallRoot,paths.InstanceRoot,Control(paths)})if(full.StartsWith(protectedRoot.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("Save backups outside this instance's program/data/maintenance folders.");
            var stage=Path.Combine(Path.GetDirectoryName(full),".arc-backup-"+Guid.NewGuid().ToString("N"));var partial=full+"."+Guid.NewGuid().ToString("N")+".partial";Directory.CreateDirectory(stage);
            // Format 2 records identity, call, application version, install and instance roots and
            // the history flag; InspectCore later compares exactly these.
            try{var manifest=new BackupManifest{Format=2,Identity=identity.Id.ToString("D"),Call=identity.Call,Version=typeof(InstanceBackup).Assembly.GetName().Version.ToString(),CreatedUtc=DateTime.UtcNow.ToString("o"),Installation=paths.InstallRoot,InstanceRoot=paths.InstanceRoot,History=history,Files=new List<BackupFile>()};
                // The callback decides what is staged and must add every staged file to
                // manifest.Files, because only listed entries survive the re-inspection below.
                progress("Capturing configuration and user database...");capture(stage,manifest,cancel);
                // The total is checked before the manifest is written or anything is compressed.
                if(manifest.Files.Sum(f=>f.Bytes)>MaximumArchive)throw new IOException("Backup exceeds 20 GiB limit.");
                WriteJson(Path.Combine(stage,"manifest.json"),manifest);
                // Every file under the stage, manifest.json included, becomes an entry named by
                // its path relative to the stage with forward slashes: stage\files\00003 becomes
                // files/00003. The verify folder does not exist yet, so it is not zipped.
                progress("Compressing verified snapshots...");using(var zip=ZipFile.Open(partial,ZipArchiveMode.Create))foreach(var file in Directory.GetFiles(stage,"*",SearchOption.AllDirectories)){var entry=zip.CreateEntry(file.Substring(stage.Length+1).Replace('\\','/'),CompressionLevel.Optimal);using(var input=File.OpenRead(file))using(var output=entry.Open())CopyStream(input,output,cancel,MaximumFile);}
                // The finished archive is extracted again into stage\verify and fully inspected
                // with the same identity, so an archive that could not be restored here throws
                // before it is published.
                progress("Checking archive integrity...");var verify=Path.Combine(stage,"verify");Inspect(paths,identity,partial,verify,cancel);cancel.ThrowIfCancellationRequested();
                // Reopening and flushing forces the compressed bytes to disk before the rename
                // makes the archive visible.
                using(var flush=new FileStream(partial,FileMode.Open,FileAccess.ReadWrite,FileShare.None))flush.Flush(true);
                // An existing archive at the path is replaced. The finally block removes the
                // partial file and the whole stage whether or not this succeeded.
                if(File.Exists(full))File.Replace(partial,full,null);else File.Move(partial,full);
            }finally{if(File.Exists(partial))File.Delete(partial);if(Directory.Exists(stage))Directory.Delete(stage,true);}
        }
        public static void Capture(ServerDataPaths paths,BackupManifest manifest,string stage,string user,string history,CancellationToken cancel){
            // Copy database snapshots and the complete installation configuration under one current-process gate.
            lock(BaseXmlSerializer.PersistenceGate){
                // Trees are added in a fixed order (config, setup, login), and entry numbers
                // follow that order.
                AddTree(paths,manifest,stage,"config",paths.ConfigRoot,cancel);
                AddTree(paths,manifest,stage,"setup",paths.SetupDataRoot,cancel);
                AddTree(paths,manifest,stage,"login",paths.LoginDataRoot,cancel);
                if(File.Exists(paths.LogPolicyPath))AddFile(paths,manifest,stage,"policy",paths.LogPolicyPath,cancel);
                // Only the user database is snapshotted here; the history database is copied by
                // CaptureHistory. Both relative names are recorded, so the history file must lie
                // under DatabaseRoot even when it is not captured.
                AddDatabase(paths,manifest,stage,user,false,cancel);manifest.UserDatabase=RelativeDatabase(paths,user);
                manifest.HistoryDatabase=RelativeDatabase(paths,history);
            }
        }
        /// <summary>
        /// Strips DatabaseRoot and one separator: root "D:\Db" and file "D:\Db\sub\User.sqlite"
        /// give "sub/User.sqlite". A file outside the root throws first.
        /// </summary>
        static string RelativeDatabase(ServerDataPaths paths,string file){RequireUnder(file,paths.DatabaseRoot);return Path.GetFullPath(file).Substring(paths.DatabaseRoot.TrimEnd('\\').Length+1).Replace('\\','/');}
        /// <summary>
        /// Does nothing unless the manifest was created with History set.
        /// </summary>
        public static void CaptureHistory(ServerDataPaths paths,BackupManifest manifest,string stage,string history,CancellationToken cancel){if(manifest.History)AddDatabase(paths,manifest,stage,history,true,cancel);}
        /// <summary>
        /// A missing security file is not an error. SecurityState then stays false, so Inspect for
        /// format 2 expects no security entry.
        /// </summary>
        public static void CaptureSecurity(ServerDataPaths paths,BackupManifest manifest,string stage,string security,CancellationToken cancel){if(!File.Exists(security))return;var root=Path.Combine(paths.InstanceRoot,"Security");RequireUnder(security,root);RejectLinks(security);var f=new BackupFile{Area="security",Relative="SecurityState.sqlite",Entry="files/"+manifest.Files.Count.ToString("D5"),Existed=true};var target=Path.Combine(stage,f.Entry.Replace('/','\\'));Directory.CreateDirectory(Path.GetDirectoryName(target));SnapshotSecurity(security,target,manifest.Identity,cancel);f.Bytes=new FileInfo(target).Length;f.Hash=Hash(target);manifest.Files.Add(f);manifest.SecurityState=true;}
        /// <summary>
        /// Unlike AddFile, it snapshots through SQLite instead of copying bytes, and it does not
        /// skip a target already listed.
        /// </summary>
        static void AddDatabase(ServerDataPaths paths,BackupManifest manifest,string stage,string source,bool history,CancellationToken cancel){RequireUnder(source,paths.DatabaseRoot);RejectLinks(source);var entry=new BackupFile{Area="database",Relative=source.Substring(paths.DatabaseRoot.Length+1).Replace('\\','/'),Entry="files/"+manifest.Files.Count.ToString("D5"),Existed=true};var output=Path.Combine(stage,entry.Entry.Replace('/','\\'));Directory.CreateDirectory(Path.GetDirectoryName(output));SnapshotDatabase(source,output,history,cancel);entry.Bytes=new FileInfo(output).Length;entry.Hash=Hash(output);manifest.Files.Add(entry);}
        public static BackupManifest Inspect(ServerDataPaths paths,ServerIdentity identity,string archive,string stage,CancellationToken cancel){
            // A same-instance check cannot run without the current identity, so a null identity
            // throws before anything is extracted.
            if(identity==null)throw new ArgumentNullException("identity");
            return InspectCore(paths,identity,archive,stage,cancel,false);
        }

        /// <summary>
        /// Skips the instance match, requires format 2, and lets InspectCore adjust the staged
        /// databases and log policy for this machine.
        /// </summary>
        public static BackupManifest InspectMigration(ServerDataPaths paths,string archive,string stage,CancellationToken cancel){
            return InspectCore(paths,null,archive,stage,cancel,true);
        }

        /// <summary>
        /// Extracts each listed entry into the stage and checks size and hash, then checks
        /// configuration identity, database roles and security state. Outputs use CreateNew, so a
        /// stage already holding the same entry names makes the call throw.
        /// </summary>
        static BackupManifest InspectCore(ServerDataPaths paths,ServerIdentity identity,string archive,string stage,CancellationToken cancel,bool migration){
            RejectLinks(archive);Directory.CreateDirectory(stage);
            using(var zip=ZipFile.OpenRead(archive)){
                var manifest=ReadManifest(zip);
                // The format must be 1 or 2 with between 1 and 10000 files. Except for migration,
                // identity, call, install root and instance root must all match this instance.
                if((manifest.Format != 1 && manifest.Format != 2) || manifest.Files == null || manifest.Files.Count == 0 || manifest.Files.Count>10000 || (!migration && (manifest.Identity != identity.Id.ToString("D") || manifest.Call != identity.Call || !string.Equals(manifest.Installation, paths.InstallRoot, StringComparison.OrdinalIgnoreCase) || !string.Equals(manifest.InstanceRoot, paths.InstanceRoot, StringComparison.OrdinalIgnoreCase))))throw new InvalidDataException("Backup belongs to a different instance or layout.");
                Guid manifestIdentity;
                // ValidateCall must return the call unchanged, so a call in any other form than
                // the one it yields is refused.
                if(!Guid.TryParse(manifest.Identity, out manifestIdentity) || manifestIdentity==Guid.Empty || ServerIdentity.ValidateCall(manifest.Call)!=manifest.Call)
                    throw new InvalidDataException("Backup source identity is invalid.");
                if(migration && manifest.Format!=2)throw new InvalidDataException("This older backup supports same-instance restore only. Create a new migration-capable backup on the source node.");
                Version writer;
                if(!Version.TryParse(manifest.Version,out writer)||writer.Major!=6||writer.Minor!=6||writer>typeof(InstanceBackup).Assembly.GetName().Version)throw new InvalidDataException("Backup requires a newer or unsupported application version.");
                // Targets are compared ignoring case, so two entries that would land on the same
                // live file are caught; entry names are compared exactly.
                var targets=new HashSet<string>(StringComparer.OrdinalIgnoreCase); var entries=new HashSet<string>(StringComparer.Ordinal); long total=0;
                foreach(var file in manifest.Files){
                    // Each entry needs a non-negative size within the file cap, a 64-digit
                    // uppercase hex hash, an entry named files/ plus five digits, and a unique
                    // name and target; Target also applies its path and type rules.
                    if(file==null||file.Bytes<0||file.Bytes>MaximumFile||file.Hash==null||!Regex.IsMatch(file.Hash,"^[A-F0-9]{64}$")||file.Entry==null||!Regex.IsMatch(file.Entry,"^files/[0-9]{5}$")||!entries.Add(file.Entry)||!targets.Add(Target(paths,file)))throw new InvalidDataException("Invalid or duplicate backup component.");
                    total+=file.Bytes;if(total>MaximumArchive)throw new InvalidDataException("Backup exceeds archive size limit.");
                    // The uncompressed length in the ZIP header must equal Bytes. The copy below
                    // also uses Bytes as its limit, so a stream yielding more than the header
                    // claims throws.
                    var source=zip.GetEntry(file.Entry);if(source==null||source.Length!=file.Bytes)throw new InvalidDataException("Backup component size mismatch.");
                    var output=Path.Combine(stage,file.Entry.Replace('/','\\'));Directory.CreateDirectory(Path.GetDirectoryName(output));
                    using(var s=source.Open())using(var f=new FileStream(output,FileMode.CreateNew,FileAccess.Write,FileShare.None))CopyStream(s,f,cancel,file.Bytes);
                    // The hash is taken over the extracted file, not the compressed data.
                    if(Hash(output)!=file.Hash)throw new InvalidDataException("Backup component checksum mismatch.");
                }
                // The only extra entry allowed is manifest.json, read earlier, and no name may
                // repeat: a manifest listing 12 files needs exactly 13 entries.
                if(zip.Entries.Count!=manifest.Files.Count+1||zip.Entries.Select(e=>e.FullName).Distinct(StringComparer.Ordinal).Count()!=zip.Entries.Count)throw new InvalidDataException("Unexpected or duplicate ZIP entries.");
                var config=manifest.Files.SingleOrDefault(f=>f.Area=="config"&&f.Relative=="ArcServerCfg.xml"); if(config==null)throw new InvalidDataException("Server configuration missing.");
                // The configuration staged from the archive must carry the same identity and call
                // as the manifest.
                var configFile=Path.Combine(stage,config.Entry.Replace('/','\\')); var backupIdentity=ServerIdentityStore.Read(configFile); if(backupIdentity==null||backupIdentity.Id!=manifestIdentity||backupIdentity.Call!=manifest.Call)throw new InvalidDataException("Configuration identity does not match backup.");
                var backupDocument=ServerIdentityStore.ReadDocument(configFile);
                // For a migration, the log policy entry is rebased before the database checks.
                if(migration)PrepareMigrationLogPolicy(paths,manifest,stage);
                // Both bindings are read from the backup's own configuration; a missing node
                // yields null, which ConnectionTarget rejects as a missing binding. Only format 1
                // uses them below.
                var backupUser=backupDocument.SelectSingleNode("/ArcServer/Configuration/LocalDbConnect")?.InnerText; var backupHistory=backupDocument.SelectSingleNode("/ArcServer/Configuration/DbConnect")?.InnerText;
                // Exactly one database is allowed without history and exactly two with it.
                var databases=manifest.Files.Where(f=>f.Area=="database").ToArray(); var expectedDatabases = manifest.History?2:1; if(databases.Length!=expectedDatabases)throw new InvalidDataException("Database inventory mismatch.");
                if(manifest.Format == 1){
                    // Format 1 has no recorded roles, so they are derived from the backup's
                    // connection strings resolved against this machine's DatabaseRoot, and the two
                    // must differ.
                    var userPath=ConnectionTarget(backupUser, paths); var historyPath=ConnectionTarget(backupHistory, paths);
                    if(string.Equals(userPath,historyPath,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Database roles overlap.");
                    // A database whose target is the user path is checked as the user role; any
                    // other must equal the history path, and only when History is set, and is
                    // checked as history.
                    foreach(var database in databases){var target=Target(paths,database);bool userRole=string.Equals(target,userPath,StringComparison.OrdinalIgnoreCase);if(!userRole&&(!manifest.History||!string.Equals(target,historyPath,StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("Unexpected database target.");VerifyDatabase(Path.Combine(stage,database.Entry.Replace('/','\\')),!userRole);} if(!databases.Any(f=>string.Equals(Target(paths,f),userPath,StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("User database missing.");
                }else{
                    // Both recorded names must be present and different, even when History is
                    // false and the history file was not captured.
                    if(string.IsNullOrWhiteSpace(manifest.UserDatabase)||string.IsNullOrWhiteSpace(manifest.HistoryDatabase)||string.Equals(manifest.UserDatabase,manifest.HistoryDatabase,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Portable database roles are invalid.");
                    var userDatabase=databases.SingleOrDefault(f=>string.Equals(f.Relative,manifest.UserDatabase,StringComparison.Ordinal)); var historyDatabase=databases.SingleOrDefault(f=>string.Equals(f.Relative,manifest.HistoryDatabase,StringComparison.Ordinal));
                    if(userDatabase==null || (manifest.History && historyDatabase==null) || (!manifest.History && historyDatabase!=null))throw new InvalidDataException("Portable database inventory mismatch.");
                    // Migration copies are modified and re-hashed by PrepareMigrationDatabase;
                    // same-instance copies are only verified.
                    if(migration){PrepareMigrationDatabase(Path.Combine(stage,userDatabase.Entry.Replace('/','\\')),userDatabase,false);if(historyDatabase!=null)PrepareMigrationDatabase(Path.Combine(stage,historyDatabase.Entry.Replace('/','\\')),historyDatabase,true);}else{VerifyDatabase(Path.Combine(stage,userDatabase.Entry.Replace('/','\\')),false);if(historyDatabase!=null)VerifyDatabase(Path.Combine(stage,historyDatabase.Entry.Replace('/','\\')),true);}
                    // A manifest with SecurityState true needs exactly one security file; one
                    // without it, or with it false, needs none.
                    var security=manifest.Files.Where(f=>f.Area=="security").ToArray();if(security.Length!=(manifest.SecurityState!=false?1:0))throw new InvalidDataException("Security state inventory mismatch.");
                    // The identity used here already passed the non-empty GUID check above.
                    if(security.Length==1)VerifySecurity(Path.Combine(stage,security[0].Entry.Replace('/','\\')),manifest.Identity);
                }
                // Format 1 archives get no security-state inventory check; their security entries
                // pass only the per-entry checks.
                return manifest;
            }
        }
        /// <summary>
        /// Finds the policy entry. If there is none and the source installation used the same
        /// folder for install and instance root, the config-area Libs/ArcServerLog4net.xml is
        /// relabelled as this machine's policy file, and the Target call throws if that mapping is
        /// not allowed. When RebaseStagedLogPolicy reports a change, size and hash are refreshed.
        /// </summary>
        static void PrepareMigrationLogPolicy(ServerDataPaths paths, BackupManifest manifest, string stage){
            var policy=manifest.Files.SingleOrDefault(f=>f.Area=="policy");
            if(policy==null&&!string.IsNullOrEmpty(manifest.Installation)&&
                string.Equals(manifest.Installation,manifest.InstanceRoot,StringComparison.OrdinalIgnoreCase)){
                policy=manifest.Files.SingleOrDefault(f=>f.Area=="config"&&
                    string.Equals(f.Relative,"Libs/ArcServerLog4net.xml",StringComparison.OrdinalIgnoreCase));
                if(policy!=null){
                    policy.Area="policy";policy.Relative=Path.GetFileName(paths.LogPolicyPath);Target(paths,policy);
                }
            }
            if(policy==null)return;
            var file=Path.Combine(stage,policy.Entry.Replace('/','\\'));
            if(ServerDataBinding.RebaseStagedLogPolicy(paths,file)){policy.Bytes=new FileInfo(file).Length;policy.Hash=Hash(file);}
        }
        /// <summary>
        /// Length is the entry's uncompressed size, so an oversized manifest is refused before it
        /// is read. The manifest must list between 1 and 10000 files.
        /// </summary>
        static BackupManifest ReadManifest(ZipArchive zip){var entry=zip.GetEntry("manifest.json");if(entry==null||entry.Length>2*1024*1024)throw new InvalidDataException("Backup manifest missing or too large.");BackupManifest manifest;using(var reader=new StreamReader(entry.Open()))manifest=Serializer().Deserialize<BackupManifest>(reader.ReadToEnd());if(manifest==null||manifest.Files==null||manifest.Files.Count==0||manifest.Files.Count>10000)throw new InvalidDataException("Backup manifest is invalid.");return manifest;}
        /// <summary>
        /// Same resolution and checks as DatabasePath, except that the file need not exist and an
        /// empty binding throws InvalidDataException.
        /// </summary>
        static string ConnectionTarget(string connection,ServerDataPaths paths){if(string.IsNullOrWhiteSpace(connection))throw new InvalidDataException("Database binding missing from backup.");var source=new SqliteConnectionStringBuilder(connection).DataSource;if(string.IsNullOrWhiteSpace(source)||source==":memory:")throw new InvalidDataException("Invalid database binding.");var file=Path.GetFullPath(Path.IsPathRooted(source)?source:Path.Combine(paths.DatabaseRoot,source));RequireUnder(file,paths.DatabaseRoot);RejectLinks(file);return file;}
        /// <summary>
        /// A missing file is skipped. The first column of wal_checkpoint(TRUNCATE) is the busy
        /// flag, and any non-zero value refuses. The sidecar test runs after this connection has
        /// closed, and the final FileShare.None open fails if any other handle still holds the
        /// database.
        /// </summary>
        static void Checkpoint(string target){if(!File.Exists(target))return;using(var c=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=target,Mode=SqliteOpenMode.ReadWrite,Pooling=false}.ToString())) using(var q=c.CreateCommand()){c.Open();q.CommandText="PRAGMA wal_checkpoint(TRUNCATE)";using(var reader=q.ExecuteReader()){if(!reader.Read()||reader.GetInt32(0)!=0)throw new IOException("Database still busy; restore refused.");}}foreach(var sidecar in new[]{target+"-wal",target+"-shm"})if(File.Exists(sidecar))throw new IOException("Database sidecar still present; close external database tools before restoring.");using(var check=new FileStream(target,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){}}

        public static void CheckRestoreAccess(ServerDataPaths paths,BackupManifest manifest){
            // The maintenance folder is probed along with the parent folder of every target.
            RequireNoRestore(paths); var directories=new HashSet<string>(StringComparer.OrdinalIgnoreCase){ Control(paths) };
            foreach(var file in manifest.Files){var target=Target(paths,file);directories.Add(Path.GetDirectoryName(target));
                // Opening read-write while sharing read, write and delete proves write access
                // without locking out other users of the file.
                if(File.Exists(target)){using(new FileStream(target,FileMode.Open,FileAccess.ReadWrite,FileShare.Read|FileShare.Write|FileShare.Delete)){}}
            }
            foreach(var directory in directories){
                // Walks up to the nearest existing ancestor. If C:\D\a\b is missing but C:\D
                // exists, the probe is written in C:\D, where the missing folders would be
                // created.
                var existing=directory; while(!Directory.Exists(existing)) existing=Path.GetDirectoryName(existing);
                RejectLinks(existing);
                var probe=Path.Combine(existing,".arc-restore-access-"+Guid.NewGuid().ToString("N")+".tmp");
                // The probe is created with CreateNew, flushed to disk and always deleted in the
                // finally block.
                try{using(var f=new FileStream(probe,FileMode.CreateNew,FileAccess.Write,FileShare.None)){f.Flush(true);}}
                finally{if(File.Exists(probe))File.Delete(probe);}
            }
        }
        /// <summary>
        /// The default overload always includes the write-access probes.
        /// </summary>
        public static void CheckMigrationDestination(ServerDataPaths paths,ServerIdentity destination,BackupManifest manifest){CheckMigrationDestination(paths,destination,manifest,true);}
        public static void CheckMigrationDestination(ServerDataPaths paths,ServerIdentity destination,BackupManifest manifest,bool requireWriteAccess){
            // Requires the ProgramData layout and a destination identity different from the
            // backup's; same-identity archives must go through Restore.
            if(!paths.UsesProgramData)throw new InvalidDataException("Machine migration requires a fresh ProgramData installation.");
            Guid source; if(destination==null||!Guid.TryParse(manifest.Identity,out source)||source==Guid.Empty)throw new InvalidDataException("Migration identities are invalid.");
            if(destination.Id==source)throw new InvalidDataException("This backup belongs to the current identity; use same-instance restore.");
            ServerDataBinding.RequireMigrationDestination(paths,destination.Call,destination.Id);
            var document=ServerIdentityStore.ReadDocument(Path.Combine(paths.ConfigRoot,"ArcServerCfg.xml"));
            var confirmed=ServerIdentityStore.Read(Path.Combine(paths.ConfigRoot,"ArcServerCfg.xml"));
            // The configuration is read from disk again, and its identity must still equal the
            // destination identity passed in.
            if(confirmed==null || confirmed.Id!=destination.Id || confirmed.Call!=destination.Call)throw new InvalidDataException("The destination identity changed during migration review.");
            var user=DatabasePath(document.SelectSingleNode("/ArcServer/Configuration/LocalDbConnect")?.InnerText, paths);
            var history=DatabasePath(document.SelectSingleNode("/ArcServer/Configuration/DbConnect")?.InnerText, paths);
            // Both databases must exist, and the user database's User and SavedDxFilter tables
            // must be empty; a missing table counts as zero rows.
            if(CountRows(user,new[]{"User","SavedDxFilter"})!=0)throw new InvalidDataException("Migration import requires a fresh destination with an empty user database.");
            // The space check runs even when the write probes are skipped.
            if(requireWriteAccess)CheckRestoreAccess(paths,manifest); CheckMigrationSpace(paths,manifest);
        }
        /// <summary>
        /// The installation drive must hold the imported bytes, the current size of every existing
        /// target and a 256 MiB margin: 3 GiB imported plus 1 GiB current needs 4.25 GiB. checked
        /// turns an overflowing sum into an OverflowException.
        /// </summary>
        static void CheckMigrationSpace(ServerDataPaths paths,BackupManifest manifest){
            var imported=manifest.Files.Sum(f=>f.Bytes);var current=manifest.Files.Select(f=>Target(paths,f)).Where(File.Exists).Sum(f=>new FileInfo(f).Length);
            long required=checked(imported+current+256L*1024*1024);if(new DriveInfo(Path.GetPathRoot(Control(paths))).AvailableFreeSpace<required)throw new IOException("Insufficient free space on the installation drive for verified migration staging and recovery copies.");
            // Targets are grouped by drive, and each drive must have room for its largest file
            // plus 256 MiB, since a file is replaced through a full temporary copy beside it.
            foreach(var targetGroup in manifest.Files.GroupBy(f=>Path.GetPathRoot(Target(paths,f)),StringComparer.OrdinalIgnoreCase)){
                var largest=targetGroup.Max(f=>f.Bytes);
                if(new DriveInfo(targetGroup.Key).AvailableFreeSpace<largest+256L*1024*1024)throw new IOException("Insufficient free space on the destination data drive for atomic migration publication.");
            }
        }
        /// <summary>
        /// Table existence is tested with a bound parameter, and the name is then bracket-quoted
        /// with any ']' doubled for the count query.
        /// </summary>
        static long CountRows(string file,IEnumerable<string> tables){long total=0;using(var c=SqliteStore.OpenReadOnly(new SqliteConnectionStringBuilder{DataSource=file}.ToString())) foreach(var table in tables){using(var exists=c.CreateCommand()){exists.CommandText="SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$name";exists.Parameters.AddWithValue("$name",table);if(Convert.ToInt32(exists.ExecuteScalar())==0)continue;}using(var q=c.CreateCommand()){q.CommandText="SELECT COUNT(*) FROM ["+table.Replace("]","]]")+"]";total+=Convert.ToInt64(q.ExecuteScalar());}}return total;}

        public static string Restore(ServerDataPaths paths,ServerIdentity identity,string archive,Action<int> afterReplace=null){
            // The recovery folder under the maintenance directory receives the extracted archive
            // in "incoming" and, later, the saved originals in "previous".
            RequireNoRestore(paths);string control=Control(paths);RejectLinks(control);Directory.CreateDirectory(control);
            var recovery=Path.Combine(control,"backup-restore-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(recovery);
            var manifest=Inspect(paths,identity,archive,Path.Combine(recovery,"incoming"),CancellationToken.None);
            var document=ServerIdentityStore.ReadDocument(Path.Combine(paths.ConfigRoot,"ArcServerCfg.xml"));
            var user=ConnectionTarget(document.SelectSingleNode("/ArcServer/Configuration/LocalDbConnect")?.InnerText, paths);var history=ConnectionTarget(document.SelectSingleNode("/ArcServer/Configuration/DbConnect")?.InnerText, paths);
            var backupConfig=manifest.Files.Single(f=>f.Area=="config"&&f.Relative=="ArcServerCfg.xml");
            var backupDocument=ServerIdentityStore.ReadDocument(Path.Combine(recovery,"incoming",backupConfig.Entry.Replace('/','\\')));
            // Both current bindings must resolve to the same files as the backup's bindings;
            // otherwise the restore would write databases to paths the configuration no longer
            // uses.
            if(!string.Equals(ConnectionTarget(backupDocument.SelectSingleNode("/ArcServer/Configuration/LocalDbConnect")?.InnerText, paths),user,StringComparison.OrdinalIgnoreCase)||!string.Equals(ConnectionTarget(backupDocument.SelectSingleNode("/ArcServer/Configuration/DbConnect")?.InnerText, paths),history,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Database bindings changed since backup; initial restore requires the same layout.");
            // Each database entry must land on the current user or history file.
            foreach(var database in manifest.Files.Where(f=>f.Area=="database"))if(!string.Equals(Target(paths,database),user,StringComparison.OrdinalIgnoreCase)&&!string.Equals(Target(paths,database),history,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Database location changed since backup; restore refused.");
            // When the backup lacks history and no live history file exists, a fresh one is
            // created as an extra entry numbered from the file count: with 7 entries it is built
            // as files/00007.sqlite, renamed to files/00007 and listed with its size and hash.
            if(!manifest.History && !File.Exists(history)){var target=Path.Combine(recovery,"incoming","files",manifest.Files.Count.ToString("D5"));FreshDatabaseCreation.Ensure(new SqliteConnectionStringBuilder{DataSource=target+".sqlite"}.ToString(),Path.GetDirectoryName(target),true,null);File.Move(target+".sqlite",target);manifest.Files.Add(new BackupFile{Area="database",Relative=history.Substring(paths.DatabaseRoot.Length+1).Replace('\\','/'),Entry="files/"+manifest.Files.Count.ToString("D5"),Bytes=new FileInfo(target).Length,Hash=Hash(target),Existed=true});}
            // Every live database and security target is checkpointed and checked for other
            // handles before anything is replaced; missing files are skipped by Checkpoint.
            foreach(var database in manifest.Files.Where(f=>f.Area=="database"||f.Area=="security"))Checkpoint(Target(paths,database));
            // The returned recovery folder keeps the incoming copies and the saved originals.
            return PublishManifest(paths,manifest,recovery,afterReplace);
        }

        public static string Migrate(ServerDataPaths paths,ServerIdentity destination,string archive,Func<IEnumerable<int>,string> portValidator=null,Action<int> afterReplace=null){
            // Format and free space are checked from the manifest alone before anything is
            // extracted.
            RequireNoRestore(paths);RejectLinks(archive);using(var zip=ZipFile.OpenRead(archive)){var probe=ReadManifest(zip);if(probe.Format != 2)throw new InvalidDataException("This older backup supports same-instance restore only.");CheckMigrationSpace(paths,probe);}
            string control=Control(paths);RejectLinks(control);Directory.CreateDirectory(control);
            // published marks the hand-off to PublishManifest: before it, any failure deletes the
            // recovery folder; after it, PublishManifest's own Recover handles rollback and the
            // folder stays.
            var recovery=Path.Combine(control,"backup-migration-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(recovery);bool published=false;
            try{
                var manifest=InspectMigration(paths,archive,Path.Combine(recovery,"incoming"),CancellationToken.None);CheckMigrationDestination(paths,destination,manifest);
                var document=ServerIdentityStore.ReadDocument(Path.Combine(paths.ConfigRoot,"ArcServerCfg.xml"));
                var user=ConnectionTarget(document.SelectSingleNode("/ArcServer/Configuration/LocalDbConnect")?.InnerText, paths);
                var history=ConnectionTarget(document.SelectSingleNode("/ArcServer/Configuration/DbConnect")?.InnerText, paths);
                // Database entries are re-pointed from the source machine's names to this
                // machine's current bindings.
                manifest.Files.Single(f=>f.Area=="database"&&f.Relative==manifest.UserDatabase).Relative=RelativeDatabase(paths,user);
                var imported=manifest.Files.SingleOrDefault(f=>f.Area=="database"&&f.Relative==manifest.HistoryDatabase);
                if(imported!=null)imported.Relative=RelativeDatabase(paths,history);
                else{var temp=Path.Combine(recovery,"incoming","files",manifest.Files.Count.ToString("D5"));var final=Path.Combine(control,"mh-"+Guid.NewGuid().ToString("N").Substring(0,12)+".sqlite");try{FreshDatabaseCreation.Ensure(new SqliteConnectionStringBuilder{DataSource=final}.ToString(),control,true,null);File.Move(final,temp);}finally{foreach(var sidecar in new[]{final,final+"-wal",final+"-shm"})if(File.Exists(sidecar))File.Delete(sidecar);}manifest.Files.Add(new BackupFile{Area="database",Relative=RelativeDatabase(paths,history),Entry="files/"+manifest.Files.Count.ToString("D5"),Bytes=new FileInfo(temp).Length,Hash=Hash(temp),Existed=true});}
                // Only Data Source is replaced in each binding; other connection options from the
                // source configuration are kept.
                var configEntry=manifest.Files.Single(f=>f.Area=="config"&&f.Relative=="ArcServerCfg.xml");var configFile=Path.Combine(recovery,"incoming",configEntry.Entry.Replace('/','\\'));var replacement=ServerIdentityStore.ReadDocument(configFile);RewriteConnection(replacement,"LocalDbConnect",user);RewriteConnection(replacement,"DbConnect",history);
                if(portValidator != null){
                    // The validator receives the enabled listener ports from the imported
                    // configuration, and any non-null result is treated as a conflict message.
                    var conflict=portValidator(EnabledServerPorts(replacement));
                    if(conflict != null)throw new InvalidDataException("Imported listener configuration conflicts with this computer. "+conflict);
                }
                // The configuration changed on disk, so its size and hash are refreshed for the
                // hash check made after publishing.
                replacement.Save(configFile);configEntry.Bytes=new FileInfo(configFile).Length;configEntry.Hash=Hash(configFile);
                // The live databases are checkpointed before replacement; the security file is
                // checked only when present.
                Checkpoint(user);Checkpoint(history);var security=Path.Combine(paths.InstanceRoot,"Security","SecurityState.sqlite");if(File.Exists(security))Checkpoint(security);
                published=true;return PublishManifest(paths,manifest,recovery,afterReplace);
            }catch{if(!published)try{if(Directory.Exists(recovery))Directory.Delete(recovery,true);}catch{}throw;}
        }
        /// <summary>
        /// A lazy iterator: an incomplete device element throws only when enumeration reaches it.
        /// It yields the ports of enabled devices that RbnFeedEndpoint.Kind classifies as None.
        /// </summary>
        public static IEnumerable<int> EnabledServerPorts(XmlDocument document){
            foreach(XmlElement device in document.SelectNodes("/ArcServer/IoDevices/Server/List/ServerIoDevice")){
                bool enabled;int port;
                if(device["Enabled"]==null||device["Port"]==null||!bool.TryParse(device["Enabled"].InnerText,out enabled)||!int.TryParse(device["Port"].InnerText,out port))throw new InvalidDataException("Imported listener configuration is incomplete.");
                var address=device["IpAddress"]==null?null:device["IpAddress"].InnerText;
                if(enabled && RbnFeedEndpoint.Kind(address,port)==RbnFeedKind.None)yield return port;
            }
        }
        /// <summary>
        /// Throws when the node is missing; otherwise the binding is rebuilt with the new Data
        /// Source.
        /// </summary>
        static void RewriteConnection(XmlDocument document,string field,string destination){var node=document.SelectSingleNode("/ArcServer/Configuration/"+field);if(node==null)throw new InvalidDataException("Backup database binding is incomplete.");var builder=new SqliteConnectionStringBuilder(node.InnerText){DataSource=destination};node.InnerText=builder.ToString();}
        /// <summary>
        /// First copies each existing target into previous/NNNNN, flushes it, hashes it and
        /// re-hashes the live file, so a file changed during capture stops everything before any
        /// replacement. Targets that do not exist are recorded with Existed false, so Recover
        /// deletes them.
        /// </summary>
        static string PublishManifest(ServerDataPaths paths,BackupManifest manifest,string recovery,Action<int> afterReplace){
            var journal=new RestoreJournal{Format=1,Installation=paths.InstallRoot,InstanceRoot=paths.InstanceRoot,Recovery=recovery,Files=new List<BackupFile>()};
            Directory.CreateDirectory(Path.Combine(recovery,"previous"));
            foreach(var file in manifest.Files){var target=Target(paths,file);var old=new BackupFile{Area=file.Area,Relative=file.Relative,Entry="previous/"+journal.Files.Count.ToString("D5"),Existed=File.Exists(target)};
                if(old.Existed){var backup=Path.Combine(recovery,old.Entry.Replace('/','\\'));using(var source=new FileStream(target,FileMode.Open,FileAccess.Read,FileShare.Read))using(var output=new FileStream(backup,FileMode.CreateNew,FileAccess.Write,FileShare.None)){CopyStream(source,output,CancellationToken.None,MaximumFile);output.Flush(true);}old.Hash=Hash(backup);old.Bytes=new FileInfo(backup).Length;if(Hash(target)!=old.Hash)throw new IOException("Original files changed during restore capture; no replacement was made.");}
                journal.Files.Add(old);
            }
            // The journal is written only after every original is saved; from here on a crash
            // leaves enough for Recover.
            WriteJson(JournalPath(paths),journal);
            // Checksum both the captured original and its backup-owned previous copy before any
            // live file moves.  A write/flush/move/rollback failure on one file therefore cannot
            // leave an unjournaled mixed restore under normal process-level failures.
            try{
                // Files are replaced in manifest order, and each is re-hashed against the manifest
                // right after replacement. afterReplace gets the index of each finished file; an
                // exception from it also triggers Recover.
                for(int i=0;i<manifest.Files.Count;i++){
                    var file=manifest.Files[i];
                    Publish(Path.Combine(recovery,"incoming",file.Entry.Replace('/','\\')),Target(paths,file));
                    if(Hash(Target(paths,file))!=file.Hash)throw new IOException("Restored file verification failed.");
                    if(afterReplace!=null)afterReplace(i);
                }
                // Deleting the journal marks the restore as complete.
                File.Delete(JournalPath(paths));return recovery;
            }catch{Recover(paths);throw;}
        }
        /// <summary>
        /// Copies to a unique .restore sibling and flushes it to disk. It then swaps it in with
        /// File.Replace, deleting the .before-restore backup that Replace leaves, or moves it when
        /// no target exists; the finally block removes the temp file if it remains.
        /// </summary>
        static void Publish(string source,string target){RejectLinks(target);Directory.CreateDirectory(Path.GetDirectoryName(target));var tmp=target+"."+Guid.NewGuid().ToString("N")+".restore";try{File.Copy(source,tmp);using(var f=new FileStream(tmp,FileMode.Open,FileAccess.ReadWrite,FileShare.None))f.Flush(true);if(File.Exists(target)){var previous=target+"."+Guid.NewGuid().ToString("N")+".before-restore";File.Replace(tmp,target,previous);File.Delete(previous);}else File.Move(tmp,target);}finally{if(File.Exists(tmp))File.Delete(tmp);}}
        /// <summary>
        /// Returns false when there is no journal. Otherwise the journal must match this
        /// installation and instance, and its recovery folder must lie under the maintenance folder
        /// and contain no links.
        /// </summary>
        public static bool Recover(ServerDataPaths paths){string journalFile=JournalPath(paths);RejectLinks(journalFile);if(!File.Exists(journalFile))return false;var journal=ReadJson<RestoreJournal>(journalFile);if(journal==null||journal.Format!=1||journal.Files==null||journal.Files.Count>10000||!string.Equals(journal.Installation,paths.InstallRoot,StringComparison.OrdinalIgnoreCase)||!string.Equals(journal.InstanceRoot,paths.InstanceRoot,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Invalid restore recovery journal.");RequireUnder(journal.Recovery,Control(paths));RejectLinks(journal.Recovery);
            // Every saved original is hash-checked before anything is touched, so a damaged
            // recovery folder leaves all files and the journal as they are.
            var targets=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var f in journal.Files){if(f==null||!targets.Add(Target(paths,f))||f.Entry==null||!Regex.IsMatch(f.Entry,"^previous/[0-9]{5}$"))throw new InvalidDataException("Invalid recovery entry.");if(f.Existed&&Hash(Path.Combine(journal.Recovery,f.Entry.Replace('/','\\')))!=f.Hash)throw new InvalidDataException("Recovery checksum mismatch; original recovery material retained.");}
            // Refuses when a live database or security file has sidecars. Saved originals are
            // published back, and files that did not exist before are deleted.
            foreach(var f in journal.Files){var target=Target(paths,f);if((f.Area=="database"||f.Area=="security")&&(File.Exists(target+"-wal")||File.Exists(target+"-shm")))throw new IOException("Unexpected database sidecar during recovery; startup refused.");if(f.Existed)Publish(Path.Combine(journal.Recovery,f.Entry.Replace('/','\\')),target);else if(File.Exists(target))File.Delete(target);}
            // The journal is removed last, so an interrupted recovery is repeated on the next
            // call.
            File.Delete(journalFile);return true;}
    }
}
