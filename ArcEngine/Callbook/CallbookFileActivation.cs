/*
 * Publishes a new callbook generation by filling a uniquely named staging directory, validating
 * it, then swapping it in with two directory moves guarded by a journal file. Recover reads that
 * journal and any leftover .previous directory to finish or roll back a swap that stopped midway,
 * and Activate runs it first. EnsureCurrentIndexes rebuilds indexes in a copy of the active
 * directory and publishes the copy through Activate. Recover, Activate and EnsureCurrentIndexes
 * serialize on Gate.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ArcEngine.Callbook
{
    /// <summary>Publishes a complete callbook directory and recovers an interrupted publication.</summary>
    public static class CallbookFileActivation
    {
        /// <summary>
        /// C# locks are reentrant, so Activate can call Recover, and EnsureCurrentIndexes can call
        /// Activate, while already holding this lock.
        /// </summary>
        internal static readonly object Gate = new object();
        private static readonly log4net.ILog Log=log4net.LogManager.GetLogger(typeof(CallbookFileActivation));
        /// <summary>
        /// The ten files each generation must contain; Activate copies exactly these from the
        /// source, and Validate requires each to exist and be non-empty.
        /// </summary>
        internal static readonly string[] Files={ "HD.dat","AM.dat","EN.dat","FCC_a.idx","FCC_n.idx","FCC_k.idx","FCC_w.idx","amateur.txt","amateur.idx","index-format.txt" };
        public const string IndexFormatFile="index-format.txt"; public const string CurrentIndexFormat="ARC6-CALLBOOK-INDEX-2";
        /// <summary>
        /// A journal whose text is not the marker plus this exact full path is refused. Without
        /// .previous, only the journal is deleted. With .previous but no active, the crash fell
        /// between the two moves, so the old generation is moved back. With both, the new one
        /// landed and must pass Validate before the old one is deleted.
        /// </summary>
        public static void Recover(string active)
        { lock(Gate){ active=Path.GetFullPath(active).TrimEnd(Path.DirectorySeparatorChar); string old=active+".previous", journal=active+".publication"; if(!File.Exists(journal)) return; if(File.ReadAllText(journal)!="ARC6-CALLBOOK-1\n"+active) throw new InvalidDataException("Unrecognized callbook publication journal."); if(!Directory.Exists(old)) { DeleteJournal(journal); return; } RejectLinks(old); if(!Directory.Exists(active)) { Directory.Move(old,active); DeleteJournal(journal); return; } RejectLinks(active); Validate(active); try{ Directory.Delete(old,true); DeleteJournal(journal);}catch(Exception ex){ Log.Warn("Callbook recovery cleanup deferred",ex); } } }
        public static void Activate(string source,string active,Action<string> boundary)
        {
            lock (Gate)
            {
                active=Path.GetFullPath(active).TrimEnd(Path.DirectorySeparatorChar); source=Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar);
                if(String.Equals(source,active,StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Source and active callbooks must differ.");
                // If an earlier cleanup was deferred, .previous still exists after Recover, and
                // publication stops below rather than overwrite it.
                Recover(active); string staging=active+".preparing-"+Guid.NewGuid().ToString("N"), old=active+".previous", journal=active+".publication";
                if(Directory.Exists(old)) throw new IOException("Previous callbook generation remains locked; retry publication later.");
                bool published=false;
                try
                {
                    Directory.CreateDirectory(staging);
                    // Starting from a copy of the current tree keeps any files outside the Files
                    // list.
                    if(Directory.Exists(active)) CopyTree(active,staging);
                    RejectLinks(source); foreach(string f in Files) File.Copy(Path.Combine(source,f),Path.Combine(staging,f),true);
                    Validate(staging); if(boundary!=null) boundary("prepared");
                    // CreateNew fails if a journal still exists, and Flush(true) forces it to disk
                    // before either move, so a crash past this point leaves a journal for Recover.
                    using(FileStream j=new FileStream(journal,FileMode.CreateNew,FileAccess.Write,FileShare.None)){byte[] data=System.Text.Encoding.UTF8.GetBytes("ARC6-CALLBOOK-1\n"+active);j.Write(data,0,data.Length);j.Flush(true);}
                    if(Directory.Exists(active)) Directory.Move(active,old);
                    if(boundary!=null) boundary("old-moved");
                    Directory.Move(staging,active);
                    published=true;
                }
                catch
                {
                    // Rolls back a failure that came after active was moved aside but before
                    // staging took its place; the journal goes only once no .previous remains.
                    if(!Directory.Exists(active)&&Directory.Exists(old)) Directory.Move(old,active);
                    if(!Directory.Exists(old)&&File.Exists(journal)) DeleteJournal(journal);
                    throw;
                }
                finally
                {
                    if(Directory.Exists(staging))
                    {
                        try{RejectLinks(staging);Directory.Delete(staging,true);}catch(Exception ex){Log.Warn("Unpublished callbook cleanup failed",ex);}
                    }
                }
                // If deleting .previous fails, the journal stays so the next Recover revalidates
                // active and finishes cleanup.
                if(published&&Directory.Exists(old))
                {
                    try{RejectLinks(old);Directory.Delete(old,true);DeleteJournal(journal);}catch(Exception ex){Log.Warn("Callbook activated; previous generation cleanup deferred",ex);}
                }
                else if(published&&File.Exists(journal))
                {
                    DeleteJournal(journal);
                }
            }
        }
        private static void DeleteJournal(string journal)
        {
            try{File.Delete(journal);}catch(Exception ex){Log.Warn("Callbook publication journal cleanup deferred",ex);}
        }
        /// <summary>
        /// Throws IOException on a reparse point at the root, on any file or on any nested
        /// directory, checked before trees are copied or recursively deleted.
        /// </summary>
        private static void RejectLinks(string directory)
        {
            if((File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0)throw new IOException("Callbook directories cannot contain reparse points.");
            foreach(string file in Directory.GetFiles(directory))if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)throw new IOException("Callbook files cannot be reparse points.");
            foreach(string child in Directory.GetDirectories(directory))RejectLinks(child);
        }
        private static void CopyTree(string source,string target)
        {
            RejectLinks(source); foreach(string file in Directory.GetFiles(source))File.Copy(file,Path.Combine(target,Path.GetFileName(file)),true);
            foreach(string child in Directory.GetDirectories(source)){string child2=Path.Combine(target,Path.GetFileName(child));Directory.CreateDirectory(child2);CopyTree(child,child2);}
        }
        public static void PrepareIndexes(string directory)
        {
            RejectLinks(directory);
            // Validate runs after the marker is stamped, so a directory whose indexes fail the
            // checks ends in an exception here.
            UsCallbook us=new UsCallbook(directory);us.BuildIndexes();us.WriteIndexFiles();
            VeCallbook ve=new VeCallbook(directory,true);ve.BuildIndex();ve.WriteIndexFile();
            WriteCurrentIndexFormat(directory);Validate(directory);
        }
        /// <summary>Records the index format written to the directory.</summary>
        public static void WriteCurrentIndexFormat(string directory)
        {
            File.WriteAllText(Path.Combine(directory,IndexFormatFile),CurrentIndexFormat+Environment.NewLine,new System.Text.UTF8Encoding(false));
        }
        /// <summary>Rebuilds the indexes from the retained raw data when the saved index format is missing or obsolete.</summary>
        public static void EnsureCurrentIndexes(string active)
        {
            lock(Gate)
            {
                active=Path.GetFullPath(active).TrimEnd(Path.DirectorySeparatorChar);
                string format=Path.Combine(active,IndexFormatFile);
                // A missing active directory or any missing raw data file returns without
                // rebuilding, since the indexes could not be regenerated.
                if(File.Exists(format)&&String.Equals(File.ReadAllText(format).Trim(),CurrentIndexFormat,StringComparison.Ordinal))return;
                if(!Directory.Exists(active))return;
                foreach(string file in new[]{"HD.dat","AM.dat","EN.dat","amateur.txt"})if(!File.Exists(Path.Combine(active,file)))return;
                string staging=active+".reindex-"+Guid.NewGuid().ToString("N");
                Log.Info("Callbook index format is missing or obsolete; rebuilding retained raw FCC/VE data");
                // Activate lays the rebuilt Files over its own fresh copy of active, so this
                // staging copy serves only as the source and is deleted either way.
                try{Directory.CreateDirectory(staging);CopyTree(active,staging);PrepareIndexes(staging);Activate(staging,active,null);Log.Info("Callbook indexes rebuilt for "+CurrentIndexFormat);}
                finally{if(Directory.Exists(staging)){try{RejectLinks(staging);Directory.Delete(staging,true);}catch(Exception ex){Log.Warn("Callbook reindex cleanup deferred",ex);}}}
            }
        }
        public static void Validate(string directory)
        {
            foreach(string file in Files) if(!File.Exists(Path.Combine(directory,file)) || new FileInfo(Path.Combine(directory,file)).Length==0) throw new InvalidDataException("Missing or empty callbook file: "+file);
            if(!String.Equals(File.ReadAllText(Path.Combine(directory,IndexFormatFile)).Trim(),CurrentIndexFormat,StringComparison.Ordinal)) throw new InvalidDataException("Unsupported callbook index format.");
            // Each FCC index entry carries offsets in this order, AM, EN, then HD, and each must
            // fall inside its own file.
            long[] us={new FileInfo(Path.Combine(directory,"AM.dat")).Length,new FileInfo(Path.Combine(directory,"EN.dat")).Length,new FileInfo(Path.Combine(directory,"HD.dat")).Length};
            int usCount=0; foreach(string name in new[]{"a","n","k","w"}) usCount+=ValidateIndex(Path.Combine(directory,"FCC_"+name+".idx"),us);
            // When usCount is zero, amateur.idx is not read, because the check short-circuits to
            // the same exception.
            if(usCount==0||ValidateIndex(Path.Combine(directory,"amateur.idx"),new[]{new FileInfo(Path.Combine(directory,"amateur.txt")).Length})==0) throw new InvalidDataException("Both callbooks must contain indexed records.");
        }
        private static int ValidateIndex(string path,long[] lengths)
        {
            int count=0;using(BinaryReader r=new BinaryReader(File.OpenRead(path)))
            {
                string key;
                // Entries are a length-prefixed key plus one Int64 per data file, until the key
                // "EOF"; one more string must then end the stream. Key AB1C in an FCC index takes
                // 1 prefix byte, 4 characters and 24 offset bytes, 29 in all.
                while((key=r.ReadString())!="EOF")
                {
                    if(key.Length==0||key.Length>16) throw new InvalidDataException("Invalid indexed callsign.");
                    // An offset equal to the file length is rejected, and a truncated index
                    // surfaces as EndOfStreamException from the reader.
                    foreach(long limit in lengths){long offset=r.ReadInt64();if(offset<0||offset>=limit)throw new InvalidDataException("Callbook index exceeds its data file.");}
                    count++;
                }
                r.ReadString(); if(r.BaseStream.Position!=r.BaseStream.Length) throw new InvalidDataException("Unexpected index trailer.");
            }
            return count;
        }
    }
}
