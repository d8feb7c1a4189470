/*
 * Records, and later proves, which account owns a downloaded update kit, so that only a cache this
 * account made is ever cleaned up. The layout must be cacheBase\<GUID in N form>\ARC6-<version>,
 * with the ready kit folder, verified.zip and the UPDATE-CACHE.xml proof side by side in the GUID
 * folder. WriteReady binds the layout, checks the archive and writes the proof once. WriteLocator
 * lets a copied working kit point back to that original. ResolveOriginalKit follows such a
 * pointer. Read reparses the proof, matches it against the current machine, account and paths, and
 * rehashes the archive before returning a Receipt.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Xml;
namespace Arc6Update {
 internal static class UpdateCacheOwnership {
  internal const string FileName = "UPDATE-CACHE.xml";
  /// <summary>
  /// Per-user local application data folder; the short WriteReady overload and the cleanup worker
  /// both resolve the cache here.
  /// </summary>
  internal static string CacheBase { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AR-Cluster", "Updates"); } }
  /// <summary>
  /// On Windows NT this is the string SID of the current process token's user; on other platforms
  /// the Unix form below is used.
  /// </summary>
  internal static string CurrentSid { get { return Environment.OSVersion.Platform != PlatformID.Win32NT ? UnixAccountSid() : WindowsIdentity.GetCurrent().User.Value; } }
  // Off Windows there are no account SIDs; the process uid in the S-1-22-1 (Unix user) form stands for the account.
  private static string UnixAccountSid() {foreach(var line in File.ReadAllLines("/proc/self/status"))if(line.StartsWith("Uid:",StringComparison.Ordinal))return "S-1-22-1-"+line.Split(new[]{'\t',' '},StringSplitOptions.RemoveEmptyEntries)[1];throw new InvalidOperationException("The current account id is unknown.");}
  /// <summary>
  /// Root is the GUID folder that holds the kit, verified.zip and the proof. Bind leaves
  /// ArchiveHash and ArchiveBytes unset; only Read fills them from the proof.
  /// </summary>
  internal sealed class Receipt { internal string Root, Kit, Installation, Sid, ArchiveHash; internal Version Version; internal long ArchiveBytes; }
  /// <summary>
  /// Returns the full path without trailing backslashes, or throws if the input differs from that
  /// form.
  /// </summary>
  private static string Canonical(string path) {
   var full=Path.GetFullPath(path).TrimEnd('\\');
   // Accepts only an absolute drive-letter path with no wildcard or percent characters that is
   // already in full form, apart from trailing backslashes and letter case, so relative segments
   // such as ".." are rejected rather than resolved.
   // Off Windows there are no drive letters; a path rooted at / stands for a local one.
   if((Environment.OSVersion.Platform==PlatformID.Win32NT ? (full.Length<4 || full[1]!=':' || full[2]!='\\') : full.Length<2) || path.IndexOfAny(new[]{'*','?','|','%'})>=0 || !string.Equals(full,path.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Noncanonical updater cache path.");
   // Walks from the full path up through every ancestor and rejects any existing one that is a
   // reparse point. Segments that do not exist yet are skipped, so a path about to be created
   // still passes.
   for(var p=full;!string.IsNullOrEmpty(p);p=Path.GetDirectoryName(p)) if((File.Exists(p)||Directory.Exists(p)) && (File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("Linked updater cache path.");
   return full;
  }
  /// <summary>
  /// Checks the layout only, not file contents. Example: version 6.6.2 needs kit = cacheBase\&lt;32
  /// hex digits&gt;\ARC6-6.6.2, with a nonzero GUID. Any major.minor other than 6.6 is refused, and
  /// the installation must already contain ArcServer.exe.
  /// </summary>
  internal static Receipt Bind(string cacheBase, string kit, string installation, Version version, string sid) {
   cacheBase=Canonical(cacheBase); kit=Canonical(kit); installation=Canonical(installation);
   var root=Path.GetDirectoryName(kit); Guid nonce;
   if(version==null || version.Major!=6 || version.Minor!=6 || !string.Equals(Path.GetDirectoryName(root),cacheBase,StringComparison.OrdinalIgnoreCase) || !Guid.TryParseExact(Path.GetFileName(root),"N",out nonce) || nonce==Guid.Empty || Path.GetFileName(kit)!="ARC6-"+version || !File.Exists(Path.Combine(installation,"ArcServer.exe"))) throw new InvalidDataException("Updater cache is not one owned ready kit.");
   // The SecurityIdentifier constructor throws on a malformed SID string; the object itself is
   // discarded.
   new SecurityIdentifier(sid); // validates the SID format
   return new Receipt{Root=root,Kit=kit,Installation=installation,Version=version,Sid=sid};
  }
  /// <summary>
  /// SHA-256 of the file's bytes as 64 uppercase hex digits; callers compare against this uppercase
  /// form.
  /// </summary>
  internal static string Hash(string path){using(var stream=File.OpenRead(path))using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");}
  internal static void WriteReady(string kit,string installation,Version version,string hash,long bytes){WriteReady(CacheBase,kit,installation,version,CurrentSid,hash,bytes);}
  internal static void WriteReady(string cacheBase,string kit,string installation,Version version,string sid,string hash,long bytes) {
   var receipt=Bind(cacheBase,kit,installation,version,sid);
   var archive=Path.Combine(receipt.Root,"verified.zip");
   // Accepts the expected hash in either case, then requires the real verified.zip in Root to have
   // the same length and content hash.
   if(!Regex.IsMatch(hash,"^[0-9A-Fa-f]{64}$") || bytes<=0 || new FileInfo(archive).Length!=bytes || !string.Equals(Hash(archive),hash,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Updater cache archive differs from the verified download.");
   var path=Path.Combine(receipt.Root,FileName); var draft=path+".new";
   // The proof is written once per cache; a leftover draft from an interrupted write also blocks a
   // second attempt.
   if(File.Exists(path) || File.Exists(draft)) throw new InvalidDataException("Updater ownership proof already exists.");
   using(var stream=new FileStream(draft,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
    using(var xml=XmlWriter.Create(stream,new XmlWriterSettings{Indent=true,CloseOutput=false})){
     xml.WriteStartElement("UpdateCache");xml.WriteAttributeString("format","1");
     // Element order is part of the format, because Read requires exactly this sequence. The hash
     // is uppercased because Read accepts only uppercase hex.
     foreach(var field in new[]{new[]{"Machine",Environment.MachineName},new[]{"Sid",sid},new[]{"Installation",receipt.Installation},new[]{"Kit",receipt.Kit},new[]{"Version",version.ToString()},new[]{"ArchiveHash",hash.ToUpperInvariant()},new[]{"ArchiveBytes",bytes.ToString(CultureInfo.InvariantCulture)}})xml.WriteElementString(field[0],field[1]);
     xml.WriteEndElement();
    }
    // The draft is forced to disk before the rename, so the proof name only ever appears for a
    // complete file.
    stream.Flush(true);
   }
   File.Move(draft,path);
  }
  internal const string LocatorFileName = "UPDATE-CACHE-LOCATOR.xml";
  /// <summary>
  /// stage is a working copy of the kit. The locator records the ready kit path and the current
  /// hash of that kit's proof, so ResolveOriginalKit can send cleanup back to the original. The
  /// Canonical calls only validate; their results are discarded.
  /// </summary>
  internal static void WriteLocator(string stage,string ready) {
   Canonical(stage); Canonical(ready); var receiptPath=Path.Combine(Path.GetDirectoryName(ready),FileName); Canonical(receiptPath);
   var path=Path.Combine(stage,LocatorFileName); if(File.Exists(path)) throw new InvalidDataException("Cache locator already exists.");
   using(var stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){using(var xml=XmlWriter.Create(stream,new XmlWriterSettings{CloseOutput=false})){xml.WriteStartElement("UpdateCacheLocator");xml.WriteAttributeString("format","1");xml.WriteElementString("OriginKit",ready);xml.WriteElementString("ReceiptHash",Hash(receiptPath));xml.WriteEndElement();}stream.Flush(true);}
  }
  internal static string ResolveOriginalKit(string cacheBase,string workingKit,string installation,string sid) {
   // Without a locator, the kit passed in is returned as given and is treated as the original.
   var locator=Path.Combine(Canonical(workingKit),LocatorFileName); Canonical(locator); if(!File.Exists(locator)) return workingKit;
   // The DTD is prohibited, external resolution is off and the document is capped at 4096
   // characters before any element is read.
   var doc=new XmlDocument{XmlResolver=null}; using(var reader=XmlReader.Create(locator,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=4096}))doc.Load(reader);
   var root=doc.DocumentElement;
   if(root==null || root.Name!="UpdateCacheLocator" || root.Attributes.Count!=1 || root.GetAttribute("format")!="1" || root.ChildNodes.Count!=2 || root.ChildNodes[0].Name!="OriginKit" || root.ChildNodes[1].Name!="ReceiptHash" || root.ChildNodes[0].Attributes.Count!=0 || root.ChildNodes[1].Attributes.Count!=0) throw new InvalidDataException("Invalid copied-kit cache locator.");
   // Read revalidates the original kit in full. The case-sensitive hash comparison holds because
   // WriteLocator stored Hash's uppercase output.
   var origin=Canonical(root["OriginKit"].InnerText); var receipt=Read(cacheBase,origin,installation,sid);
   if(Hash(Path.Combine(receipt.Root,FileName))!=root["ReceiptHash"].InnerText) throw new InvalidDataException("Copied-kit locator differs from original ownership proof.");
   return origin;
  }
  /// <summary>
  /// Takes the proof from the kit's parent folder, checks its exact shape, then checks each value
  /// against the live machine name, the SID, the canonical paths and the archive on disk.
  /// </summary>
  internal static Receipt Read(string cacheBase,string kit,string installation,string sid) {
   if(!Directory.Exists(kit)) throw new InvalidDataException("Updater ready kit is absent or incomplete.");
   var proof=Path.Combine(Path.GetDirectoryName(Canonical(kit)),FileName); Canonical(proof);
   var doc=new XmlDocument{XmlResolver=null};
   using(var reader=XmlReader.Create(proof,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=8192}))doc.Load(reader);
   var root=doc.DocumentElement; var fields=new[]{"Machine","Sid","Installation","Kit","Version","ArchiveHash","ArchiveBytes"};
   if(root==null || root.Name!="UpdateCache" || root.Attributes.Count!=1 || root.GetAttribute("format")!="1" || root.ChildNodes.Count!=fields.Length) throw new InvalidDataException("Invalid updater cache ownership proof.");
   // Children must appear in the same order WriteReady writes them, each with no attributes.
   for(var i=0;i<fields.Length;i++) if(root.ChildNodes[i].Name!=fields[i] || root.ChildNodes[i].Attributes.Count!=0) throw new InvalidDataException("Ambiguous updater cache ownership proof.");
   Version version; long bytes;
   // NumberStyles.None rejects signs, spaces and separators, so "+5" or "1,024" fails. The hash
   // must be uppercase, as WriteReady stores it.
   if(root["Machine"].InnerText!=Environment.MachineName || root["Sid"].InnerText!=sid || !string.Equals(root["Installation"].InnerText,Canonical(installation),StringComparison.OrdinalIgnoreCase) || !string.Equals(root["Kit"].InnerText,Canonical(kit),StringComparison.OrdinalIgnoreCase) || !Version.TryParse(root["Version"].InnerText,out version) || !long.TryParse(root["ArchiveBytes"].InnerText,NumberStyles.None,CultureInfo.InvariantCulture,out bytes) || bytes<=0 || !Regex.IsMatch(root["ArchiveHash"].InnerText,"^[0-9A-F]{64}$")) throw new InvalidDataException("Updater cache owner, path or artifact fields differ.");
   // Bind runs again with the version taken from the proof, so the kit folder name must equal
   // "ARC6-" plus that version.
   var receipt=Bind(cacheBase,kit,installation,version,sid);receipt.ArchiveHash=root["ArchiveHash"].InnerText;receipt.ArchiveBytes=bytes;
   var archive=Path.Combine(receipt.Root,"verified.zip");Canonical(archive);
   // Rehashing here catches any change to the archive made after the proof was written.
   if(new FileInfo(archive).Length!=bytes || Hash(archive)!=receipt.ArchiveHash) throw new InvalidDataException("Updater cache archive no longer matches its ownership proof.");
   return receipt;
  }
 }
}
