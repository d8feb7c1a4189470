/*
 * Performs a one-time migration of the legacy IP lockout datasets into security policy. Apply
 * reads every .dat and .scp file in the setup directory into memory and merges the two lockout
 * files into one normalized blocked-address list. It then writes those bytes, plus an
 * inventory.xml of hashes, cache sources and callbook URLs, into a new history folder, and only
 * after that updates the configuration and records the changes. An exception before the
 * configuration writes leaves the revision at zero, so a later call tries again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml;
using ArcEngine.ArcObjs;
using ArcShared.ArcUtils;
using ArcEngine.ArcServerConfig.Caches;
namespace ArcEngine.ArcServerConfig
{
 static class DatasetPolicyMigration
 {
  internal static bool Apply(ArcServerCfg cfg, string setupRoot, string historyRoot, List<string[]> changes)
  {
   // A revision of 1 or more means the migration already ran; returning false tells the caller
   // nothing changed.
   if (cfg.Security.LegacyIpMigrationRevision>=1) return false;
   // Both roots are checked up through every ancestor, so a linked directory anywhere on the path
   // stops the migration before any file is read.
   AssertDirectory(setupRoot);AssertDirectory(historyRoot);
   // Keys are sorted case-insensitively, which fixes the order of the copied files and the
   // inventory entries.
   var files=new SortedDictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);long bytes=0;
   if(Directory.Exists(setupRoot))foreach(string path in Directory.GetFiles(setupRoot))
   {
    string ext=Path.GetExtension(path);if(!ext.Equals(".dat",StringComparison.OrdinalIgnoreCase)&&!ext.Equals(".scp",StringComparison.OrdinalIgnoreCase))continue;
    if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked dataset refused: "+Path.GetFileName(path));
    // The running total and the count are checked before this file is added, so the 513th file
    // throws even if it is small.
    using(var fs=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){if(fs.Length>64L*1024L*1024L)throw new InvalidDataException("Dataset snapshot exceeds 64 MiB: "+Path.GetFileName(path));bytes+=fs.Length;if(bytes>128L*1024L*1024L||files.Count>=512)throw new InvalidDataException("Dataset inventory exceeds 128 MiB or 512 files; adoption deferred.");using(var mem=new MemoryStream()){fs.CopyTo(mem);files.Add(Path.GetFileName(path),mem.ToArray());}}
   }
   var prefixes=new List<string>();
   // The base list is read before the local one; both feed a single prefix list.
   foreach(string name in new string[]{"IpLockout.dat","MyIpLockout.dat"})
    if(files.TryGetValue(name,out var bytesValue))
    {
     if(bytesValue.Length>1048576)throw new InvalidDataException("Legacy IP file exceeds 1 MiB: "+name);
     using(var reader=new StreamReader(new MemoryStream(bytesValue),System.Text.Encoding.UTF8,true))
     {
      string line;int lineNo=0;
      while((line=reader.ReadLine())!=null)
      {
       lineNo++;
       // Blank or comment-only lines parse to empty text and are skipped; any line that makes
       // Parse throw aborts the whole migration.
       try{string p=IpNetworkList.Parse(line).Text;if(p.Length>0)prefixes.Add(p);}
       catch(ArgumentException ex){throw new InvalidDataException("Legacy IP adoption refused: "+name+" line "+lineNo+". Existing files/policy remain active.",ex);}
      }
     }
    }
   // The merged lines are parsed again so the stored list is one normalized set, not two
   // concatenated ones.
   string combined=IpNetworkList.Parse(string.Join("\n",prefixes)).Text;
   // A UTC timestamp plus a GUID makes the folder name unique, and CreateNew below refuses to
   // overwrite any file.
   string dest=Path.Combine(historyRoot,"datasets-"+DateTime.UtcNow.ToString("yyyyMMddTHHmmss")+"-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dest);
   foreach(var kv in files){using(var outFs=new FileStream(Path.Combine(dest,kv.Key),FileMode.CreateNew,FileAccess.Write,FileShare.None)){outFs.Write(kv.Value,0,kv.Value.Length);outFs.Flush(true);}}
   using(var outFs=new FileStream(Path.Combine(dest,"inventory.xml"),FileMode.CreateNew,FileAccess.Write,FileShare.None))
   {
    using(var xw=XmlWriter.Create(outFs,new XmlWriterSettings{Indent=true,CloseOutput=false}))
    {
     xw.WriteStartElement("DatasetPolicyMigration");xw.WriteAttributeString("revision","1");
     foreach(var kv in files)
     {
      // Names starting with My are marked local; every other file is marked as unreviewed base
      // data.
      xw.WriteStartElement("File");xw.WriteAttributeString("name",kv.Key);xw.WriteAttributeString("ownership",kv.Key.StartsWith("My",StringComparison.OrdinalIgnoreCase)?"local":"existing-base-unreviewed");
      using(var sha=SHA256.Create())xw.WriteAttributeString("sha256",BitConverter.ToString(sha.ComputeHash(kv.Value)).Replace("-",""));
      xw.WriteAttributeString("bytes",kv.Value.Length.ToString(CultureInfo.InvariantCulture));xw.WriteEndElement();
     }
     // Any cache property exposing a Url property is listed, along with whichever of the two
     // auto-update flags its type defines.
     foreach(PropertyInfo p in typeof(CacheCfgManager).GetProperties())
     {
      object c=p.GetValue(cfg.Caches,null);if(c==null)continue;PropertyInfo u=p.PropertyType.GetProperty("Url");if(u==null)continue;
      xw.WriteStartElement("Source");xw.WriteAttributeString("cache",p.Name);xw.WriteAttributeString("url",(string)u.GetValue(c,null)??"");
      foreach(string state in new string[]{"AutoDownload","AutoReload"}){PropertyInfo pi=p.PropertyType.GetProperty(state);if(pi!=null)xw.WriteAttributeString(state,pi.GetValue(c,null).ToString());}
      xw.WriteEndElement();
     }
     xw.WriteStartElement("CallbookSources");xw.WriteAttributeString("FCC",cfg.Caches.Callbook.FccUrl);xw.WriteAttributeString("VE",cfg.Caches.Callbook.VeUrl);xw.WriteEndElement();
     xw.WriteEndElement();
    }
    outFs.Flush(true);
   }
   // An empty merged list turns legacy enforcement off instead of enforcing nothing.
   cfg.Security.LegacyInboundBlockedIps=combined;cfg.Security.LegacyInboundIpMode=combined.Length==0?SecurityMode.Off:SecurityMode.Enforce;cfg.Security.LegacyIpMigrationRevision=1;
   // Turning off download and reload of the IP lockout cache keeps it from replacing the adopted
   // list.
   cfg.Caches.IpLockout.AutoDownload=cfg.Caches.IpLockout.AutoReload=false;
   HostedFeedMigration.Record(changes,"Security/LegacyIpMigrationRevision","0","1");
   HostedFeedMigration.Record(changes,"Security/LegacyInboundIpMode","legacy incoming enforcement",cfg.Security.LegacyInboundIpMode.ToString());
   HostedFeedMigration.Record(changes,"DatasetInventory",setupRoot,dest);
   return true;
  }
  /// <summary>
  /// Walks from the full path up to the root, checking each directory that exists.
  /// </summary>
  private static void AssertDirectory(string path){for(string cur=Path.GetFullPath(path);!string.IsNullOrEmpty(cur);cur=Path.GetDirectoryName(cur))if(Directory.Exists(cur)&&(File.GetAttributes(cur)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked dataset directory refused.");}
 }
}
