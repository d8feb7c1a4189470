/*
 * Checks a copied runtime folder, passed as the only argument, without starting a server. It loads
 * the server config, requires a stored server identity, and for each of two database roles
 * validates the connection string, confirms it names the expected SQLite file inside the copy, and
 * verifies it. Any leftover SQL Server Compact file fails the check; success prints PASS and
 * returns 0.
 */
using ArcEngine.ArcDatabase.Sqlite;
using ArcEngine.ArcServerConfig;
using ArcShared.ArcUtils;
using Microsoft.Data.Sqlite;
using System;
using System.IO;
using System.Xml;

internal static class SqliteStageProbe
{
    private static int Main(string[] args)
    {
        try
        {
            if (args.Length != 1) throw new ArgumentException("Copied runtime required.");
            string root = Path.GetFullPath(args[0]);
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            string configPath = Path.Combine(root, "Cfg", "ArcServerCfg.xml");
            // DTDs are prohibited and no resolver is set, so no entities expand and nothing
            // external is fetched; documents over 16777216 characters are rejected.
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 16777216L };
            using (XmlReader r = XmlReader.Create(configPath, settings)) doc.Load(r);
            if (ServerIdentityStore.Read(Path.Combine(root, "Cfg", "ArcServerCfg.xml")) == null) throw new InvalidDataException("Server identity required before publication.");
            // Each tuple holds the config element name, the expected file under root, and a flag
            // passed to Verify.
            foreach (Tuple<string, string, bool> c in new[] {
                Tuple.Create("DbConnect", "ArClusterDb.sqlite", true),
                Tuple.Create("LocalDbConnect", "ArClusterLocalDb.sqlite", false)})
            {
                XmlNode n = doc.SelectSingleNode("/ArcServer/Configuration/" + c.Item1);
                if (n == null) throw new InvalidDataException("Database role missing.");
                Configuration.ValidateDatabaseConnection(n.InnerText);
                SqliteConnectionStringBuilder b = new SqliteConnectionStringBuilder(n.InnerText);
                // A relative source resolves against root, so "ArClusterDb.sqlite" becomes
                // root\ArClusterDb.sqlite; the case-insensitive match then rejects any other path.
                string file = Path.GetFullPath(Path.IsPathRooted(b.DataSource) ? b.DataSource : Path.Combine(root, b.DataSource));
                if (!string.Equals(file, Path.Combine(root, c.Item2), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Copied probe must not open an installed database.");
                // Writes the absolute path back so Verify opens the file just checked.
                b.DataSource = file;
                SqliteDatabasePreparation.Verify(b.ToString(), c.Item3);
            }
            foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                if (Path.GetExtension(f).Equals(".sdf", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(f).IndexOf("sqlce", StringComparison.OrdinalIgnoreCase) >= 0 || Path.GetFileName(f).IndexOf("SqlServerCe", StringComparison.OrdinalIgnoreCase) >= 0)
                    throw new InvalidDataException("Legacy payload remains in native stage.");
            Console.WriteLine("SQLITE_STAGE_PROBE|PASS|identity, native pair/roles/integrity, no legacy payload; no server start");
            return 0;
        }
        catch (Exception e) { Console.Error.WriteLine("SQLITE_STAGE_PROBE|FAILED|" + e.GetType().Name); return 1; }
    }
}
