/*
 * Tests the node's data upkeep against a fresh instance configured under a temp root for each
 * test. The Dx purge is checked by age and then by maximum count. Dataset downloads are served by
 * LocalHost, an HTTP listener on a free loopback port, then activated and read back through new
 * cache objects. A rejected country download must leave the active file alone, and a watched
 * setup-file change must reload the country cache. The FCC and VE callbook is built from small
 * prepared files and then queried. The class shares the "ServerDataRuntime" collection, since it
 * reconfigures the static runtime paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ArcEngine.ArcCaches;
using ArcEngine.ArcDatabase;
using ArcEngine.ArcDatabase.Sqlite;
using ArcEngine.ArcObjs;
using ArcEngine.ArcServerConfig;
using ArcEngine.ArcServerConfig.Caches;
using ArcEngine.Callbook;
using ArcShared.ArcUtils;
using Xunit;

namespace ArcEngine.Tests
{
    /// <summary>
    /// The node's data upkeep: daily maintenance (purges, dataset downloads), the setup-folder
    /// watch and the FCC/VE callbook. Country and super-check-partial data come from Debian's
    /// hamradio-files package, served from 127.0.0.1.
    /// </summary>
    [Collection("ServerDataRuntime")]
    public class MaintenanceTests : IDisposable
    {
        /// <summary>
        /// These paths must exist, because the download tests read their bytes directly.
        /// </summary>
        private const string DebianCty = "/usr/share/hamradio-files/cty.dat";
        private const string DebianMasterScp = "/usr/share/hamradio-files/MASTER.SCP";
        /// <summary>
        /// This country file knows only the prefix 1A, so W1AW resolves to nothing until a full
        /// file is activated.
        /// </summary>
        private const string OneCountryCty = "Sov Mil Order of Malta:   15:  28:  EU:   41.90:   -12.43:    -1.0:  1A:\n    1A;\n";
        private readonly string root = Path.Combine(Path.GetTempPath(), "arc-maint-" + Guid.NewGuid().ToString("N"));

        public MaintenanceTests()
        {
            Directory.CreateDirectory(root);
            ServerDataRuntime.Configure(ServerDataPaths.Legacy(root, "W1AW"));
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Writes the initial configuration for a new identity at the runtime's config path, then
        /// loads it by call.
        /// </summary>
        private static ArcServerCfg Configuration()
        {
            ArcServerCfg.CreateInitialConfiguration(ArcServerCfg.ConfigPath, new ServerIdentity { Call = "W1AW", Id = Guid.NewGuid() });
            return ArcServerCfg.Init("W1AW");
        }

        /// <summary>Serves the given paths on 127.0.0.1 until disposed; anything else is 404.</summary>
        private sealed class LocalHost : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            internal readonly string Prefix;

            /// <summary>
            /// Binding port 0 makes the OS pick a free port. The probe is stopped at once so that
            /// HttpListener can take that port.
            /// </summary>
            internal LocalHost(IDictionary<string, byte[]> files)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Prefix = "http://127.0.0.1:" + port + "/";
                listener.Prefixes.Add(Prefix);
                listener.Start();
                // GetContext throws once Dispose closes the listener. The catch then ends the
                // loop, and IsBackground keeps the thread from holding the process open.
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            var context = listener.GetContext();
                            byte[] body;
                            // The key is the URL path without its leading slash, so ".../cty.dat"
                            // looks up "cty.dat". An unknown path gives 404 with an empty body.
                            context.Response.StatusCode = files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out body) ? 200 : 404;
                            if (body != null) context.Response.OutputStream.Write(body, 0, body.Length);
                            context.Response.Close();
                        }
                    }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
            }

            public void Dispose()
            {
                listener.Close();
            }
        }

        private static void Insert(string connectionString, DateTime dts, string call)
        {
            using (var db = SqliteStore.Open(connectionString))
            using (var command = db.CreateCommand())
            {
                command.CommandText = "INSERT INTO Dx (Dts, Call) VALUES (@dts, @call)";
                // StoreValue turns the DateTime into the form the store keeps. Purge compares ages
                // against that stored form.
                command.Parameters.AddWithValue("@dts", SqliteStore.StoreValue(dts));
                command.Parameters.AddWithValue("@call", call);
                command.ExecuteNonQuery();
            }
        }

        private static string Calls(string connectionString)
        {
            using (var db = SqliteStore.Open(connectionString))
            using (var command = db.CreateCommand())
            {
                // Calls are sorted before they are concatenated, so the result reads like
                // "K1A,K1B,K1C" whatever the insert order.
                command.CommandText = "SELECT group_concat(Call, ',') FROM (SELECT Call FROM Dx ORDER BY Call)";
                return Convert.ToString(command.ExecuteScalar());
            }
        }

        [Fact]
        public void DxPurgeRemovesRowsPastTheirDaysAndAboveTheMaximum()
        {
            var cfg = Configuration();
            string history = cfg.Configuration.DbConnect;
            FreshDatabaseCreation.EnsureMissing(history, cfg.Configuration.LocalDbConnect, ServerDataRuntime.InstanceRoot);
            // Dated one day past DbDaysToKeep, "OLD" is the only row the age purge removes.
            Insert(history, DateTime.UtcNow.AddDays(-cfg.Caches.Dx.DbDaysToKeep - 1), "OLD");
            Insert(history, DateTime.UtcNow.AddHours(-3), "K1A");
            Insert(history, DateTime.UtcNow.AddHours(-2), "K1B");
            Insert(history, DateTime.UtcNow.AddHours(-1), "K1C");

            DxMaintenance.Purge(cfg);
            Assert.Equal("K1A,K1B,K1C", Calls(history));

            // With a cap of 2, the oldest remaining row, K1A, is dropped and the two newest stay.
            cfg.Caches.Dx.DbMaxSpots = 2;
            DxMaintenance.Purge(cfg);
            Assert.Equal("K1B,K1C", Calls(history));
        }

        [Fact]
        public void DatasetDownloadsActivateAndTheCachesReadThem()
        {
            var cfg = Configuration();
            string setup = Directory.CreateDirectory(ServerDataRuntime.SetupDataRoot).FullName;
            // Active files exist beforehand, so activation must replace them. The old
            // Master.scp.dat is expected back as ".previous".
            File.WriteAllText(Path.Combine(setup, "cty_wt_mod.dat"), OneCountryCty);
            File.WriteAllText(Path.Combine(setup, "Master.scp.dat"), "K1OLD\n");
            var files = new Dictionary<string, byte[]>
            {
                { "cty.dat", File.ReadAllBytes(DebianCty) },
                { "MASTER.SCP", File.ReadAllBytes(DebianMasterScp) },
                { "lotw.csv", System.Text.Encoding.ASCII.GetBytes("W1AW,2026-12-01,10:00:00\nk1abc,2026-11-30,09:00:00\n") }
            };
            using (var host = new LocalHost(files))
            {
                cfg.Caches.Cty.AutoDownload = cfg.Caches.MasterCall.AutoDownload = cfg.Caches.Lotw.AutoDownload = true;
                cfg.Caches.Cty.Url = host.Prefix + "cty.dat";
                cfg.Caches.MasterCall.Url = host.Prefix + "MASTER.SCP";
                cfg.Caches.Lotw.Url = host.Prefix + "lotw.csv";

                // DownloadDataset takes the cache section name and the target file name in the
                // setup folder.
                ArcNodeMaintenance.DownloadCty(cfg);
                ArcNodeMaintenance.DownloadDataset(cfg, "MasterCall", "Master.scp.dat");
                ArcNodeMaintenance.DownloadDataset(cfg, "Lotw", "LotwUsers.dat");
            }

            // New cache objects read the activated files from disk.
            Assert.Equal("K", new CtyCache().CtyInfoFromCall("W1AW").Cty);
            var master = new MasterCallCache();
            // A call taken from the Debian file must now be known, and K1OLD, from the replaced
            // file only, must not.
            Assert.True(master.IsInMasterCall(File.ReadAllLines(DebianMasterScp)[5]));
            Assert.False(master.IsInMasterCall("K1OLD"));
            Assert.Equal("K1OLD\n", File.ReadAllText(Path.Combine(setup, "Master.scp.dat.previous")));
            var lotw = new LotwCache();
            Assert.True(lotw.IsLotw("W1AW") && lotw.IsLotw("K1ABC"));
        }

        [Fact]
        public void RejectedCtyDownloadKeepsTheActiveFile()
        {
            string active = Path.Combine(Directory.CreateDirectory(ServerDataRuntime.SetupDataRoot).FullName, "cty_wt_mod.dat");
            File.WriteAllText(active, OneCountryCty);
            var files = new Dictionary<string, byte[]> { { "page", System.Text.Encoding.ASCII.GetBytes("<!DOCTYPE html><html></html>") } };
            using (var host = new LocalHost(files))
            {
                var update = new CtyUpdate();
                // The missing path returns 404, so Download is false, and the && skips
                // VerifyCopyDelete.
                Assert.False(update.Download(host.Prefix + "missing") && update.VerifyCopyDelete());
                // The HTML page downloads successfully, but verification rejects it, so the active
                // file stays as written.
                Assert.True(update.Download(host.Prefix + "page"));
                Assert.False(update.VerifyCopyDelete());
            }
            Assert.Equal(OneCountryCty, File.ReadAllText(active));
        }

        [Fact]
        public void ChangedSetupFileReloadsItsCache()
        {
            string setup = Directory.CreateDirectory(ServerDataRuntime.SetupDataRoot).FullName;
            File.WriteAllText(Path.Combine(setup, "cty_wt_mod.dat"), OneCountryCty);
            var cty = new CtyCache();
            // Only prefix 1A is known here, so W1AW gives null.
            Assert.Null(cty.CtyInfoFromCall("W1AW"));
            using (var monitor = new DirectoryMonitor(setup))
            {
                // The handler reloads the cache when the country file changes, and throws to
                // report to the monitor that Reload returned false.
                monitor.Change += path => { if (Path.GetFileName(path) == "cty_wt_mod.dat" && !cty.Reload()) throw new IOException("deferred"); };
                monitor.Start();
                string candidate = Path.Combine(root, "cty.candidate");
                File.Copy(DebianCty, candidate);
                // Activation puts the full Debian file in place of the watched file, and that
                // replacement raises the change event.
                Assert.True(ArcShared.MaintenanceUpdates.DatasetFileActivation.Activate(candidate, Path.Combine(setup, "cty_wt_mod.dat"), null));
                var wait = System.Diagnostics.Stopwatch.StartNew();
                // Polls every 100 ms, for at most 4 seconds, until Revision reaches 2. The
                // assertion below fails if no reload happened.
                while (cty.Revision < 2 && wait.Elapsed < TimeSpan.FromSeconds(4))
                    Thread.Sleep(100);
            }
            Assert.Equal("K", cty.CtyInfoFromCall("W1AW").Cty);
        }

        [Fact]
        public void CallbookBuiltFromFccAndVeFilesAnswersLookUps()
        {
            string prepared = Directory.CreateDirectory(Path.Combine(root, "prepared")).FullName;
            // W1AW has status A and expires in 2030. K1OLD has status E and expired in 2010, and
            // the callbook later does not find it.
            File.WriteAllLines(Path.Combine(prepared, "HD.dat"), new[]
            {
                "HD|100|0000000100||W1AW|A|HA|01/01/2020|01/01/2030||||||||||",
                "HD|101|0000000101||K1OLD|E|HA|01/01/2000|01/01/2010||||||||||"
            });
            File.WriteAllLines(Path.Combine(prepared, "AM.dat"), new[] { "AM|100|0000000100||W1AW|E|||", "AM|101|0000000101||K1OLD|G|||" });
            File.WriteAllLines(Path.Combine(prepared, "EN.dat"), new[]
            {
                "EN|100|0000000100||W1AW|L|L00100|ARRL|Hiram|P|Maxim|||||225 Main St|Newington|CT|06111|||",
                "EN|101|0000000101||K1OLD|L|L00101||Old|A|Timer|||||1 Elm St|Hartford|CT|06101|||"
            });
            // The VE record is fixed width: call 7, given name 36, surname 36, address 71, city
            // 36, province 3, postal code 10, then qualifications.
            File.WriteAllText(Path.Combine(prepared, "amateur.txt"),
                "VE3ABC".PadRight(7) + "John".PadRight(36) + "Smith".PadRight(36) + "10 King St".PadRight(71) + "Toronto".PadRight(36) + "ON".PadRight(3) + "M5H 2N2".PadRight(10) + "A B\n");
            // The US and VE indexes are built and written, and the index format is marked, before
            // Publish takes the folder.
            var us = new UsCallbook(prepared);
            us.BuildIndexes();
            us.WriteIndexFiles();
            var ve = new VeCallbook(prepared);
            ve.BuildIndex();
            ve.WriteIndexFile();
            CallbookFileActivation.WriteCurrentIndexFormat(prepared);

            var callbook = new UsVeCallbook(Path.Combine(root, "callbook"));
            // Before Publish, the callbook has no data and finds nothing.
            Assert.Null(callbook.Search("W1AW"));
            callbook.Publish(prepared);

            // A lowercase call is found, and its second argument is the country prefix.
            Assert.Equal("CT", callbook.Search("w1aw", "K").State);
            Assert.Null(callbook.Search("K1OLD"));
            Assert.Equal("ON", callbook.Search("VE3ABC", "VE").State);
            // A prefix that does not fit the call gives null.
            Assert.Null(callbook.Search("VE3ABC", "G"));
            // ShowHam's text includes the city from the EN record.
            Assert.Contains("Newington", callbook.ShowHam("W1AW"));
        }
    }
}
