/*
 * Checks engine rules without a running server or socket. User and node command configurations
 * must resolve through their lookups and Factory to handler classes. The initial server
 * configuration must round-trip through disk with its identity, each callbook county table must
 * list every county and place once, and fresh SQLite databases are created only once and hold the
 * history tables. xUnit makes a new instance for each test, so each test gets its own temp folder,
 * made in the constructor and removed in Dispose. The ServerDataRuntime collection keeps this
 * class from running in parallel with the other class that configures the same static runtime.
 */
using System;
using System.IO;
using System.Linq;
using ArcEngine.ArcCmds;
using ArcEngine.ArcCmds.NodeProcessor;
using ArcEngine.ArcCmds.UserProcessor;
using ArcEngine.ArcDatabase;
using ArcEngine.ArcServerConfig;
using ArcShared.ArcUtils;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ArcEngine.Tests
{
    [Collection("ServerDataRuntime")]
    public class EngineRulesTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance, so no two tests share files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "arc-engine-" + Guid.NewGuid().ToString("N"));

        public EngineRulesTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            // A recursive delete, because tests leave a configuration file and SQLite databases
            // inside the folder.
            Directory.Delete(root, true);
        }

        [Fact]
        public void EveryRegisteredUserCommandResolvesToItsClass()
        {
            var lookup = new UserCmdLookup();
            var factory = new Factory();
            foreach (UserCmdCfg cfg in new UserCmdCfgs().List)
            {
                // Every configured user command must work both ways: its definition text finds its
                // tag by class name, and the Factory can build that class.
                Assert.Equal(cfg.ClassName, lookup.GetCmdTag(cfg.Definition).ClassName);
                Assert.NotNull(factory.GetNodeUserCommand(cfg.ClassName));
            }
            // The lowercase shorthand "sh dx" also resolves to ShowDx, while an unknown command
            // gives null rather than throwing.
            Assert.Equal("ShowDx", lookup.GetCmdTag("sh dx").ClassName);
            Assert.Null(lookup.GetCmdTag("sh nothing"));
        }

        [Fact]
        public void NodeLinesReachTheirHandlers()
        {
            var lookup = new NodeCmdLookup();
            var factory = new Factory();
            foreach (NodeCmdCfg cfg in new NodeCmdCfgs().List)
                Assert.NotNull(factory.GetNodeUserCommand(cfg.CodeName));
            // The lookup is keyed by rx.CmdKey, which the RxNodeUserCmd takes from this node line.
            var rx = new RxNodeUserCmd { Msg = "PC11^14025.0^K1ABC^14-Dec-2026^1234Z^CQ^W1AW^WELVONEX^H1^~" };
            Assert.Equal("Pc11DxSpot", lookup.GetCmdTag(rx.CmdKey).CodeName);
            // The configured code name Pc11DxSpot and the handler class DxSpotPc11 differ, so the
            // Factory maps names rather than treating them as type names.
            Assert.Equal("DxSpotPc11", factory.GetNodeUserCommand("Pc11DxSpot").GetType().Name);
        }

        [Fact]
        public void ConfigurationRoundTripsWithIdentityAndListenerDefaults()
        {
            // Data paths use the legacy layout rooted in this test's folder, with node call W1AW,
            // the same call Init reads below.
            ServerDataRuntime.Configure(ServerDataPaths.Legacy(root, "W1AW"));
            var identity = new ServerIdentity { Call = "W1AW", Id = Guid.NewGuid() };

            ArcServerCfg.CreateInitialConfiguration(ArcServerCfg.ConfigPath, identity);
            ArcServerCfg cfg = ArcServerCfg.Init("W1AW");

            // The identity read back from the saved file carries the same Guid that was written.
            Assert.Equal(identity.Id, ServerIdentityStore.Read(ArcServerCfg.ConfigPath).Id);
            // Every default listener starts disabled; Setup enables them.
            Assert.Contains(cfg.IoDevices.Server.List, s => s.Type == ArcInterfaces.Io.ServerIoType.Telnet && s.Port == 7373 && !s.Enabled);
            // With every listener disabled, there are no Telnet server ports to report.
            Assert.Empty(cfg.GetTelnetServerPorts());
            // Creating the initial configuration again over the existing file throws IOException
            // instead of overwriting it.
            Assert.Throws<IOException>(() => ArcServerCfg.CreateInitialConfiguration(ArcServerCfg.ConfigPath, identity));
        }

        [Fact]
        public void CountyTablesHoldEachCountyOnceInItsOwnPlace()
        {
            foreach (int table in new[] { 1, 2 })
            {
                var counties = new System.Collections.Generic.HashSet<string>();
                var places = new System.Collections.Generic.HashSet<string>();
                // Zip codes are scanned upward from table*10000 (10000 for table 1, 20000 for
                // table 2) until the first missing row, so a table must be contiguous to be
                // checked in full.
                for (int zip = table * 10000; ; zip++)
                {
                    var row = ArcCallbookExt.CbExtLookup.GetCallbookExtensionDat(zip.ToString());
                    if (row == null) break;
                    // HashSet.Add returns false for a key it already holds, so a county listed
                    // twice in one ARRL section fails, and the county is shown as the message.
                    Assert.True(counties.Add(row.ArrlSection + "/" + row.County), row.County);
                    // The place key is section, grid square, latitude and longitude, so two
                    // counties of one section with identical coordinates also fail.
                    Assert.True(places.Add(row.ArrlSection + "/" + row.GridSquare + "/" + row.Lat + "/" + row.Lon), row.County);
                }
            }
        }

        [Fact]
        public void FreshDatabasesHoldTheHistoryTables()
        {
            string history = "Data Source=" + Path.Combine(root, "ArClusterDb.sqlite");
            string local = "Data Source=" + Path.Combine(root, "ArClusterLocalDb.sqlite");

            // The first call creates both database files and returns 2; the second finds both
            // present and returns 0.
            Assert.Equal(2, FreshDatabaseCreation.EnsureMissing(history, local, root));
            Assert.Equal(0, FreshDatabaseCreation.EnsureMissing(history, local, root));
            using (var connection = new SqliteConnection(history))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = "SELECT name FROM sqlite_master WHERE type='table'";
                var tables = new System.Collections.Generic.List<string>();
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) tables.Add(reader.GetString(0));
                // All seven history tables must exist in the history database.
                foreach (string table in new[] { "Ann", "Dx", "Log", "Mail", "Talk", "WWV", "Wx" })
                    Assert.Contains(table, tables);
            }
        }
    }
}
