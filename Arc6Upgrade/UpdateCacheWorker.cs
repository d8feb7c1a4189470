/*
 * Helper process that deletes an update cache after Setup finishes, but only when every file in it
 * is accounted for. Run resolves a copied kit back to its original, waits for the named Setup
 * process to exit, then calls Execute. Execute freezes the target list in a JSON journal beside
 * the cache before deleting anything, so an interrupted run resumes against the same set. Prepare
 * builds that list from the ownership proof, the completed installation registration and the kit
 * manifest. Any unknown file or folder, change of content or link makes the run throw, and Run
 * turns the exception into exit code 1 with the cache left in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Arc6Update;
namespace Arc6Upgrade {
 internal static class UpdateCacheWorker {
  /// <summary>
  /// Expects exactly three arguments: installation path, kit path and a positive Setup process id.
  /// Anything else exits with 1.
  /// </summary>
  [STAThread] private static int Main(string[] args) {int pid;if(args.Length!=3 || !int.TryParse(args[2],out pid) || pid<=0)return 1;return UpdateCacheRetirement.Run(args[0],args[1],pid);}
 }
 internal static class UpdateCacheRetirement {
  /// <summary>
  /// Same ancestor walk as the ownership check, without its requirement that the path already be in
  /// canonical form.
  /// </summary>
  private static void RejectLinks(string path) {for(var p=Path.GetFullPath(path);!string.IsNullOrEmpty(p);p=Path.GetDirectoryName(p)) if((File.Exists(p)||Directory.Exists(p))&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("Linked update retirement path.");}
  /// <summary>
  /// Iterative depth-first walk using a stack. Every directory is descended whatever the flag, and
  /// each entry is link-checked before its attributes are read. The root itself is never returned,
  /// and the order is unsorted.
  /// </summary>
  private static List<string> SafeEntries(string root,bool directories) {
   var output=new List<string>(); var stack=new Stack<string>(); RejectLinks(root); stack.Push(root);
   while(stack.Count!=0){var directory=stack.Pop();RejectLinks(directory); foreach(var item in System.IO.Directory.GetFileSystemEntries(directory)){RejectLinks(item);bool isDir=(File.GetAttributes(item)&FileAttributes.Directory)!=0;if(isDir)stack.Push(item);if(isDir==directories)output.Add(item);}}
   return output;
  }
  internal static void AssertRegistration(string installation,Version version) {
   // Maintenance data lives in a sibling folder named by appending ".ARC6-maintenance" to the
   // installation path.
   var root=installation+".ARC6-maintenance";RejectLinks(root);
   // Any of these pending markers means installation maintenance has not finished, so cleanup
   // waits.
   foreach(var name in new[]{"pending.json","registration-pending.json","removal-pending.json"})if(File.Exists(Path.Combine(root,name)))throw new InvalidDataException("Installation maintenance is incomplete; update cache retained.");
   // The record is capped at 1 MiB before it is read into memory.
   var instance=Path.Combine(root,"instance.json");RejectLinks(instance);if(new FileInfo(instance).Length>1048576)throw new InvalidDataException("Registration record is too large.");
   var record=new JavaScriptSerializer().Deserialize<Registration>(File.ReadAllText(instance));
   Version recorded;
   // Example: a record for 6.6.3 passes when the cache version is 6.6.2 and fails for 6.6.4.
   // ArcServer.exe's file version string must equal the recorded text exactly. sqlite3.dll must be
   // present and the SqlServerCe assembly absent.
   if(record==null || record.Format!=1 || record.Removed || !record.NativeMaintenance || !string.Equals(record.Installation,installation,StringComparison.OrdinalIgnoreCase) || !Version.TryParse(record.Version,out recorded) || recorded<version || FileVersionInfo.GetVersionInfo(Path.Combine(installation,"ArcServer.exe")).FileVersion!=record.Version || !File.Exists(Path.Combine(installation,"sqlite3.dll")) || File.Exists(Path.Combine(installation,"System.Data.SqlServerCe.dll"))) throw new InvalidDataException("Completed native registration required; update cache retained.");
   var setup=Path.Combine(root,"Setup","ARC6-Setup.exe");RejectLinks(setup);
   // The cached Setup copy must still hash to the installer hash stored in the registration.
   if(!string.Equals(UpdateCacheOwnership.Hash(setup),record.InstallerHash,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Cached native Setup changed; update cache retained.");
  }
  /// <summary>
  /// Returns the sorted full paths of every file that cleanup may delete, each of them verified.
  /// Throws if the cache holds anything else.
  /// </summary>
  internal static string[] Prepare(string cacheBase,string kit,string installation,string sid) {
   var receipt=UpdateCacheOwnership.Read(cacheBase,kit,installation,sid);
   AssertRegistration(receipt.Installation,receipt.Version); // registration is a hard boundary
   var manifestPath=Path.Combine(kit,"kit-manifest.csv");
   if(!File.Exists(manifestPath))throw new InvalidDataException("Downloaded kit manifest missing; cache retained.");
   var expected=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);var lines=File.ReadAllLines(manifestPath);
   // Requires the exact quoted header and at least one data row.
   if(lines.Length<2 || lines[0]!="\"Path\",\"Sha256\",\"Length\"")throw new InvalidDataException("Unsupported downloaded-kit manifest.");
   for(int i=1;i<lines.Length;i++){var m=Regex.Match(lines[i],"^\"([^\"]+)\",\"([0-9A-Fa-f]{64})\",\"([0-9]+)\"$");if(!m.Success)throw new InvalidDataException("Malformed downloaded-kit manifest row.");
    // Forward slashes become backslashes. Rooted paths, drive colons and any ".." segment are
    // refused before the path is combined.
    var relative=m.Groups[1].Value.Replace('/','\\');if(Path.IsPathRooted(relative)||relative.IndexOf(':')>=0||Array.IndexOf(relative.Split('\\'),"..")>=0)throw new InvalidDataException("Downloaded-kit manifest path escaped its root.");
    // The resolved path must stay under the kit folder and appear only once.
    var full=Path.GetFullPath(Path.Combine(kit,relative));RejectLinks(full);if(!full.StartsWith(kit+"\\",StringComparison.OrdinalIgnoreCase)||expected.ContainsKey(full))throw new InvalidDataException("Duplicate or foreign downloaded-kit manifest path.");long bytes;
    // A length too large for long fails TryParse and is refused. Each listed file must exist with
    // its stated length and hash.
    if(!long.TryParse(m.Groups[3].Value,out bytes)||!File.Exists(full)||new FileInfo(full).Length!=bytes||!string.Equals(UpdateCacheOwnership.Hash(full),m.Groups[2].Value,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Downloaded kit changed; cache retained.");
    expected[full]=m.Groups[2].Value;
   }
   // Kit metadata files outside the manifest are allowed only if present, and are hashed as they
   // are now.
   foreach(var name in new[]{"kit-manifest.csv","UPDATE-ORIGIN.xml","UPDATE-HANDOFF.txt",UpdateCacheOwnership.LocatorFileName}){var path=Path.Combine(kit,name);RejectLinks(path);if(File.Exists(path))expected[path]=UpdateCacheOwnership.Hash(path);} // exact downloaded-kit allowlist
   // verified.zip takes the hash recorded in the proof; the proof file takes its own current hash.
   expected[Path.Combine(receipt.Root,"verified.zip")]=receipt.ArchiveHash;expected[Path.Combine(receipt.Root,UpdateCacheOwnership.FileName)]=UpdateCacheOwnership.Hash(Path.Combine(receipt.Root,UpdateCacheOwnership.FileName)); // exactly the two verified/owned cache artifacts
   // Each directory must contain at least one expected file somewhere below it, so an empty or
   // unlisted folder blocks cleanup.
   foreach(var path in SafeEntries(receipt.Root,true)){var known=false;foreach(var fileName in expected.Keys)if(fileName.StartsWith(path+"\\",StringComparison.OrdinalIgnoreCase)){known=true;break;}if(!known)throw new InvalidDataException("Unknown cache directory present; cache retained.");}
   // Any file not in the expected set, such as one added by an operator, blocks cleanup.
   foreach(var path in SafeEntries(receipt.Root,false)){ // controlled deletion never sweeps operator files
    RejectLinks(path);if(!expected.ContainsKey(path))throw new InvalidDataException("Operator or unknown cache file present; cache retained.");
   }
   var paths=new List<string>(expected.Keys);paths.Sort(StringComparer.OrdinalIgnoreCase);return paths.ToArray();
  }
  private static void SaveJournal(string path,Journal journal) {
   // A unique draft name means leftovers from earlier attempts never collide with the new write.
   RejectLinks(path);var draft=path+"."+Guid.NewGuid().ToString("N")+".new";
   var bytes=new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(journal));
   using(var stream=new FileStream(draft,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);} // journal is durable before destructive deletion
   // File.Replace swaps the draft in when a journal already exists; on the first save a plain move
   // is enough.
   if(File.Exists(path))File.Replace(draft,path,null);else File.Move(draft,path);
  }
  internal static void Execute(string cacheBase,string kit,string installation,string sid,bool failAfterFirst=false) {
   // failAfterFirst is refused unless cacheBase lies under one fixed folder. When allowed, it
   // throws right after the first deletion, leaving the journal in Deleting.
   if(failAfterFirst && !cacheBase.StartsWith(@"C:\ChatGPT\AR-Cluster\artifacts\test-runs\", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Retirement fault injection requires a private fixture.");
   // The version comes from the kit folder name, e.g. "ARC6-6.6.2" gives 6.6.2.
   Version version;if(!Version.TryParse(Path.GetFileName(kit).Replace("ARC6-",""),out version))throw new InvalidDataException("Invalid ready version.");
   // Bind rather than Read is used here because on a resumed run the proof or archive may already
   // be gone.
   var receipt=UpdateCacheOwnership.Bind(cacheBase,kit,installation,version,sid);
   // The journal sits in cacheBase, named after the GUID folder, so it survives the deletion of
   // Root.
   var journalPath=Path.Combine(cacheBase,Path.GetFileName(receipt.Root)+".retirement.json");RejectLinks(journalPath);
   Journal journal;
   if(File.Exists(journalPath)){if(new FileInfo(journalPath).Length>4194304)throw new InvalidDataException("Retirement journal too large.");journal=new JavaScriptSerializer{MaxJsonLength=4194304}.Deserialize<Journal>(File.ReadAllText(journalPath));
    // A fresh run always freezes at least three targets: the manifest, verified.zip and the proof.
    // A smaller count, or more than 2048, is refused.
    if(journal==null || journal.Format!=1 || journal.Installation!=receipt.Installation || journal.Kit!=receipt.Kit || journal.Sid!=sid || journal.Version!=version.ToString() || (journal.State!="Deleting" && journal.State!="Retired") || journal.Targets==null || journal.Targets.Length<3 || journal.Targets.Length>2048)throw new InvalidDataException("Retirement journal ownership differs.");
   }else{var targets=Prepare(cacheBase,kit,installation,sid);var list=new List<Target>();foreach(var target in targets)list.Add(new Target{Path=target,Hash=UpdateCacheOwnership.Hash(target),Bytes=new FileInfo(target).Length});
    journal=new Journal{Format=1,Installation=receipt.Installation,Kit=receipt.Kit,Sid=sid,Version=version.ToString(),State="Deleting",Targets=list.ToArray()};SaveJournal(journalPath,journal);
   }
   // Registration is rechecked on every run, including resumed ones.
   AssertRegistration(installation,version);
   // Stable frozen set for both live and resumed runs.
   var frozenSet=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var target in journal.Targets){var full=Path.GetFullPath(target.Path);if(!string.Equals(full,target.Path,StringComparison.OrdinalIgnoreCase)||!full.StartsWith(receipt.Root+"\\",StringComparison.OrdinalIgnoreCase)||!frozenSet.Add(full)||target.Bytes<0||!Regex.IsMatch(target.Hash??"","^[0-9A-F]{64}$"))throw new InvalidDataException("Unsafe retirement journal target.");
    RejectLinks(full);if(File.Exists(full)&&(new FileInfo(full).Length!=target.Bytes||UpdateCacheOwnership.Hash(full)!=target.Hash))throw new InvalidDataException("Retirement target changed; cache retained.");}
   // Nothing may have appeared in Root since the set was frozen, whether a folder without a target
   // below it or an untracked file.
   if(Directory.Exists(receipt.Root)){foreach(var directory in SafeEntries(receipt.Root,true)){var known=false;foreach(var fileName in frozenSet)if(fileName.StartsWith(directory+"\\",StringComparison.OrdinalIgnoreCase)){known=true;break;}if(!known)throw new InvalidDataException("Unknown cache directory appeared; cache retained.");}
    foreach(var path in SafeEntries(receipt.Root,false))if(!frozenSet.Contains(path))throw new InvalidDataException("Unknown cache file appeared; cache retained.");}
   // A Retired journal returns only after the checks above have passed.
   if(journal.State=="Retired")return;
   // Each file is rechecked immediately before it is deleted.
   int deleted=0;foreach(var target in journal.Targets){RejectLinks(target.Path);if(File.Exists(target.Path)){if(new FileInfo(target.Path).Length!=target.Bytes||UpdateCacheOwnership.Hash(target.Path)!=target.Hash)throw new InvalidDataException("Retirement target changed before removal.");File.Delete(target.Path);deleted++;if(failAfterFirst && deleted==1) throw new IOException("Injected cache retirement interruption.");}}
   // Longest paths go first, so children are removed before their parents. The non-recursive
   // delete throws if anything is still left inside.
   if(Directory.Exists(receipt.Root)){var dirs=new List<string>(SafeEntries(receipt.Root,true));dirs.Sort(delegate(string a,string b){return b.Length.CompareTo(a.Length);});foreach(var directory in dirs){RejectLinks(directory);Directory.Delete(directory,false);}RejectLinks(receipt.Root);Directory.Delete(receipt.Root,false);}
   // Retired is saved only after Root is gone. A crash before this leaves Deleting, and the next
   // run resumes.
   journal.State="Retired";SaveJournal(journalPath,journal);
  }
  // Wait only for the Setup process supplied by the current install process.
  internal static bool WaitForSetupExit(int setupPid,int milliseconds) {
   using(var process=Process.GetProcessById(setupPid)){if(!process.ProcessName.StartsWith("ARC6-Setup",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Cleanup parent is not Setup.");var handle=process.Handle;return process.WaitForExit(milliseconds);
    }
  }
  /// <summary>
  /// Exit codes: 0 means the cache was retired, 2 means Setup was still running after 1800000 ms
  /// (30 minutes), and 1 means any failure.
  /// </summary>
  internal static int Run(string installation,string kit,int setupPid) {
   try{kit=UpdateCacheOwnership.ResolveOriginalKit(UpdateCacheOwnership.CacheBase,kit,installation,UpdateCacheOwnership.CurrentSid);if(!WaitForSetupExit(setupPid,1800000))return 2;Execute(UpdateCacheOwnership.CacheBase,kit,installation,UpdateCacheOwnership.CurrentSid);return 0;}
   catch(Exception){return 1;} // cache retained rather than risk a half-proven deletion
  }
  /// <summary>
  /// Shape of instance.json as read by AssertRegistration.
  /// </summary>
  internal sealed class Registration{public int Format{get;set;}public string Installation{get;set;}public string Version{get;set;}public string InstallerHash{get;set;}public bool Removed{get;set;}public bool NativeMaintenance{get;set;}}
  /// <summary>
  /// One frozen deletion target, holding its full path, uppercase SHA-256 and length in bytes.
  /// </summary>
  internal sealed class Target{public string Path{get;set;}public string Hash{get;set;}public long Bytes{get;set;}}
  /// <summary>
  /// Persisted retirement state: owner, paths and version must match the current run, and State is
  /// either Deleting or Retired.
  /// </summary>
  internal sealed class Journal{public int Format{get;set;}public string Installation{get;set;}public string Kit{get;set;}public string Sid{get;set;}public string Version{get;set;}public string State{get;set;}public Target[] Targets{get;set;}}
 }
}
