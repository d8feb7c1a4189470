/*
 * Checks that a removed installation's retained data is consistent before a reinstall, and keeps a
 * shared, time-limited cache of prepared US and Canadian callsign data. RetainedInstance reads the
 * catalog record and pins the data folder to a fixed path under the common root. It then matches
 * the owner XML and the server configuration identity against that record and requires both
 * databases in a single format; program folders may hold only empty directories.
 * InstallerCallbookCache keeps generation-<guid> folders under its root, with current.txt naming
 * the active one. Choose reuses a fresh generation or asks the user, and Prepare, holding an
 * exclusive cache.lock, downloads, extracts, indexes, writes hashes to receipt.json, revalidates
 * and only then switches current.txt.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;
using ArcEngine.Callbook;

namespace Arc6Upgrade {
internal static class RetainedInstance {
  // Validates the retained data of a removed installation before it is reinstalled.
  internal static InstanceRecord Verify(string installation, string commonRoot) {
    // Every check below throws InvalidDataException with a message naming the mismatch rather than
    // returning false; the record is returned only after all of them pass.
    var record = InstanceCatalog.Read(installation);
    if(!record.Removed) throw new InvalidDataException("The instance was not recorded as removed. Review its installation state.");
    // StorageId must be uppercase letters and digits, optionally followed by one hyphen and a
    // second such part, and at most 32 characters long. For example "AB12-CD3" passes, while
    // "ab12" and "A-B-C" fail.
    if(string.IsNullOrEmpty(record.StorageId) || !Regex.IsMatch(record.StorageId, "^[A-Z0-9]+(?:-[A-Z0-9]+)?$") || record.StorageId.Length>32) throw new InvalidDataException("The retained data folder identity is invalid.");
    // The expected folder is rebuilt from the full common root and compared with DataRoot ignoring
    // case, so a record pointing anywhere else, even a sibling folder, is refused.
    var expected=Path.Combine(Path.GetFullPath(commonRoot), "AR-Cluster", "Instances", record.StorageId);
    if(!string.Equals(expected, record.DataRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Retained data is outside its owned instance folder.");
    // Any file left in the program folder makes RequireEmptyPrograms throw before the retained
    // data is read.
    InstanceCatalog.RejectLinks(record.DataRoot); RequireEmptyPrograms(record.Installation);
    var owner=ReadXml(Path.Combine(record.DataRoot, "Arc6DataOwner.xml"), 8192).DocumentElement; Guid migration;
    // The owner element must have the expected name and version "1", an instanceId equal to
    // StorageId, and an installRoot equal to the installation ignoring case. Its migrationId must
    // parse as a GUID whose lowercase hyphenated "D" form equals StorageOwner exactly.
    if(owner==null || owner.Name!="Arc6DataOwner" || owner.GetAttribute("version")!="1" || owner.GetAttribute("instanceId")!=record.StorageId || !string.Equals(owner.GetAttribute("installRoot"), record.Installation, StringComparison.OrdinalIgnoreCase) || !Guid.TryParse(owner.GetAttribute("migrationId"), out migration) || migration.ToString("D")!=record.StorageOwner) throw new InvalidDataException("The retained data owner does not match the removed installation.");
    var cfg=ReadXml(Path.Combine(record.DataRoot, "Config", "ArcServerCfg.xml"), 4194304); var identity=cfg.SelectSingleNode("/ArcServer/ServerIdentity"); Guid recordedIdentity;
    // ServerIdentity needs both Call and Id children. Id is compared as a GUID, not as text, with
    // ServerIdentityId, or with the record's Id when ServerIdentityId is null.
    if(identity==null || identity["Call"]==null || identity["Id"]==null || !Guid.TryParse(identity["Id"].InnerText, out recordedIdentity) || recordedIdentity!=Guid.Parse(record.ServerIdentityId ?? record.Id)) throw new InvalidDataException("The retained configuration identity does not match its ownership record.");
    var db=Path.Combine(record.DataRoot, "Database"); InstanceCatalog.RejectLinks(db);
    // A format counts as present if either of its two database files exists.
    bool sqlite=File.Exists(Path.Combine(db, "ArClusterDb.sqlite")) || File.Exists(Path.Combine(db, "ArClusterLocalDb.sqlite"));
    bool sdf=File.Exists(Path.Combine(db, "ArClusterDb.sdf")) || File.Exists(Path.Combine(db, "ArClusterLocalDb.sdf"));
    if(sqlite && sdf) throw new InvalidDataException("Retained database formats are mixed; review the recovery state before reinstalling.");
    // When neither format has a file, ".sdf" is chosen and the loop below then fails on the
    // missing file.
    var extension=sqlite ? ".sqlite" : ".sdf";
    // Both files of the chosen format must exist, and a zero-length file is treated the same as a
    // missing one.
    foreach(var stem in new[]{"ArClusterDb", "ArClusterLocalDb"}) { var path=Path.Combine(db, stem+extension); InstanceCatalog.RejectLinks(path); if(!File.Exists(path) || new FileInfo(path).Length==0) throw new InvalidDataException("A retained database is missing or empty; no empty replacement will be created by reinstall."); }
    return record;
  }
  /// <summary>
  /// Applies the same id and path rules as Verify but returns false instead of throwing. It returns
  /// true only when nothing, neither folder nor file, exists at the recorded data path;
  /// RequireEmptyPrograms can still throw.
  /// </summary>
  internal static bool CanStartFresh(string installation, string commonRoot) {
    var record=InstanceCatalog.Read(installation);
    if(!record.Removed || string.IsNullOrEmpty(record.StorageId) || !Regex.IsMatch(record.StorageId, "^[A-Z0-9]+(?:-[A-Z0-9]+)?$") || record.StorageId.Length>32) return false;
    var expected=Path.Combine(Path.GetFullPath(commonRoot), "AR-Cluster", "Instances", record.StorageId);
    if(!string.Equals(expected, record.DataRoot, StringComparison.OrdinalIgnoreCase)) return false;
    InstanceCatalog.RejectLinks(record.DataRoot); RequireEmptyPrograms(installation);
    return !Directory.Exists(record.DataRoot) && !File.Exists(record.DataRoot);
  }
  /// <summary>
  /// Removes the program tree only after RequireEmptyPrograms has confirmed it holds no files; a
  /// missing installation is left as it is.
  /// </summary>
  internal static void DeleteEmptyPrograms(string installation) {
    RequireEmptyPrograms(installation); if(!Directory.Exists(installation)) return;
    var directories=new System.Collections.Generic.List<string>(); var pending=new System.Collections.Generic.Stack<string>(); pending.Push(installation);
    // The stack walk collects every directory, including the installation folder itself.
    while(pending.Count>0) { var current=pending.Pop(); InstanceCatalog.RejectLinks(current); directories.Add(current); foreach(var child in Directory.GetDirectories(current)) pending.Push(child); }
    // A child path is always longer than its parent's, so sorting longest first deletes children
    // before parents. Non-recursive Directory.Delete then succeeds bottom-up, and it throws if a
    // file has appeared meanwhile.
    directories.Sort((a,b)=>b.Length.CompareTo(a.Length));
    foreach(var directory in directories) { InstanceCatalog.RejectLinks(directory); Directory.Delete(directory, false); }
  }
  /// <summary>
  /// Returns quietly when the path does not exist. It throws when the path is a file or when any
  /// file exists anywhere below it; empty subfolders are allowed.
  /// </summary>
  internal static void RequireEmptyPrograms(string installation) {
    InstanceCatalog.RejectLinks(installation); if(File.Exists(installation)) throw new InvalidDataException("The selected program path is a file.");
    if(!Directory.Exists(installation)) return;
    var pending=new System.Collections.Generic.Stack<string>(); pending.Push(installation);
    while(pending.Count!=0) {
      var directory=pending.Pop(); InstanceCatalog.RejectLinks(directory);
      // Every entry that is not a directory counts as a remaining program file.
      foreach(var path in Directory.GetFileSystemEntries(directory)) { InstanceCatalog.RejectLinks(path); if(Directory.Exists(path)) pending.Push(path); else throw new InvalidDataException("Program files remain in this removed installation. Review them before reinstalling."); }
    }
  }
  // XXE is disabled and the load is size bounded before it is trusted.
  private static XmlDocument ReadXml(string path, int maximum) {
    // The length in bytes is checked before the reader opens, so an oversized file is refused
    // without being parsed; MaxCharactersInDocument bounds the parse itself as well.
    InstanceCatalog.RejectLinks(path); if(new FileInfo(path).Length>maximum) throw new InvalidDataException("Retained identity metadata is too large.");
    var document=new XmlDocument {XmlResolver=null}; using(var reader=XmlReader.Create(path, new XmlReaderSettings {DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=maximum}))document.Load(reader); return document;
  }
}

/// <summary>
/// Shape of receipt.json: Format is 1, FetchedAtUtc is when downloading began, and Files maps each
/// cache file name to its hex SHA-256.
/// </summary>
internal sealed class CallbookCacheReceipt {
  public int Format { get; set; } public DateTime FetchedAtUtc { get; set; } public string FccUrl { get; set; } public string VeUrl { get; set; } public System.Collections.Generic.Dictionary<string,string> Files { get; set; }
}
internal static class InstallerCallbookCache {
  /// <summary>
  /// The exact set of files a generation's prepared folder must hold; a receipt's keys must equal
  /// this set.
  /// </summary>
  internal static readonly string[] Names={"HD.dat","AM.dat","EN.dat","FCC_a.idx","FCC_n.idx","FCC_k.idx","FCC_w.idx","amateur.txt","amateur.idx","index-format.txt"};
  private static readonly JavaScriptSerializer Json=new JavaScriptSerializer();
  /// <summary>
  /// The cache lives under CommonApplicationData, so every installer on the PC finds the same
  /// generations.
  /// </summary>
  internal static string Root { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AR-Cluster","SetupCache","Callbooks"); } }
  /// <summary>
  /// The timestamp must be of UTC kind and not in the future relative to now, and less than seven
  /// days old. A generation fetched at hour 0 stays fresh until just before hour 168.
  /// </summary>
  internal static bool Fresh(DateTime fetched, DateTime now) { return fetched.Kind==DateTimeKind.Utc && now>=fetched && (now-fetched)<TimeSpan.FromDays(7); }
  /// <summary>
  /// Produces 64 uppercase hex characters with the separators removed, matching the form stored in
  /// the receipt.
  /// </summary>
  internal static string Hash(string path) { using(var stream=File.OpenRead(path))using(var sha=System.Security.Cryptography.SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-",""); }
  /// <summary>
  /// Common I/O, parse and validation failures make this return false, so a damaged or stale
  /// generation is simply not reused.
  /// </summary>
  internal static bool ValidateGeneration(string directory, DateTime now) {
    try {
      InstanceCatalog.RejectLinks(directory);
      // The receipt is capped at 16384 bytes before it is deserialized.
      var receiptPath=Path.Combine(directory,"receipt.json"); if(new FileInfo(receiptPath).Length>16384) return false;
      var receipt=Json.Deserialize<CallbookCacheReceipt>(File.ReadAllText(receiptPath));
      // The format, age and both source addresses must match exactly, and the file-name set is
      // compared ordinally, so a name differing only in case fails.
      if(receipt==null || receipt.Format!=1 || !Fresh(receipt.FetchedAtUtc,now) || receipt.FccUrl!="https://data.fcc.gov/download/pub/uls/complete/l_amat.zip" || receipt.VeUrl!="https://apc-cap.ic.gc.ca/datafiles/amateur.zip" || receipt.Files==null || !new System.Collections.Generic.HashSet<string>(receipt.Files.Keys,StringComparer.Ordinal).SetEquals(Names)) return false;
      // Each prepared file is hashed again and compared ordinally with the receipt, so any later
      // change to a file invalidates the generation.
      var data=Path.Combine(directory,"prepared"); foreach(var name in Names) if(!File.Exists(Path.Combine(data,name)) || !string.Equals(Hash(Path.Combine(data,name)), receipt.Files[name], StringComparison.Ordinal)) return false;
      CallbookFileActivation.Validate(data); return true;
    } catch(InvalidDataException){return false;} catch(IOException){return false;} catch(UnauthorizedAccessException){return false;} catch(ArgumentException){return false;} catch(InvalidOperationException){return false;}
  }
  internal static string ReadFresh(string root, DateTime now) {
    // current.txt is capped at 128 bytes and must contain a single generation folder name.
    InstanceCatalog.RejectLinks(root); var current=Path.Combine(root,"current.txt"); if(!File.Exists(current) || new FileInfo(current).Length>128) return null;
    var name=File.ReadAllText(current).Trim(); Guid id;
    // Substring(11) skips the 11-character "generation-" prefix; the rest must be a 32-digit "N"
    // GUID, which keeps the name inside the root.
    if(!name.StartsWith("generation-", StringComparison.Ordinal) || !Guid.TryParseExact(name.Substring(11), "N", out id)) return null;
    var directory=Path.Combine(root,name); return ValidateGeneration(directory,now)?directory:null;
  }
  // Prepared indexes are a committed, reusable installation input. Paths from
  // setup state remain untrusted: the directory must be a direct child of the
  // installer-owned cache root and still pass the full freshness/index receipt.
  internal static string ValidateSelection(string directory) {
    if(string.IsNullOrEmpty(directory)) return null; var full=Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
    if(!string.Equals(Path.GetDirectoryName(full),Path.GetFullPath(Root),StringComparison.OrdinalIgnoreCase) || !ValidateGeneration(full,DateTime.UtcNow)) throw new InvalidDataException("The selected callsign cache is incomplete or more than seven days old. Configure the installation again.");
    return Path.Combine(full,"prepared");
  }
  /// <summary>
  /// Creates the root and reuses a fresh generation without prompting. Otherwise Yes prepares new
  /// data, No returns null for prefix lookup only, and Cancel throws OperationCanceledException.
  /// </summary>
  internal static string Choose(IWin32Window owner) {
    InstanceCatalog.RejectLinks(Root); Directory.CreateDirectory(Root); InstanceCatalog.Permissions(Root,null,false);
    var ready=ReadFresh(Root,DateTime.UtcNow); if(ready!=null) return ready;
    var answer=MessageBox.Show(owner,"Download the FCC and Canadian callsign databases now?\r\n\r\nSetup will prepare callsign lookups and retain a shared cache on this PC for seven days. Additional clean installations can reuse it. Internet access is required.\r\n\r\nYes: download and prepare the data.\r\nNo: continue with prefix lookup only and automatic callsign downloads disabled. You can enable updates later in AR-Cluster Setup.\r\nCancel: return to the installer.","US / Canadian Callsign Data",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question);
    if(answer==DialogResult.Cancel) throw new OperationCanceledException(); if(answer==DialogResult.No) return null;
    return PrepareWithProgress(owner);
  }
  private static string PrepareWithProgress(IWin32Window owner) {
    // Preparation starts in the Shown handler so the dialog is already visible. Prepare runs on a
    // pool thread and marshals status text back through BeginInvoke. The finally block closes the
    // form so ShowDialog returns, and any failure is rethrown on the caller's thread.
    string result=null; Exception failure=null; using(var cancellation=new CancellationTokenSource())
    using(var form=new Form {Text="Preparing Callsign Data", Width=620, Height=215, StartPosition=FormStartPosition.CenterParent, FormBorderStyle=FormBorderStyle.FixedDialog, MaximizeBox=false, MinimizeBox=false, ControlBox=false}) {
      var status=new Label {Dock=DockStyle.Top,Height=95,Padding=new Padding(16),Text="Preparing the shared callsign cache..."};
      var progress=new ProgressBar {Dock=DockStyle.Top,Height=22,Style=ProgressBarStyle.Marquee};
      var cancel=new Button {Text="Cancel",Width=100,Height=30};
      var layout=new TableLayoutPanel {Dock=DockStyle.Fill,Padding=new Padding(16),ColumnCount=1,RowCount=3}; layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); layout.RowStyles.Add(new RowStyle(SizeType.Percent,100)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      status.Dock=DockStyle.Fill;status.Padding=new Padding(0); var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,FlowDirection=FlowDirection.LeftToRight,Padding=new Padding(0,12,0,0)}; buttons.Controls.Add(cancel);
      layout.Controls.Add(status,0,0); layout.Controls.Add(progress,0,1); layout.Controls.Add(buttons,0,2);
      // Clicking only signals the token; Prepare stops at its next cancellation check, and
      // disabling the button prevents repeated clicks.
      cancel.Click+=delegate{cancellation.Cancel();cancel.Enabled=false;status.Text="Canceling; index processing may need a few seconds to finish...";};
      form.Controls.Add(layout);
      form.Shown+=async delegate {
        try { result=await Task.Run(()=>Prepare(Root,text=>form.BeginInvoke(new Action(()=>status.Text=text)),cancellation.Token)); }
        catch(Exception exc){failure=exc;}
        finally{form.Close();}
      };
      form.ShowDialog(owner);
    }
    if(failure!=null) throw failure; return result;
  }
  internal static string Prepare(string root, Action<string> progress, CancellationToken cancel) {
    // FileShare.None makes the lock exclusive across processes. An IOException is taken to mean
    // another installer holds it, so the loop waits 250 ms and retries until the token is
    // cancelled.
    FileStream @lock=null; while(@lock==null) { cancel.ThrowIfCancellationRequested(); try { @lock=new FileStream(Path.Combine(root,"cache.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); } catch(IOException){ progress("Another installer is preparing callsign data. Waiting..."); Task.Delay(250,cancel).GetAwaiter().GetResult(); } }
    using(@lock) {
      // Checking again after taking the lock reuses a generation that another installer finished
      // while this one was waiting.
      var ready=ReadFresh(root,DateTime.UtcNow); if(ready!=null) return ready;
      // Each attempt gets a new uniquely named folder, leaving the generation current.txt names
      // untouched.
      var generation=Path.Combine(root,"generation-"+Guid.NewGuid().ToString("N")); var data=Path.Combine(generation,"prepared"); Directory.CreateDirectory(data);
      // The fetch time is taken before downloading, so the seven-day age is counted from the
      // start.
      var fetched=DateTime.UtcNow; Download("https://data.fcc.gov/download/pub/uls/complete/l_amat.zip",Path.Combine(generation,"l_amat.zip"),progress,cancel); Download("https://apc-cap.ic.gc.ca/datafiles/amateur.zip",Path.Combine(generation,"amateur.zip"),progress,cancel);
      progress("Extracting the FCC and Canadian callsign records..."); Extract(Path.Combine(generation,"l_amat.zip"),new[]{"HD.dat","AM.dat","EN.dat"},data,cancel); Extract(Path.Combine(generation,"amateur.zip"),new[]{"amateur.txt"},data,cancel);
      progress("Building and validating callsign indexes..."); cancel.ThrowIfCancellationRequested(); CallbookFileActivation.PrepareIndexes(data); cancel.ThrowIfCancellationRequested();
      var receipt=new CallbookCacheReceipt {Format=1,FetchedAtUtc=fetched,FccUrl="https://data.fcc.gov/download/pub/uls/complete/l_amat.zip",VeUrl="https://apc-cap.ic.gc.ca/datafiles/amateur.zip",Files=System.Linq.Enumerable.ToDictionary(Names,n=>n,n=>Hash(Path.Combine(data,n)))};
      // The new generation must pass the same full validation used for reuse before it can become
      // current.
      File.WriteAllText(Path.Combine(generation,"receipt.json"),Json.Serialize(receipt)); if(!ValidateGeneration(generation,DateTime.UtcNow)) throw new InvalidDataException("Prepared callsign cache failed validation.");
      // The pointer is written to a uniquely named temporary file and then replaces or becomes
      // current.txt, so a reader sees either the old name or the complete new one.
      var current=Path.Combine(root,"current.txt"); var next=current+"."+Guid.NewGuid().ToString("N")+".tmp"; File.WriteAllText(next,Path.GetFileName(generation));
      if(File.Exists(current))File.Replace(next,current,null);else File.Move(next,current); return generation;
    }
  }
  private static void Download(string url, string file, Action<string> progress, CancellationToken cancel) {
    // The label reads FCC only for the FCC archive address; any other address is called Canadian.
    progress("Connecting to the "+(url=="https://data.fcc.gov/download/pub/uls/complete/l_amat.zip"?"FCC":"Canadian")+" callsign download service..."); ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
    using(var http=new System.Net.Http.HttpClient{Timeout=TimeSpan.FromMinutes(30)}) using(var response=http.GetAsync(url,System.Net.Http.HttpCompletionOption.ResponseHeadersRead,cancel).GetAwaiter().GetResult()) {
      // After any redirects, the final request address must still use https.
      response.EnsureSuccessStatusCode(); if(response.RequestMessage.RequestUri.Scheme!="https")throw new InvalidDataException("Callsign download must remain HTTPS.");
      // CreateNew makes the download fail rather than overwrite an existing archive.
      using(var input=response.Content.ReadAsStreamAsync().GetAwaiter().GetResult()) using(var output=new FileStream(file,FileMode.CreateNew,FileAccess.Write)) {
        long total=0;
        var buffer=new byte[65536]; var timer=System.Diagnostics.Stopwatch.StartNew(); long lastReport=-1; int read;
        // A report is sent when the 500 ms bucket changes; for example, at 1200 ms the bucket is
        // 2. The running total throws once it passes 1 GiB (1073741824 bytes).
        while((read=input.ReadAsync(buffer,0,buffer.Length,cancel).GetAwaiter().GetResult())!=0) { total+=read; if(total>1073741824)throw new InvalidDataException("Callsign archive exceeds one GiB."); output.Write(buffer,0,read); if(timer.ElapsedMilliseconds/500L!=lastReport){lastReport=timer.ElapsedMilliseconds/500L;progress("Downloading "+(url=="https://data.fcc.gov/download/pub/uls/complete/l_amat.zip"?"FCC":"Canadian")+" callsign data: "+(total/1048576).ToString()+" MiB received...");} }
        // An empty body fails, as does a body whose length differs from a declared Content-Length.
        if(total==0 || (response.Content.Headers.ContentLength.HasValue && total!=response.Content.Headers.ContentLength.Value)) throw new InvalidDataException("Incomplete callsign download.");
      }
    }
  }
  internal static void Extract(string archive, string[] names, string destination, CancellationToken cancel) {
    using(var zip=System.IO.Compression.ZipFile.OpenRead(archive)) foreach(var name in names) {
      // Each requested name must match exactly one entry ignoring case. The entry must be
      // non-empty and no larger than 3 GiB.
      var entries=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(zip.Entries,e=>string.Equals(e.FullName,name,StringComparison.OrdinalIgnoreCase))); if(entries.Length!=1 || entries[0].Length==0 || entries[0].Length>(long)3*1024*1024*1024)throw new InvalidDataException("Missing, duplicate or oversized callsign archive member: "+name);
      // Copying checks cancellation every 64 KiB block, and the bytes written must equal the
      // entry's declared Length exactly.
      using(var source=entries[0].Open()) using(var output=new FileStream(Path.Combine(destination,name),FileMode.CreateNew,FileAccess.Write)) { var buffer=new byte[65536]; long total=0; int read; while((read=source.Read(buffer,0,buffer.Length))!=0){cancel.ThrowIfCancellationRequested();total+=read;if(total>entries[0].Length)throw new InvalidDataException("Oversized extracted record file.");output.Write(buffer,0,read);} if(total!=entries[0].Length)throw new InvalidDataException("Incomplete extracted record file."); }
    }
  }
}
}
