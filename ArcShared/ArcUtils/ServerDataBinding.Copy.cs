/*
 * Rewrites and checks database connection strings, and resolves where an installation keeps its
 * data. ServerDataBinding looks for a small binding record in the install root. Without it, the
 * legacy install-root layout is returned. With it, an owner record in the ProgramData instance
 * folder must name the same instance, root and migration before ProgramData paths are used.
 * ServerDataConnectionStrings then moves a database's Data Source from the install root to the
 * resolved database root, accepting only two fixed file names per format and refusing paths that
 * point elsewhere. Each record goes through one reader that limits size, refuses reparse points
 * and requires a fixed four-attribute element.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Security.AccessControl;
using System.Xml;
namespace ArcShared.ArcUtils {
    public static class ServerDataConnectionStrings {
        /// <summary>
        /// Only ProgramData layouts are rewritten, and any other layout gets the string back
        /// unchanged. Example: if InstallRoot were C:\Arc, a Data Source of ArClusterDb.sdf
        /// resolves to C:\Arc\ArClusterDb.sdf, matches the legacy path and is replaced with
        /// DatabaseRoot\ArClusterDb.sdf.
        /// </summary>
        public static string Bind(string connectionString,ServerDataPaths paths,string fileName){
            if(paths==null)throw new ArgumentNullException("paths");
            if(!paths.UsesProgramData)return connectionString;
            if(fileName!="ArClusterDb.sdf"&&fileName!="ArClusterLocalDb.sdf")throw new ArgumentException("Unexpected ARC6 database name.","fileName");
            // A null connection string parses as empty and then fails the Data Source check.
            DbConnectionStringBuilder builder=new DbConnectionStringBuilder{ConnectionString=connectionString??string.Empty};
            object currentValue;
            if(!builder.TryGetValue("Data Source",out currentValue)||currentValue==null||string.IsNullOrWhiteSpace(currentValue.ToString()))throw new InvalidDataException("ARC6 database connection has no Data Source.");
            string current=currentValue.ToString();
            // UNC, long-path and device prefixes are refused before any path resolution.
            if(current.StartsWith(@"\\",StringComparison.Ordinal)||current.StartsWith(@"\\?\",StringComparison.Ordinal)||current.StartsWith(@"\\.\",StringComparison.Ordinal))throw new InvalidDataException("Network or device database paths cannot be migrated automatically.");
            // A relative source is resolved against the install root, not the process's current
            // directory.
            string currentPath=Path.GetFullPath(Path.IsPathRooted(current)?current:Path.Combine(paths.InstallRoot,current));
            string legacyPath=Path.Combine(paths.InstallRoot,fileName);
            string programDataPath=Path.Combine(paths.DatabaseRoot,fileName);
            // Both the legacy location and the already-moved location are accepted, so binding an
            // already bound string gives the same result again.
            if(!string.Equals(currentPath,legacyPath,StringComparison.OrdinalIgnoreCase)&&!string.Equals(currentPath,programDataPath,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("ARC6 database path is external or names the wrong file: "+current);
            builder["Data Source"]=programDataPath;
            return builder.ConnectionString;
        }
        /// <summary>
        /// Accepts only a local .sqlite Data Source and six known keys. Each key that is present
        /// must hold the value BindSqlite writes: ReadWrite mode, Private or Default cache, pooling
        /// off, foreign keys on and a timeout of 5.
        /// </summary>
        public static void ValidateSqlite(string connectionString){
            DbConnectionStringBuilder builder=SqliteBuilder(connectionString);
            string source=Convert.ToString(builder["Data Source"]);
            // A source containing a pipe character or starting with file: is refused, and the
            // extension test ignores case, so DB.SQLITE passes.
            if(string.IsNullOrWhiteSpace(source)||source.StartsWith(@"\\",StringComparison.Ordinal)||source.StartsWith("file:",StringComparison.OrdinalIgnoreCase)||source.Contains("|")||!string.Equals(Path.GetExtension(source),".sqlite",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("A local SQLite .sqlite database file is required; legacy databases require installer conversion.");
            foreach(string key in builder.Keys){
                if(key.Equals("Data Source",StringComparison.OrdinalIgnoreCase)||key.Equals("Mode",StringComparison.OrdinalIgnoreCase)||key.Equals("Cache",StringComparison.OrdinalIgnoreCase)||key.Equals("Pooling",StringComparison.OrdinalIgnoreCase)||key.Equals("Default Timeout",StringComparison.OrdinalIgnoreCase)||key.Equals("Foreign Keys",StringComparison.OrdinalIgnoreCase))continue;
                throw new InvalidDataException("Unsupported SQLite connection setting: "+key);
            }
            if(builder.ContainsKey("Mode")&&!Convert.ToString(builder["Mode"]).Equals("ReadWrite",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Operational databases require ReadWrite mode.");
            if(builder.ContainsKey("Cache")&&!Convert.ToString(builder["Cache"]).Equals("Private",StringComparison.OrdinalIgnoreCase)&&!Convert.ToString(builder["Cache"]).Equals("Default",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Operational databases require private cache mode.");
            // Convert.ToBoolean accepts only true or false text, and other text throws
            // FormatException rather than InvalidDataException.
            if(builder.ContainsKey("Pooling")&&Convert.ToBoolean(builder["Pooling"]))throw new InvalidDataException("Database connection pooling must be disabled.");
            if(builder.ContainsKey("Foreign Keys")&&!Convert.ToBoolean(builder["Foreign Keys"]))throw new InvalidDataException("Foreign key enforcement must remain enabled.");
            // A non-numeric timeout throws FormatException from Convert.ToInt32.
            if(builder.ContainsKey("Default Timeout")&&Convert.ToInt32(builder["Default Timeout"])!=5)throw new InvalidDataException("Operational database timeout must be five seconds.");
        }
        /// <summary>
        /// Unlike Bind, this does not check UsesProgramData, so the Data Source is always set to
        /// DatabaseRoot\fileName once the ownership check passes.
        /// </summary>
        public static string BindSqlite(string connectionString,ServerDataPaths paths,string fileName){
            if(paths==null)throw new ArgumentNullException("paths");
            if(fileName!="ArClusterDb.sqlite"&&fileName!="ArClusterLocalDb.sqlite")throw new ArgumentException("Unexpected SQLite role filename.","fileName");
            ValidateSqlite(connectionString);
            // The string is parsed a second time because ValidateSqlite does not return its
            // builder, so the DataSource rename is repeated here.
            DbConnectionStringBuilder builder=SqliteBuilder(connectionString);
            string current=Convert.ToString(builder["Data Source"]);
            string currentPath=Path.GetFullPath(Path.IsPathRooted(current)?current:Path.Combine(paths.InstallRoot,current));
            string legacyPath=Path.Combine(paths.InstallRoot,fileName);
            string programDataPath=Path.Combine(paths.DatabaseRoot,fileName);
            if(!string.Equals(currentPath,legacyPath,StringComparison.OrdinalIgnoreCase)&&!string.Equals(currentPath,programDataPath,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("SQLite database must belong to this instance and its selected role.");
            builder["Data Source"]=programDataPath;
            // Assigning every option means keys missing from the input are added: an input holding
            // only a Data Source comes back with all five settings.
            builder["Mode"]="ReadWrite";
            builder["Pooling"]=false;
            builder["Cache"]="Private";
            builder["Default Timeout"]=5;
            builder["Foreign Keys"]=true;
            return builder.ConnectionString;
        }
        /// <summary>
        /// The alternate key DataSource is moved under Data Source only when Data Source is absent.
        /// If both are present, DataSource stays and ValidateSqlite rejects it as an unsupported
        /// setting.
        /// </summary>
        static DbConnectionStringBuilder SqliteBuilder(string connectionString){
            DbConnectionStringBuilder builder=new DbConnectionStringBuilder{ConnectionString=connectionString??string.Empty};
            if(!builder.ContainsKey("Data Source")&&builder.ContainsKey("DataSource")){object value=builder["DataSource"];builder.Remove("DataSource");builder["Data Source"]=value;}
            if(!builder.ContainsKey("Data Source"))throw new InvalidDataException("Database Data Source is required.");
            return builder;
        }
    }
    public static class ServerDataBinding {
        /// <summary>
        /// This file is read from the install root, and its presence switches resolution to
        /// ProgramData.
        /// </summary>
        public const string BindingFileName="Arc6DataBinding.xml";
        /// <summary>
        /// This file is read from the ProgramData instance folder and must carry the binding's
        /// migration id.
        /// </summary>
        public const string OwnerFileName="Arc6DataOwner.xml";
        /// <summary>
        /// This file is read from the instance folder by RequireMigrationDestination.
        /// </summary>
        public const string MigrationDestinationFileName="Arc6MigrationDestination.xml";
        /// <summary>
        /// Points the single RollingLogFileAppender file target at LogRoot\ArcServer.log. It
        /// returns false without writing when the target already matches, ignoring case, and
        /// returns true after saving. Whitespace is preserved so the saved policy keeps its layout.
        /// </summary>
        public static bool RebaseStagedLogPolicy(ServerDataPaths paths,string stagedPolicy){
            if(!paths.UsesProgramData)throw new InvalidDataException("Rebasing the log policy requires a bound ProgramData installation.");
            XmlDocument document=new XmlDocument{PreserveWhitespace=true,XmlResolver=null};
            XmlReaderSettings settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null};
            using(XmlReader reader=XmlReader.Create(stagedPolicy,settings))document.Load(reader);
            XmlNodeList fileNodes=document.SelectNodes("/log4net/appender[@name='RollingLogFileAppender']/file/@value");
            // Both zero and several matches are refused, so the rewrite always has exactly one
            // target.
            if(fileNodes.Count!=1)throw new InvalidDataException("ARC6 logging policy must contain one application log file target.");
            XmlNode current=fileNodes[0];
            string target=Path.Combine(paths.LogRoot,"ArcServer.log");
            if(string.Equals(current.Value,target,StringComparison.OrdinalIgnoreCase))return false;
            current.Value=target;
            document.Save(stagedPolicy);
            return true;
        }
        /// <summary>
        /// Throws unless the instance folder holds a destination record for this install root whose
        /// instance id and migration id equal the caller's identity.
        /// </summary>
        public static void RequireMigrationDestination(ServerDataPaths paths,string identityCall,Guid identityId){
            if(paths==null||!paths.UsesProgramData)throw new InvalidDataException("Machine migration requires a fresh ProgramData installation.");
            // The call must already be in the form NormalizeInstanceId returns, so a call that
            // normalization would change is refused rather than corrected.
            if(string.IsNullOrWhiteSpace(identityCall)||ServerDataPaths.NormalizeInstanceId(identityCall)!=identityCall||identityId==Guid.Empty)throw new InvalidDataException("The migration destination identity is invalid.");
            Record destination;
            // A missing destination file is an error here, and its FileNotFoundException is
            // wrapped as InvalidDataException.
            try{destination=Read(Path.Combine(paths.InstanceRoot,MigrationDestinationFileName),"Arc6MigrationDestination",false);}
            catch(FileNotFoundException exception){throw new InvalidDataException("Machine migration requires a destination created by a clean ARC6 Setup.",exception);}
            // The legacy paths serve only as the canonical instance id and install root to compare
            // against.
            ValidateIdentity(destination,ServerDataPaths.Legacy(paths.InstallRoot,paths.InstanceId));
            if(destination.MigrationId!=identityId||!string.Equals(destination.InstanceId,identityCall,StringComparison.Ordinal))throw new InvalidDataException("The clean migration destination identity no longer matches this node.");
        }
        /// <summary>
        /// Resolves without knowing the instance id in advance. The literal ARC6 only fixes where
        /// the binding file sits, and the record's own instanceId then builds the identity the
        /// owner must match. With no binding file, the legacy paths with instance ARC6 are
        /// returned.
        /// </summary>
        public static ServerDataPaths ResolveInstallation(string installRoot,string programDataRoot){
            ServerDataPaths installLegacy=ServerDataPaths.Legacy(installRoot,"ARC6");
            Record record=Read(Path.Combine(installLegacy.InstallRoot,BindingFileName),"Arc6DataBinding",true);
            if(record==null)return installLegacy;
            ServerDataPaths exact=ServerDataPaths.Legacy(installLegacy.InstallRoot,record.InstanceId);
            // The instance id matches by construction, so this effectively checks that the
            // recorded installRoot equals this install root.
            ValidateIdentity(record,exact);
            ServerDataPaths programData=ServerDataPaths.ProgramData(exact.InstallRoot,programDataRoot,record.InstanceId);
            // No directory from the instance folder up to its drive root may be a reparse point,
            // and a missing directory makes File.GetAttributes throw.
            RejectReparseAncestors(programData.InstanceRoot);
            Record owner=Read(Path.Combine(programData.InstanceRoot,OwnerFileName),"Arc6DataOwner",false);
            ValidateIdentity(owner,exact);
            // Binding and owner must share one migration id, so records from different migrations
            // cannot be combined.
            if(owner.MigrationId!=record.MigrationId)throw new InvalidDataException("ARC6 data ownership does not match the installation binding.");
            return programData;
        }
        /// <summary>
        /// Works like ResolveInstallation, but the binding must name exactly the caller's licensed
        /// call, otherwise ValidateIdentity throws.
        /// </summary>
        public static ServerDataPaths Resolve(string installRoot,string programDataRoot,string licensedCall){
            ServerDataPaths installLegacy=ServerDataPaths.Legacy(installRoot,licensedCall);
            string bindingPath=Path.Combine(installLegacy.InstallRoot,BindingFileName);
            Record record=Read(bindingPath,"Arc6DataBinding",true);
            if(record==null)return installLegacy;
            ValidateIdentity(record,installLegacy);
            ServerDataPaths programData=ServerDataPaths.ProgramData(installLegacy.InstallRoot,programDataRoot,record.InstanceId);
            RejectReparseAncestors(programData.InstanceRoot);
            Record owner=Read(Path.Combine(programData.InstanceRoot,OwnerFileName),"Arc6DataOwner",false);
            ValidateIdentity(owner,installLegacy);
            if(owner.MigrationId!=record.MigrationId)throw new InvalidDataException("ARC6 data ownership does not match the installation binding.");
            return programData;
        }
        static void ValidateIdentity(Record record,ServerDataPaths legacy){
            // Instance ids compare exactly, and install roots compare ignoring case.
            if(!string.Equals(record.InstanceId,legacy.InstanceId,StringComparison.Ordinal)||!string.Equals(record.InstallRoot,legacy.InstallRoot,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("ARC6 data is bound to a different installation or licensed callsign.");
        }
        static void RejectReparseAncestors(string path){
            DirectoryInfo current=new DirectoryInfo(path);
            // The walk goes from the given directory through each Parent until the root, whose
            // Parent is null.
            while(current!=null){if((File.GetAttributes(current.FullName)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("ARC6 data binding cannot use a redirected directory.");current=current.Parent;}
        }
        /// <summary>
        /// Returns null only when the file is absent and allowAbsent is set, and every other
        /// problem throws.
        /// </summary>
        static Record Read(string path,string element,bool allowAbsent){
                FileStream stream;
                try{stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);}
                catch(FileNotFoundException){if(allowAbsent)return null;throw;}
                using(stream){
                // The byte length is checked before parsing, and MaxCharactersInDocument applies
                // the same 8192 limit to characters.
                if(stream.Length>8192)throw new InvalidDataException("ARC6 data binding is too large.");
                // A reparse point at the record file itself is refused.
                if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("ARC6 data binding cannot be a redirected file.");
                XmlReaderSettings settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=8192,IgnoreWhitespace=true};
                using(XmlReader reader=XmlReader.Create(stream,settings)){
                    reader.MoveToContent();
                    // The root must be an element without a namespace that has exactly four
                    // attributes, with version set to 1. With instanceId, installRoot and
                    // migrationId read below, that leaves room for no other attribute.
                    if(reader.NodeType!=XmlNodeType.Element||reader.Name!=element||reader.NamespaceURI.Length!=0||reader.AttributeCount!=4||reader.GetAttribute("version")!="1")throw new InvalidDataException("Unsupported ARC6 data binding format.");
                    string instance=reader.GetAttribute("instanceId");string root=reader.GetAttribute("installRoot");Guid migration;
                    // migrationId must be in D form, 32 hex digits in hyphenated groups, and must
                    // not be Guid.Empty.
                    if(!Guid.TryParseExact(reader.GetAttribute("migrationId"),"D",out migration)||migration==Guid.Empty)throw new InvalidDataException("ARC6 data binding requires a migration identity.");
                    string normalized=ServerDataPaths.NormalizeInstanceId(instance);
                    if(normalized!=instance)throw new InvalidDataException("ARC6 data binding identity is not canonical.");
                    // Building legacy paths puts the root in canonical form, and the stored root
                    // must already equal that form, ignoring case.
                    ServerDataPaths normalizedPaths=ServerDataPaths.Legacy(root,instance);
                    if(!string.Equals(normalizedPaths.InstallRoot,root,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("ARC6 data binding installation path is not canonical.");
                    // Both an empty root element and one with a separate end tag are accepted. Any
                    // child element or text leaves MoveToContent on a node other than None, and
                    // the record is rejected.
                    reader.ReadStartElement(element);if(reader.NodeType==XmlNodeType.EndElement)reader.ReadEndElement();if(reader.MoveToContent()!=XmlNodeType.None)throw new InvalidDataException("Unexpected content in ARC6 data binding.");
                    return new Record{InstanceId=instance,InstallRoot=normalizedPaths.InstallRoot,MigrationId=migration};
                }
            }
        }
        /// <summary>
        /// Holds the three identity values parsed from a binding, owner or destination file, with
        /// InstallRoot in canonical form.
        /// </summary>
        sealed class Record { public string InstanceId;public string InstallRoot;public Guid MigrationId; }
    }
}
