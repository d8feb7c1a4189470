/*
 * Exercises, each test in its own temp root, the rules behind the setup and maintenance helpers.
 * These are the instance catalog's register, read, refuse and remove steps, its path containment
 * check, the one-time disabling of legacy telnet feeds, and the SQL CE to SQLite copy with
 * identity continuation. The last test runs SqliteStageProbe.exe as a child process and checks its
 * exit code and first output line. Write and Config build the input files that the tests then hand
 * to the code under test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Arc6Upgrade;
using ArcEngine.ArcDatabase;
using ArcEngine.ArcDatabase.Sqlite;
using ArcEngine.ArcServerConfig;
using ArcEngine.ArcServerConfig.Io;
using ArcInterfaces.Io;
using ArcShared.ArcUtils;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ArcEngine.Tests
{
    /// <summary>
    /// The rules the helper programs rest on: the instance catalog of the setup programs, the legacy
    /// telnet disable, the SQL CE conversion and the stage probe.
    /// </summary>
    public class HelperProgramTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "arc-helpers-" + Guid.NewGuid().ToString("N"));

        public HelperProgramTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// The name is relative to the root and may hold "/" subfolders, for example
        /// "kit/ARC6-Setup.exe". Missing parent folders are created, and the full path comes back.
        /// </summary>
        private string Write(string name, string text)
        {
            string path = Path.Combine(root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Builds a draft configuration for a new identity, lets the caller change it, and saves it
        /// so that a failed save throws. Returning the path lets a test pass the call inline.
        /// </summary>
        private static string Config(string path, Action<ArcServerCfg> change)
        {
            ArcServerCfg cfg = ArcServerCfg.CreateInitialDraft(new ServerIdentity { Call = "W1AW", Id = Guid.NewGuid() });
            change(cfg);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            cfg.SaveToFileOrThrow(path);
            return path;
        }

        [Fact]
        public void CatalogRegistersListsAndRemovesAnInstance()
        {
            // The installation holds one program file, ArcServer.exe, which is also the only entry
            // listed in ProgramFiles.
            string installation = Path.Combine(root, "Arc");
            Write("Arc/ArcServer.exe", "program");
            string setup = Write("kit/ARC6-Setup.exe", "setup"), maintenance = Write("kit/maintenance.exe", "maintenance");
            var record = new InstanceRecord { Format = 1, Id = InstanceCatalog.RegistrationId(Guid.NewGuid().ToString("D"), installation), Call = "W1AW",
                Installation = InstanceCatalog.LocalPath(installation), Version = "6.6.141.0", ProgramFiles = new[] { "ArcServer.exe" }, CreateStartMenu = false };
            InstanceCatalog.Register(record, maintenance, setup);

            // The stored InstallerHash is the SHA-256 of the setup file in uppercase hex without
            // separators. BitConverter gives "AB-CD-…", and removing the dashes turns that into
            // "ABCD…".
            InstanceRecord stored = InstanceCatalog.Read(installation);
            Assert.Equal(record.Id, stored.Id);
            using (SHA256 sha = SHA256.Create())
                Assert.Equal(BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(setup))).Replace("-", ""), stored.InstallerHash);
            // Passing null to RegisteredInstallations is enough for this registration to be found.
            Assert.Contains(InstanceCatalog.RegisteredInstallations(null), r => r.Id == record.Id);
            InstanceCatalog.AssertRegistrationOwner(stored);
            // A record copied beside another installation is refused there.
            string other = Path.Combine(root, "Other");
            // The record is copied byte for byte into another installation's control folder. Read
            // there must throw, because the record names a different installation.
            Directory.CreateDirectory(InstanceCatalog.Control(other));
            File.Copy(Path.Combine(InstanceCatalog.Control(installation), "instance.json"), Path.Combine(InstanceCatalog.Control(other), "instance.json"));
            Assert.Throws<InvalidDataException>(() => InstanceCatalog.Read(other));

            // Program files go only after the removal is recorded; the record stays, marked removed.
            Assert.Throws<InvalidOperationException>(() => InstanceCatalog.RemovePrograms(stored));
            InstanceCatalog.BeginRemoval(stored, false, null);
            InstanceCatalog.RemovePrograms(stored);
            // The installation folder is gone, yet Read still returns the record with Removed set,
            // and the registered list no longer includes it.
            Assert.False(Directory.Exists(installation));
            Assert.True(InstanceCatalog.Read(installation).Removed);
            Assert.DoesNotContain(InstanceCatalog.RegisteredInstallations(null), r => r.Id == record.Id);
        }

        /// <summary>
        /// Each case must be refused: a parent step, a subfolder followed by two parent steps, and
        /// an absolute path.
        /// </summary>
        [Theory]
        [InlineData("../outside.txt")]
        [InlineData("Cfg/../../outside.txt")]
        [InlineData("/etc/passwd")]
        public void CatalogRefusesPathsOutsideTheirFolder(string relative)
        {
            Assert.Throws<InvalidDataException>(() => InstanceCatalog.OwnedPath(Path.Combine(root, "Arc"), relative));
        }

        [Fact]
        public void LegacyTelnetFeedIsDisabledAndListedOnce()
        {
            // Two enabled telnet clients are set up. Only the second carries an RbnFeedRole, and
            // that role exempts it.
            string cfg = Config(Path.Combine(root, "Cfg", "ArcServerCfg.xml"), c =>
            {
                c.IoDevices.Client.List.Add(new ClientIoCfg(ClientIoType.Telnet, "Old feed", true, "127.0.0.1", 7300, "N1OLD", "W1AW", string.Empty));
                c.IoDevices.Client.List.Add(new ClientIoCfg(ClientIoType.Telnet, "RBN", true, "127.0.0.1", 7000, "CW1RBN", "W1AW", string.Empty) { RbnFeedRole = "CwRtty" });
            });
            string notice = Path.Combine(root, "Cfg", "LegacyTelnetConnections.txt");

            // The first call disables the plain feed and returns 1. The second finds nothing left
            // to disable and returns 0.
            Assert.Equal(1, LegacyTelnetPolicy.DisableFile(cfg, notice));
            Assert.Equal(0, LegacyTelnetPolicy.DisableFile(cfg, notice));

            // The notice lists the disabled feed as "description | host:port | call" exactly once,
            // even after two calls, and never lists the RBN feed.
            Assert.Single(File.ReadAllLines(notice), line => line.Contains("Old feed | 127.0.0.1:7300 | N1OLD"));
            Assert.DoesNotContain("RBN |", File.ReadAllText(notice));
            var saved = new System.Xml.XmlDocument();
            saved.Load(cfg);
            // The saved XML is read back, to check that only the non-RBN device's Enabled element
            // turned false.
            Assert.Equal("false", saved.SelectSingleNode("//ClientIoDevice[Description='Old feed']/Enabled").InnerText);
            Assert.Equal("true", saved.SelectSingleNode("//ClientIoDevice[Description='RBN']/Enabled").InnerText);
        }

        [Fact]
        public void SqlCeConversionCarriesRowsAndIdentity()
        {
            // A stand-in .sdf: a SQLite file declared with SQL CE type names; row 2 was deleted,
            // so the identity must continue at 4, not reuse 2.
            string sdf = Path.Combine(root, "history.sdf");
            // Pooling=False releases the SQLite file when this connection is disposed, so the
            // converter can open it afterwards.
            SqliteStore.InitializeProvider();
            using (var connection = new SqliteConnection("Data Source=" + sdf + ";Pooling=False"))
            using (SqliteCommand command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = "CREATE TABLE Dx (Id INTEGER PRIMARY KEY AUTOINCREMENT, Call nvarchar(20) NOT NULL, Freq float NULL, Dts datetime NULL, Lotw bit NULL);" +
                    "INSERT INTO Dx (Call,Freq,Dts,Lotw) VALUES (@c1,@f1,@d1,@l1),(@c2,@f2,NULL,@l2),(@c3,NULL,@d3,NULL);" +
                    "DELETE FROM Dx WHERE Call=@c2";
                // The array holds name/value pairs, which the loop adds two at a time.
                object[] values = { "@c1", "K1ABC", "@f1", 14025.5, "@d1", "2024-01-02 03:04:05", "@l1", 1, "@c2", "JA1AAA", "@f2", 7010, "@l2", 0, "@c3", "VK2XX", "@d3", "2024-01-02 03:06:05" };
                for (int i = 0; i < values.Length; i += 2) command.Parameters.AddWithValue((string)values[i], values[i + 1]);
                command.ExecuteNonQuery();
            }
            string output = Path.Combine(root, "out");

            SqlCeCopyConverter.Convert("Data Source=" + sdf, sdf, output);

            using (SqliteConnection connection = SqliteStore.Open("Data Source=" + Path.Combine(output, "candidate.sqlite")))
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT Id, Call, Freq, Dts, Lotw FROM Dx ORDER BY Id";
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    // Row 1 comes back as a long Id, a double Freq and bit 1 as 1L. Its datetime
                    // text "2024-01-02 03:04:05" is rewritten as "2024-01-02T03:04:05.0000000".
                    Assert.Equal(new object[] { 1L, "K1ABC", 14025.5, "2024-01-02T03:04:05.0000000", 1L }, Enumerable.Range(0, 5).Select(reader.GetValue).ToArray());
                    Assert.True(reader.Read());
                    // Row 3 keeps Id 3, and its NULL Freq and Lotw stay NULL.
                    Assert.Equal(new object[] { 3L, "VK2XX", DBNull.Value, "2024-01-02T03:06:05.0000000", DBNull.Value }, Enumerable.Range(0, 5).Select(reader.GetValue).ToArray());
                    Assert.False(reader.Read());
                }
                // Rows 1 and 3 remain, so the next identity must be 4, one past the highest Id
                // used.
                command.CommandText = "INSERT INTO Dx (Call) VALUES (@call); SELECT Id FROM Dx WHERE Call=@call";
                command.Parameters.AddWithValue("@call", "N0NEW");
                Assert.Equal(4L, command.ExecuteScalar());
            }
        }

        /// <summary>
        /// The cases are: history inside the copy passes (0); history pointing at the installed
        /// pair fails (1); a leftover .sdf in the copy fails (1).
        /// </summary>
        [Theory]
        [InlineData("Data Source=ArClusterDb.sqlite", false, 0)]
        [InlineData("Data Source=../installed/ArClusterDb.sqlite", false, 1)]
        [InlineData("Data Source=ArClusterDb.sqlite", true, 1)]
        public void StageProbePassesOnlyTheCopiedPair(string history, bool legacyLeft, int exit)
        {
            // The copied runtime holds its own pair; an installed pair sits beside it.
            string copy = Path.Combine(root, "copy"), installed = Path.Combine(root, "installed");
            Directory.CreateDirectory(installed);
            // Both folders get their own database pair, so a misdirected connection string would
            // still find files.
            FreshDatabaseCreation.EnsureMissing("Data Source=ArClusterDb.sqlite", "Data Source=ArClusterLocalDb.sqlite", installed);
            Config(Path.Combine(copy, "Cfg", "ArcServerCfg.xml"), c => c.Configuration.DbConnect = history);
            FreshDatabaseCreation.EnsureMissing("Data Source=ArClusterDb.sqlite", "Data Source=ArClusterLocalDb.sqlite", copy);
            if (legacyLeft) Write("copy/ArClusterDb.sdf", "");

            // Off Windows, the probe runs under mono with its quoted path as the first argument.
            // The quoted copy folder is its only argument of its own.
            string probe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqliteStageProbe.exe");
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            var start = new ProcessStartInfo(windows ? probe : "mono", (windows ? "" : "\"" + probe + "\" ") + "\"" + copy + "\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                // Standard output is read before standard error, so the expected prefix must be at
                // the start of standard output.
                string text = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                // The probe has 30 seconds to exit.
                Assert.True(process.WaitForExit(30000));
                Assert.Equal(exit, process.ExitCode);
                Assert.StartsWith(exit == 0 ? "SQLITE_STAGE_PROBE|PASS" : "SQLITE_STAGE_PROBE|FAILED|InvalidDataException", text);
            }
        }
    }
}
