using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ArcEngine.ArcCaches;
using ArcEngine.ArcDatabase;
using ArcShared.ArcUtils;
using ArcShared.MaintenanceUpdates;
using log4net;

namespace ArcEngine.ArcObjs
{
    /// <summary>
    /// The daily node maintenance: history retention purges, log file retention, reference
    /// dataset downloads (activated only after they validate, so the file watchers reload them)
    /// and, when asked, the FCC/VE callbook refresh. Each step fails on its own; the others run.
    /// </summary>
    internal sealed class ArcNodeMaintenance
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly ObjectManager om;

        /// <summary>Cache setting name (a CacheCfgManager property) to the file in the setup folder.</summary>
        private static readonly string[][] Datasets =
        {
            new[] { "BandMode", "BandMode.dat" },
            new[] { "DxCluster", "DxCluster.dat" },
            new[] { "Foc", "FocMembers.dat" },
            new[] { "Lotw", "LotwUsers.dat" },
            new[] { "MasterCall", "Master.scp.dat" },
            new[] { "Top100", "DxPubTop100.dat" },
            new[] { "BadWord", "BadWord.dat" },
            new[] { "CallBlock", "CallBlock.dat" },
            new[] { "ConnectBlock", "ConnectBlock.dat" },
            new[] { "DxSpotBlock", "DxSpotBlock.dat" },
            new[] { "IpLockout", "IpLockout.dat" }
        };

        internal ArcNodeMaintenance(ObjectManager om)
        {
            this.om = om;
        }

        /// <summary>The reference datasets other than CTY are weekly: the daily schedule sets this on Sundays only.</summary>
        internal bool WeeklyDatasets = true;

        /// <summary>Queues the maintenance as the exclusive maintenance job.</summary>
        internal bool QueueNow(bool refreshCallbook)
        {
            return om.Timers != null && om.Timers.QueueExclusiveMaintenance(Run, refreshCallbook);
        }

        private void Run(object refreshCallbook)
        {
            Process(refreshCallbook is bool && (bool)refreshCallbook);
        }

        internal void Process(bool refreshCallbook = false)
        {
            var timer = new PrecisionTimer();
            timer.Start();
            Log.Info("Node maintenance started.");
            var cfg = om.ArcServerCfg;
            Step("history retention", () =>
            {
                DxMaintenance.Purge(cfg);
                AnnMaintenance.Purge(cfg);
                WxMaintenance.Purge(cfg);
                WwvMaintenance.Purge(cfg);
                WcyMaintenance.Purge(cfg);
                LogMaintenance.Purge(cfg);
                MailMaintenance.Purge(cfg);
                TalkMaintenance.Purge(cfg);
                UserMaintenance.Purge(om);
            });
            Step("log file retention", () => LogFileMaintenance.ScrubLogs(cfg));
            if (!RecoveryRuntime.IsOffline)
            {
                Step("CTY dataset", () => DownloadCty(cfg));
                foreach (var dataset in WeeklyDatasets ? Datasets : new string[0][])
                {
                    Step(dataset[0] + " dataset", () => DownloadDataset(cfg, dataset[0], dataset[1]));
                }
                if (refreshCallbook)
                {
                    Step("FCC/VE callbook", () =>
                    {
                        var callbook = cfg.Caches.Callbook;
                        if (!new UsVeCallbookUpdate().Process(callbook.FccUrl, callbook.VeUrl, callbook.BuildArc4Callbook))
                        {
                            Log.Warn("FCC/VE callbook refresh failed; review earlier errors.");
                        }
                    });
                }
            }
            timer.Stop();
            Log.Info(timer + "Node maintenance completed.");
        }

        private static void Step(string name, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Log.Error("Node maintenance step failed: " + name + ".", ex);
            }
        }

        internal static void DownloadCty(ArcServerConfig.ArcServerCfg cfg)
        {
            var cty = cfg.Caches.Cty;
            if (!cty.AutoDownload || string.IsNullOrWhiteSpace(cty.Url))
            {
                return;
            }
            var update = new CtyUpdate();
            if (update.Download(cty.Url) && update.VerifyCopyDelete())
            {
                Log.Info("CTY dataset refreshed.");
            }
        }

        /// <summary>
        /// The calls of the ARRL activity CSV (call,date,time) or of a one-call-per-line list, one
        /// a line, as the LoTW cache reads them.
        /// </summary>
        private static string[] LotwCalls(string path)
        {
            var calls = File.ReadLines(path)
                .Where(line => !line.StartsWith("#", StringComparison.Ordinal))
                .Select(line => line.Split(',')[0].Trim().ToUpperInvariant())
                .Where(call => call.Length > 0)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            if (calls.Length == 0)
            {
                throw new InvalidDataException("LotwUsers.dat holds no callsigns.");
            }
            return calls;
        }

        /// <summary>
        /// Downloads one dataset whose AutoDownload is on into the download folder, checks it and
        /// swaps it into the setup folder, keeping the old file as .previous. The legacy IP
        /// lockout list is no longer downloaded once IP rules have moved into Security.
        /// </summary>
        internal static void DownloadDataset(ArcServerConfig.ArcServerCfg cfg, string name, string file)
        {
            if (name == "IpLockout" && cfg.Security.LegacyIpMigrationRevision >= 1)
            {
                return;
            }
            var settings = typeof(ArcServerConfig.Caches.CacheCfgManager).GetProperty(name)?.GetValue(cfg.Caches, null);
            if (settings == null)
            {
                return;
            }
            var auto = settings.GetType().GetProperty("AutoDownload")?.GetValue(settings, null) as bool?;
            var url = settings.GetType().GetProperty("Url")?.GetValue(settings, null) as string;
            if (auto != true || string.IsNullOrWhiteSpace(url))
            {
                return;
            }
            var candidate = Path.Combine(ServerDataRuntime.DownloadRoot, "Content", file);
            var target = Path.Combine(ServerDataRuntime.SetupDataRoot, file);
            try
            {
                if (!HostedDatasets.Download(url, candidate))
                {
                    return;
                }
                HostedDatasets.Validate(file, candidate);
                if (name == "Lotw")
                {
                    File.WriteAllLines(candidate, LotwCalls(candidate));
                }
                if (LocalPolicyFiles.Names.Contains(name))
                {
                    LocalPolicyFiles.Parse(name, File.ReadAllText(candidate));
                }
                Directory.CreateDirectory(ServerDataRuntime.SetupDataRoot);
                if (DatasetFileActivation.ActivateWithBackup(candidate, target, path => new FileInfo(path).Length > 0, target + ".previous"))
                {
                    Log.Info(name + " dataset refreshed.");
                }
                else
                {
                    Log.Warn(name + " dataset was not activated; the current file stays in use.");
                }
            }
            finally
            {
                try { if (File.Exists(candidate)) File.Delete(candidate); }
                catch (Exception ex) { Log.Warn(name + " dataset staging cleanup failed: " + ex.Message); }
            }
        }
    }
}
