using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ArcEngine.ArcCaches;
using ArcEngine.ArcCmds.Node.Pc;
using ArcEngine.ArcObjs;
using ArcEngine.ArcServerConfig;
using ArcEngine.ArcServerConfig.Io;
using ArcInterfaces.Io;
using ArcInterfaces.Ui;
using ArcShared.ArcUtils;
using log4net;

namespace ArcEngine
{
    /// <summary>
    /// The public face of the engine for the server windows. ObjectManager keeps its members
    /// internal; each member here hands the work to the engine object that does it.
    /// </summary>
    public sealed class ArCluster
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ArCluster));
        private static readonly Lazy<ArCluster> instance = new Lazy<ArCluster>(() => new ArCluster(ObjectManager.Instance));
        private readonly ObjectManager om;

        private ArCluster(ObjectManager om)
        {
            this.om = om;
        }

        /// <summary>The first access builds the engine (see ObjectManager.Instance).</summary>
        public static ArCluster Instance
        {
            get { return instance.Value; }
        }

        public string Call
        {
            get { return om.ThisNode.Call; }
        }

        public ArcServerCfg GetArcServerCfg()
        {
            return om.ArcServerCfg;
        }

        private static double Now()
        {
            return Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
        }

        #region Health, topology and history

        /// <summary>Full health snapshot, or null before the monitor exists.</summary>
        public HealthData GetHealthData()
        {
            return om.Health == null ? null : om.Health.Snapshot();
        }

        /// <summary>The cheap status-only snapshot for the tab icon and header.</summary>
        public HealthData GetHealthStatus()
        {
            return om.Health == null ? null : om.Health.StatusSnapshot();
        }

        public NetworkTopologySnapshot GetNetworkTopology()
        {
            return om.Pc9x == null ? null : om.Pc9x.NetworkSnapshot();
        }

        public NodeSessionRecord[] GetNodeSessionHistory()
        {
            return om.NodeSessions.Snapshot();
        }

        public UserSessionRecord[] GetUserSessionHistory()
        {
            return om.UserSessions.Snapshot();
        }

        #endregion

        #region Security

        public SecuritySnapshot GetSecuritySnapshot()
        {
            return om.SecurityAdmission.Snapshot(om.ArcServerCfg.Security, Now());
        }

        /// <summary>
        /// How the current rules treat one address. Before the IP migration the inbound rules
        /// are the legacy lockout files, which always reject.
        /// </summary>
        public SecurityIpLookup LookupSecurityIp(string address)
        {
            var security = om.ArcServerCfg.Security;
            var ip = NormalizeManualUserTarget(true, address);
            var legacyFiles = security.LegacyIpMigrationRevision < 1;
            return om.SecurityAdmission.Lookup(security, ip, GetImportedInboundIpRule(ip),
                legacyFiles ? SecurityMode.Enforce : security.LegacyInboundIpMode, legacyFiles, Now());
        }

        public bool ClearIpQuarantine(string address)
        {
            return om.SecurityAdmission.ClearQuarantine(address);
        }

        /// <summary>Clears only the quarantine that was inspected; false when it has changed since.</summary>
        public bool ClearInspectedIpQuarantine(SecurityIpLookup inspected)
        {
            return om.SecurityAdmission.ClearInspectedQuarantine(inspected, Now());
        }

        /// <summary>
        /// The form holds and rules use: a canonical IP address, or the base callsign of a valid
        /// user callsign (all numeric SSIDs). Throws ArgumentException for anything else.
        /// </summary>
        public static string NormalizeManualUserTarget(bool ip, string value)
        {
            if (ip)
            {
                var address = SecurityAdmission.NormalizeIp(value);
                if (address == null)
                {
                    throw new ArgumentException("Enter a single IPv4 or IPv6 address.");
                }
                return address;
            }
            string call;
            if (!UtilsCallsign.TryNormalizeTelnetUserCall((value ?? "").Trim().ToUpperInvariant(), out call))
            {
                throw new ArgumentException("Enter a valid user callsign.");
            }
            return SecurityAdmission.BaseCall(call);
        }

        public ManualUserHold[] GetManualUserHolds()
        {
            return om.SecurityAdmission.ManualHolds(Now());
        }

        public void SetManualUserHold(bool ip, string target, int seconds, string reason)
        {
            om.SecurityAdmission.SetManualHold(ip, NormalizeManualUserTarget(ip, target), seconds, reason,
                "Sysop (" + Environment.UserName + ")", Now(), DateTime.UtcNow);
        }

        public bool ClearManualUserHold(bool ip, string target)
        {
            return om.SecurityAdmission.ClearManualHold(ip, NormalizeManualUserTarget(ip, target), Now());
        }

        /// <summary>The imported (or, before migration, legacy-file) inbound rule matching the address.</summary>
        public string GetImportedInboundIpRule(string address)
        {
            var security = om.ArcServerCfg.Security;
            if (security.LegacyIpMigrationRevision >= 1)
            {
                return security.MatchLegacyInboundIp(address);
            }
            return om.Caches.IpLockout.IsIpLockout(address) ? "IpLockout.dat / MyIpLockout.dat" : null;
        }

        public string GetPersistentUserIpRule(string address)
        {
            return om.ArcServerCfg.Security.MatchBlockedIp(address);
        }

        /// <summary>
        /// Adds or removes the exact manual IP rule for one address and saves the configuration;
        /// broader CIDRs and imported rules stay. Returns what changed.
        /// </summary>
        public string SetPersistentUserIpBlock(string target, bool add)
        {
            var ip = NormalizeManualUserTarget(true, target);
            var exact = IpNetworkList.Parse(ip).Text;
            var cfg = om.ArcServerCfg;
            lock (cfg)
            {
                var previous = cfg.Security.BlockedIps;
                var entries = previous.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                var present = entries.Contains(exact);
                if (add == present)
                {
                    return add ? "The exact manual IP rule " + exact + " is already present; nothing changed."
                        : "No exact manual IP rule " + exact + " exists; broader CIDRs and imported rules are unchanged.";
                }
                if (add) entries.Add(exact); else entries.Remove(exact);
                cfg.Security.BlockedIps = string.Join("\r\n", entries);
                try
                {
                    cfg.Save(true);
                }
                catch
                {
                    cfg.Security.BlockedIps = previous;
                    throw;
                }
            }
            Log.Warn("Sysop persistent IP rule " + (add ? "added: " : "removed: ") + exact + ".");
            return (add ? "Added persistent manual IP rule " : "Removed persistent manual IP rule ") + exact +
                ". IP block mode: " + cfg.Security.IpBlockMode + ".";
        }

        /// <summary>
        /// Adds or removes the callsign in the local connection block list (MyConnectBlock.dat)
        /// and reloads the list; downloaded base rules stay. Returns what changed.
        /// </summary>
        public string SetPersistentUserCallBlock(string target, bool add)
        {
            var call = NormalizeManualUserTarget(false, target);
            var key = call.ToLower();
            var original = LocalPolicyFiles.Read("ConnectBlock", true);
            var present = LocalPolicyFiles.Parse("ConnectBlock", original).Contains(key);
            if (add == present)
            {
                return add ? call + " is already in the local connection block list; nothing changed."
                    : call + " is not in the local connection block list; downloaded base rules are unchanged.";
            }
            string text;
            if (add)
            {
                text = original + (original.Length == 0 || original.EndsWith("\n", StringComparison.Ordinal) ? "" : "\r\n") + call + "\r\n";
            }
            else
            {
                var lines = original.Replace("\r\n", "\n").Split('\n')
                    .Where(line => line.StartsWith("#", StringComparison.Ordinal) || line.Trim().ToLower() != key);
                text = string.Join("\r\n", lines);
            }
            LocalPolicyFiles.Save("ConnectBlock", text, original);
            om.Caches.ConnectBlock.Init();
            Log.Warn("Sysop local connection block " + (add ? "added: " : "removed: ") + call + ".");
            return (add ? "Added " : "Removed ") + call + (add ? " to" : " from") + " the local connection block list.";
        }

        public string GetUserConnectionBlockStatus(string target)
        {
            var call = NormalizeManualUserTarget(false, target);
            var key = call.ToLower();
            var local = LocalPolicyFiles.Parse("ConnectBlock", LocalPolicyFiles.Read("ConnectBlock", true)).Contains(key);
            var shared = LocalPolicyFiles.Parse("ConnectBlock", LocalPolicyFiles.Read("ConnectBlock", false)).Contains(key);
            var active = om.Caches.ConnectBlock.IsBlocked(key);
            return "Persistent connection block for " + call + ": " + (active ? "active" : "none") +
                " (local list: " + (local ? "listed" : "not listed") + "; downloaded base list: " + (shared ? "listed" : "not listed") + ").";
        }

        #endregion

        #region Connections and feeds

        /// <summary>
        /// Saves the RBN feed choices with the other client connections and applies them to the
        /// running links. Returns notes about links that could not start; empty when all is well.
        /// </summary>
        public string[] SaveRbnFeedChoices(List<ClientIoCfg> clients)
        {
            var cfg = om.ArcServerCfg;
            RbnFeedPolicy.PersistChoices(cfg, clients, () => cfg.Save(true));
            return om.IoDevices == null ? new string[0] : om.IoDevices.ApplyEnablement();
        }

        /// <summary>One-line state of a saved RBN feed for the RBN Feeds window.</summary>
        public string RbnFeedStatus(Guid id)
        {
            var cfg = om.ArcServerCfg;
            var feed = RbnFeedPolicy.Feeds(cfg).FirstOrDefault(c => c.Id == id);
            if (feed == null) return "Not saved yet; save to start this feed.";
            if (!feed.Enabled) return "Disabled.";
            if (!RbnFeedPolicy.CanStart(cfg, feed)) return "Held: another enabled feed has this role or address, or a review is pending.";
            var connect = om.ThisNode.GetConnectByIoId(id);
            if (connect == null || connect.Io == null) return "Enabled; not running.";
            if (!connect.Io.IsConnected) return "Enabled; connecting.";
            if (!connect.SignedIn) return "Connected; logging in.";
            var last = connect.HealthLastSpotUtc;
            return "Connected" + (last.HasValue ? "; last spot " + last.Value.ToString("yyyy-MM-dd HH:mm:ss 'UTC'") : "; no spots yet") + ".";
        }

        public ArcConnect GetArcBaseById(Guid id)
        {
            return om.ThisNode.GetArcBaseById(id);
        }

        /// <summary>Drops the link now; a configured outgoing link may reconnect.</summary>
        public void DisconnectById(Guid id)
        {
            var connect = om.ThisNode.GetArcBaseById(id);
            if (connect != null && connect.Io != null)
            {
                connect.Disconnect();
            }
        }

        /// <summary>
        /// Replaces (or adds) one client connection in the configuration, saves it and applies it
        /// to the running links; a changed link is restarted.
        /// </summary>
        public void UpdateClientConnect(ClientIoCfg client)
        {
            if (client == null) throw new ArgumentNullException(nameof(client));
            var cfg = om.ArcServerCfg;
            lock (cfg)
            {
                var previous = cfg.IoDevices.Client.List;
                var list = previous.Where(c => c.Id != client.Id).ToList();
                var index = previous.FindIndex(c => c.Id == client.Id);
                list.Insert(index < 0 ? list.Count : index, client);
                RbnFeedPolicy.Validate(list);
                cfg.IoDevices.Client.List = list;
                try
                {
                    cfg.Save(true);
                }
                catch
                {
                    cfg.IoDevices.Client.List = previous;
                    throw;
                }
            }
            if (om.IoDevices != null)
            {
                foreach (var note in om.IoDevices.ApplyEnablement())
                {
                    Log.Warn(note);
                }
            }
        }

        /// <summary>Drops the cached text of an edited login message file.</summary>
        public void InvalidateLoginMessage(string fileName)
        {
            om.Caches.LoginMsg.RemoveFile(UtilsString.FileFromFilePath(fileName ?? "").ToLower());
        }

        #endregion

        #region Main window

        /// <summary>The window that receives connection adds and removes; null detaches it.</summary>
        public void SetUi(IUi ui)
        {
            om.Ui = ui;
        }

        /// <summary>Starts the listeners, peer links, feeds and the API (ObjectManager.InitIoDevices).</summary>
        public void InitIoDevices()
        {
            om.InitIoDevices();
        }

        public void ShutDown()
        {
            om.ShutDown();
        }

        public ArcEngine.ArcObjs.Ui.StatusBarData GetStatusBarData()
        {
            return ArcEngine.ArcObjs.Ui.UiStatusBar.GetData(om);
        }

        /// <summary>
        /// Country-file entry of a callsign and, for US and Canadian calls, the state or province
        /// from the callbook (null when unknown).
        /// </summary>
        public CtyInfo LookupCallRegion(string call, out string state)
        {
            state = null;
            var cty = om.Caches.Cty.CtyInfoFromCall(UtilsCallsign.GetNoSsidCall(call ?? string.Empty), false);
            if (cty != null && (cty.Cty == "K" || cty.Cty == "KH6" || cty.Cty == "KL" || cty.Cty == "VE"))
            {
                var data = om.CallbookSearch(call);
                state = data == null ? null : data.State;
            }
            return cty;
        }

        /// <summary>
        /// Saves the configuration edited in Setup and applies it to the running node: listeners
        /// and outgoing links are started or stopped, and the read-only API is re-applied.
        /// Returns notes about anything that needs attention; empty when all is well.
        /// </summary>
        public string[] ApplyConfiguration()
        {
            om.ArcServerCfg.Save(true);
            var notes = new List<string>();
            if (om.IoDevices != null)
            {
                notes.AddRange(om.IoDevices.ApplyEnablement());
            }
            var api = om.ApplyReadOnlyApi();
            if (api != null)
            {
                notes.Add(api);
            }
            return notes.ToArray();
        }

        /// <summary>The per-minute DX spot counts of every live connection, for the rate graph.</summary>
        public List<ArcInterfaces.Spots.DxSpotRate> GetDxSpotRates()
        {
            var rates = new List<ArcInterfaces.Spots.DxSpotRate>();
            foreach (var connect in om.ThisNode.ArcConnects.Values)
            {
                var io = connect.Io;
                if (io == null || io.DxSpotRate == null)
                {
                    continue;
                }
                var client = io.IoCfg as ClientIoCfg;
                rates.Add(new ArcInterfaces.Spots.DxSpotRate(connect.Call, io.DxSpotRate)
                {
                    ConnectionId = connect.Id.ToString("D"),
                    Description = io.IoCfg == null ? string.Empty : io.IoCfg.Description,
                    Endpoint = client == null ? io.EndPoint : client.IpAddress + ":" + client.Port,
                    IsUser = connect.ConnectState == ArcInterfaces.ConnectStateType.TelnetUser ||
                             connect.ConnectState == ArcInterfaces.ConnectStateType.ArxClient ||
                             connect.ConnectState == ArcInterfaces.ConnectStateType.AgwBpqUser
                });
            }
            return rates;
        }

        /// <summary>Writes every user's DX filter report to the file; returns the records written.</summary>
        public int ExportUserDxFilters(string target, out int skipped)
        {
            return ArcEngine.ArcCmds.User.Dx.PrintDxFilters.Export(target, om.Caches.User.GetDxFilterReport(out skipped));
        }

        /// <summary>
        /// Writes a verified backup archive of this running instance: configuration, user
        /// database, optionally the history database, and the security state checkpoint.
        /// </summary>
        public void CreateBackup(string archive, bool history, System.Threading.CancellationToken cancel, Action<string> progress)
        {
            var paths = ServerDataRuntime.Paths;
            var user = ArcDatabase.InstanceBackup.DatabasePath(om.ArcServerCfg.Configuration.LocalDbConnect, paths);
            var historyDb = ArcDatabase.InstanceBackup.DatabasePath(om.ArcServerCfg.Configuration.DbConnect, paths);
            ArcDatabase.InstanceBackup.Create(paths, om.ArcServerCfg.ServerIdentity, archive, history, (stage, manifest, token) =>
            {
                ArcDatabase.InstanceBackup.Capture(paths, manifest, stage, user, historyDb, token);
                ArcDatabase.InstanceBackup.CaptureHistory(paths, manifest, stage, historyDb, token);
                var security = om.SaveSecurityCheckpointForBackup();
                if (security != null)
                {
                    ArcDatabase.InstanceBackup.CaptureSecurity(paths, manifest, stage, security, token);
                }
            }, cancel, progress);
        }

        #endregion

        #region Logging switches (one public bool method per AppLogCfg flag)

        public void LogTelnetSpotFeedDetails(bool value) { om.ArcServerCfg.AppLog.LogTelnetSpotFeedDetails = value; }

        public void LogDxDupes(bool value) { om.ArcServerCfg.AppLog.LogDxDupes = value; }

        public void LogAnnWxDupes(bool value) { om.ArcServerCfg.AppLog.LogAnnWxDupes = value; }

        public void LogWwvDupes(bool value) { om.ArcServerCfg.AppLog.LogWwvDupes = value; }

        public void LogWcyDupes(bool value) { om.ArcServerCfg.AppLog.LogWcyDupes = value; }

        public void LogArc6NodeTraffic(bool value) { om.ArcServerCfg.AppLog.LogArc6NodeTraffic = value; }

        public void LogPcxxTraffic(bool value) { om.ArcServerCfg.AppLog.LogPcxxTraffic = value; }

        public void LogArc6ClientTraffic(bool value) { om.ArcServerCfg.AppLog.LogArc6ClientTraffic = value; }

        public void LogAgwBpqTraffic(bool value) { om.ArcServerCfg.AppLog.LogAgwBpqTraffic = value; }

        public void LogTelnetInboundTraffic(bool value) { om.ArcServerCfg.AppLog.LogTelnetInboundTraffic = value; }

        public void LogTelnetOutboundTraffic(bool value) { om.ArcServerCfg.AppLog.LogTelnetOutboundTraffic = value; }

        public void LogRbnCwRttyTraffic(bool value) { om.ArcServerCfg.AppLog.LogRbnCwRttyTraffic = value; }

        public void LogRbnFtTraffic(bool value) { om.ArcServerCfg.AppLog.LogRbnFtTraffic = value; }

        #endregion
    }
}
