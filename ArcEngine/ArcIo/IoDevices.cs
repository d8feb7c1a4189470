/*
 * Creates and manages the node's network I/O devices: listening servers of several protocols and
 * outbound client connections, all built from the saved server and client device lists. The
 * constructor starts every enabled entry once. ApplyEnablement later brings the running set in
 * line with the saved lists: it stops devices that are no longer enabled, starts newly enabled
 * ones, restarts clients whose settings changed, and reports server changes that need a manual
 * cycle. Servers are kept in per-protocol lists, while clients live in the node's connect table
 * and are found by configuration Id. One lock serializes all of this, and a stopped flag set at
 * shutdown blocks later starts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ArcEngine.ArcIo.Arc4;
using ArcEngine.ArcIo.Arx;
using ArcEngine.ArcIo.Mirc;
using ArcEngine.ArcIo.Pcxx;
using ArcEngine.ArcIo.ReverseBeacon;
using ArcEngine.ArcIo.Telnet;
using ArcEngine.ArcIo.Rf;
using ArcInterfaces.Io;
using ArcShared.ArcIo.Arx;
using ArcShared.ArcIo.Telnet;

// ReSharper disable once CheckNamespace
namespace ArcEngine.ArcIo {

    public sealed class IoDevices {
        private static readonly log4net.ILog _log =
            log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Guards the server lists, the restart notices and the stopped flag. Monitor locks are
        /// reentrant, so ApplyEnablement can call AddClientIo, which takes this lock again, on the
        /// same thread.
        /// </summary>
        private readonly object deviceGate = new object();
        /// <summary>
        /// For each server Id, holds the (type, port) pair last reported as needing a restart, so
        /// one pending change is reported once and not on every reconciliation. An entry is dropped
        /// when its server is no longer enabled or its saved settings match the running ones again.
        /// </summary>
        private readonly Dictionary<Guid, Tuple<ArcInterfaces.Io.ServerIoType, int>> serverRestartNotices =
            new Dictionary<Guid, Tuple<ArcInterfaces.Io.ServerIoType, int>>();
        /// <summary>
        /// Builds telnet servers. The public constructor supplies one that calls the TelnetServerIo
        /// constructor; the internal constructor accepts any factory.
        /// </summary>
        private readonly Func<ObjectManager, ArcShared.ServerIoCfg, TelnetServerIo> createTelnetServer;
        /// <summary>
        /// Set by StopAccepting and ShutDown and never cleared in this class. Once set,
        /// ApplyEnablement returns a message and AddClientIo does nothing.
        /// </summary>
        private bool stopped;
        private readonly ObjectManager _om;

        public IoDevices(ObjectManager om) : this(om, (ObjectManager manager, ArcShared.ServerIoCfg cfg) =>
            new TelnetServerIo(manager, cfg)) { }

        internal IoDevices(ObjectManager om, Func<ObjectManager, ArcShared.ServerIoCfg, TelnetServerIo> telnetFactory) {
            createTelnetServer = telnetFactory;
            _om = om;
            // The lists are created before the offline check, so every other method can enumerate
            // them even when no device was started.
            TelnetServers                = new List<TelnetServerIo>();
            PcxxServers                  = new List<PcxxServerIo>();
            Arc4Servers                  = new List<Arc4ServerIo>();
            ArxServers                   = new List<ArxServerIo>();
            TelnetServerArc4Active       = new List<TelnetServerIo>();
            TelnetServerArc4Passive      = new List<TelnetServerIo>();
            TelnetServerArc6             = new List<TelnetServerIo>();
            AgwBpqServer                 = new List<AgwBpqServerIo>();

            // When offline, the instance is left with empty lists and no connects.
            if (ArcShared.ArcUtils.RecoveryRuntime.IsOffline) return;
            
            // Disabled entries are skipped here. AddServerIo checks Enabled again and also holds
            // back RBN feed endpoints.
            foreach (var cfg in om.ArcServerCfg.IoDevices.Server.List) {
                if (!cfg.Enabled) continue;
                AddServerIo(cfg, om);
            }

            foreach (var cfg in om.ArcServerCfg.IoDevices.Client.List) {
                if (!cfg.Enabled) continue;
                AddClientIo(cfg, om);
            }

            _log.Info("IO Devices Started");
        }

        /// <summary>
        /// AddServerIo appends to these lists and RemoveDisabled removes from them. ArxNode and
        /// ArxClient share ArxServers, and Arc4Active and Arc4Passive share Arc4Servers.
        /// </summary>
        internal List<TelnetServerIo> TelnetServers;
        internal List<PcxxServerIo> PcxxServers;
        internal List<Arc4ServerIo> Arc4Servers;
        internal List<ArxServerIo> ArxServers;

        internal List<TelnetServerIo> TelnetServerArc4Active;
        internal List<TelnetServerIo> TelnetServerArc4Passive;
        internal List<TelnetServerIo> TelnetServerArc6;

        internal List<AgwBpqServerIo> AgwBpqServer;

        /// <summary>
        /// Evaluated lazily on each enumeration, so a server added by AddServerIo is seen by the
        /// next call. ApplyEnablement therefore calls this again after starting a server rather
        /// than reusing an earlier result.
        /// </summary>
        private IEnumerable<ArcInterfaces.Io.IIoServer> Servers() =>
            TelnetServers.Select(x => x.IoServer)
                .Concat(PcxxServers.Select(x => x.IoServer))
                .Concat(ArxServers.Select(x => x.IoServer))
                .Concat(Arc4Servers.Select(x => x.IoServer))
                .Concat(AgwBpqServer.Select(x => x.IoServer));

        /// <summary>
        /// Stops the server first, then disposes it if it implements IDisposable.
        /// </summary>
        private static void StopServer(ArcInterfaces.Io.IIoServer server) {
            server.Stop();
            if (server is IDisposable disposable) disposable.Dispose();
        }

        /// <summary>
        /// Gives a running client its own configuration object. AddClientIoCore overwrites Type and
        /// ConnectAs on it, and those writes never reach the saved list. Only the fields listed
        /// here carry over.
        /// </summary>
        private static ClientIoCfg CopyClientConfiguration(ClientIoCfg source) => new ClientIoCfg(
            source.Type, source.Description, source.Enabled, source.IpAddress, source.Port,
            source.ConnectTo, source.ConnectAs, source.Password) { Id = source.Id,
            RbnFeedRole = source.RbnFeedRole };

        /// <summary>
        /// Gives each running server its own configuration object, so later edits to the saved list
        /// don't change it silently. ApplyServerSettings swaps in a new copy when it applies
        /// settings.
        /// </summary>
        private static ArcShared.ServerIoCfg CopyServerConfiguration(ArcShared.ServerIoCfg source) => new ArcShared.ServerIoCfg {
                Id = source.Id, Type = source.Type, Enabled = source.Enabled, Description = source.Description,
                Port = source.Port, IpAddress = source.IpAddress, ConnectTo = source.ConnectTo, ConnectAs = source.ConnectAs,
                Password = source.Password, TelnetLoginPasswordVerifier = source.TelnetLoginPasswordVerifier,
                IntroLoginFile = source.IntroLoginFile, LoginErrorMsg = source.LoginErrorMsg,
                WelcomeLoginFile = source.WelcomeLoginFile, LogoutMsg = source.LogoutMsg,
                DefaultDxFilter = source.DefaultDxFilter, DefaultAnnFilter = source.DefaultAnnFilter,
                DefaultWxFilter = source.DefaultWxFilter
            };

        /// <summary>
        /// Returns the first difference that needs a restart, checking type before port, or null
        /// when neither differs. For example, saved Telnet on 7301 against running Telnet on 7300
        /// gives "port". A type change gives "protocol" even if the port changed as well.
        /// </summary>
        private static string ServerConfigurationDifference(ArcShared.ServerIoCfg saved,
                                                            ArcShared.ServerIoCfg running) {
            if (saved.Type != running.Type) return "protocol";
            return saved.Port != running.Port ? "port" : null;
        }

        /// <summary>
        /// Returns null, applying nothing, when the running configuration is not a ServerIoCfg.
        /// </summary>
        private static string ApplyServerSettings(ArcInterfaces.Io.IIoServer server,
                                                  ArcShared.ServerIoCfg saved) {
            if (!(server.IoDeviceCfg is ArcShared.ServerIoCfg running)) return null;
            var material = ServerConfigurationDifference(saved, running);
            // A type or port change cannot be applied to a live listener, so its name is returned
            // and the running configuration is left as it is.
            if (material != null) return material;
            var copy = CopyServerConfiguration(saved);
            // Every other saved field takes effect live, for example the description, login files
            // and default filters. IpAddress, ConnectTo, ConnectAs and Password are kept from the
            // running copy, so they never change on a running server through this path.
            copy.IpAddress = running.IpAddress; copy.ConnectTo = running.ConnectTo;
            copy.ConnectAs = running.ConnectAs; copy.Password = running.Password;
            server.IoDeviceCfg = copy;
            return null;
        }

        /// <summary>
        /// Returns true only the first time a given (type, port) pair is seen for an Id. For
        /// example, a saved port of 7301 returns true, the same 7301 on the next pass returns
        /// false, and a later 7302 returns true again.
        /// </summary>
        private static bool RememberServerRestart(Dictionary<Guid, Tuple<ArcInterfaces.Io.ServerIoType, int>> notices,
                                                  ArcShared.ServerIoCfg saved) {
            var marker = Tuple.Create(saved.Type, saved.Port);
            if (notices.TryGetValue(saved.Id, out var previous) && previous.Equals(marker)) return false;
            notices[saved.Id] = marker;
            return true;
        }

        /// <summary>
        /// A feed always runs as TelnetExtComment, and ARC and ARX peer links always run as this node's
        /// call. Saved values are mapped the same way before comparing, so those rewrites alone
        /// never count as a change.
        /// </summary>
        private bool ClientConfigurationChanged(ClientIoCfg saved, ClientIoCfg running) {
            // A feed's saved type is mapped to the type AddClientIoCore will actually run it as.
            var runningType = ArcEngine.ArcServerConfig.Io.RbnFeedEndpoint.IsFeed(saved)
                ? ArcInterfaces.Io.ClientIoType.TelnetExtComment : saved.Type;
            var effectiveCallsign = (runningType == ArcInterfaces.Io.ClientIoType.Arc4Active ||
                                     runningType == ArcInterfaces.Io.ClientIoType.Arc4Passive ||
                                     runningType == ArcInterfaces.Io.ClientIoType.Ar6Node)
                ? _om.ThisNode.Call : saved.ConnectAs;
            // Compares type, port, endpoint kind, description, address, ConnectTo and login. Feeds
            // compare their address and login through the RBN helpers; other clients use exact
            // ordinal string matches.
            var same = runningType == running.Type && saved.Port == running.Port &&
                ArcEngine.ArcServerConfig.Io.RbnFeedEndpoint.Kind(saved) == ArcEngine.ArcServerConfig.Io.RbnFeedEndpoint.Kind(running) &&
                string.Equals(saved.Description, running.Description, StringComparison.Ordinal) &&
                (ArcEngine.ArcServerConfig.Io.RbnFeedEndpoint.IsFeed(saved)
                    ? ArcEngine.ArcServerConfig.Io.RbnFeedEndpoint.SameAddress(saved, running)
                    : string.Equals(saved.IpAddress, running.IpAddress, StringComparison.Ordinal)) &&
                string.Equals(saved.ConnectTo, running.ConnectTo, StringComparison.Ordinal) &&
                (ArcEngine.ArcServerConfig.Io.RbnFeedEndpoint.IsFeed(saved)
                    ? ArcEngine.ArcServerConfig.Io.RbnFeedPolicy.SameRuntimeLogin(saved, running)
                    : string.Equals(effectiveCallsign, running.ConnectAs, StringComparison.Ordinal));
            // The password is compared on its own, so a password change alone counts as a change
            // and makes ApplyEnablement restart the client.
            return !same || !string.Equals(saved.Password, running.Password, StringComparison.Ordinal);
        }

        /// <summary>
        /// Runs one start or stop step and turns any exception into a logged error plus a user
        /// message. An InvalidOperationException shows its own text; any other exception gets
        /// generic text. Because the exception is caught here, one failing device never stops the
        /// rest of a pass.
        /// </summary>
        private void Change(Action action, string description, List<string> errors) {
            try { action(); }
            catch (Exception ex) {
                _log.Error("I/O enablement: " + description, ex);
                errors.Add(description + (ex is InvalidOperationException ? ": " + ex.Message : " failed; see ArcServer.log."));
            }
        }

        /// <summary>
        /// Stops every server, across all five lists, whose configuration Id is not in the given
        /// set.
        /// </summary>
        private void RemoveServersExcept(HashSet<Guid> enabled, List<string> errors) {
            RemoveDisabled(TelnetServers, x => x.IoServer, enabled, errors);
            RemoveDisabled(PcxxServers, x => x.IoServer, enabled, errors);
            RemoveDisabled(ArxServers, x => x.IoServer, enabled, errors);
            RemoveDisabled(Arc4Servers, x => x.IoServer, enabled, errors);
            RemoveDisabled(AgwBpqServer, x => x.IoServer, enabled, errors);
        }

        private void RemoveDisabled<T>(List<T> devices, Func<T, ArcInterfaces.Io.IIoServer> server,
                                       HashSet<Guid> enabled, List<string> errors) {
            // Iterates over a copy because devices are removed from the list inside the loop.
            foreach (var device in devices.ToArray()) {
                var io = server(device);
                // StopServer runs before Remove in the same action, so a server whose stop throws
                // stays in its list.
                if (!enabled.Contains(io.IoDeviceCfg.Id))
                    Change(() => { StopServer(io); devices.Remove(device); }, "Stop server " + io.IoDeviceCfg.Id, errors);
            }
        }

        /// <summary>
        /// Returns messages for the user, or an empty array when offline. The steps run in this
        /// order: stop disabled servers, stop disabled clients, start missing servers, restart or
        /// start clients, then apply live server settings and report pending restarts.
        /// </summary>
        internal string[] ApplyEnablement() {
            lock (deviceGate) {
            if (ArcShared.ArcUtils.RecoveryRuntime.IsOffline) return new string[0]; if (stopped) return new[] { "I/O shutdown has started; devices were not restarted." };
            var errors = new List<string>();
            // Feed endpoints saved as servers are never started. The check below reports them
            // instead.
            var servers = _om.ArcServerCfg.IoDevices.Server.List.Where(x => x.Enabled && !ArcEngine.ArcServerConfig.Io.RbnFeedPolicy.IsFeed(x)).ToArray();
            var clients = _om.ArcServerCfg.IoDevices.Client.List.Where(x => x.Enabled && ArcEngine.ArcServerConfig.Io.RbnFeedPolicy.CanStart(_om.ArcServerCfg, x)).ToArray();
            // Adds one message per port that DuplicatePorts returns for the configured feeds.
            foreach (var port in ArcEngine.ArcServerConfig.Io.RbnFeedPolicy.DuplicatePorts(ArcEngine.ArcServerConfig.Io.RbnFeedPolicy.Feeds(_om.ArcServerCfg))) errors.Add("RBN " + ArcEngine.ArcServerConfig.Io.RbnFeedPolicy.Name(port) + " feeds held: choose one enabled feed in RBN Feeds.");
            if (_om.ArcServerCfg.IoDevices.Server.List.Any(ArcEngine.ArcServerConfig.Io.RbnFeedPolicy.IsFeed)) errors.Add("A remote RBN endpoint is configured as a Server device. Review its receive-only role in RBN Feeds.");
            var serverIds = new HashSet<Guid>(servers.Select(x => x.Id));
            // Drops notices for servers that are no longer enabled, so enabling such a server
            // later with a pending change reports it again.
            foreach (var id in serverRestartNotices.Keys.Where(id => !serverIds.Contains(id)).ToArray())
                serverRestartNotices.Remove(id);
            var clientIds = new HashSet<Guid>(clients.Select(x => x.Id));
            RemoveServersExcept(serverIds, errors);
            // Works on a copy of the connect values, so changes made while the loop runs don't
            // affect it. Connects without an Io or without a ClientIoCfg are left alone.
            foreach (var connect in _om.ThisNode.ArcConnects.Values.ToArray()) {
                var cfg = connect.Io == null ? null : connect.Io.IoCfg as ClientIoCfg;
                if (cfg != null && !clientIds.Contains(cfg.Id))
                    Change(() => _om.ThisNode.RemoveClientConnect(cfg.Id), "Stop client " + cfg.Id, errors);
            }
            // Ids of servers still running after the removals above. Each server started in the
            // loop below is added to it.
            var running = new HashSet<Guid>(Servers().Select(x => x.IoDeviceCfg.Id));
            foreach (var cfg in servers) {
                if (!running.Contains(cfg.Id)) Change(() => {
                    if (cfg.Port < 1 || cfg.Port > 65535) throw new InvalidOperationException("Invalid port.");
                    // Servers other than AgwBpqTcp fail when another enabled non-AGW server shares
                    // the port, or when any active TCP listener on the machine already uses it.
                    // Because the count includes the server itself, two enabled Telnet servers on
                    // 7300 both fail with this message.
                    if (cfg.Type != ArcInterfaces.Io.ServerIoType.AgwBpqTcp && (servers.Count(x => x.Type != ArcInterfaces.Io.ServerIoType.AgwBpqTcp && x.Port == cfg.Port) > 1 ||
                        System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(x => x.Port == cfg.Port)))
                        throw new InvalidOperationException("Port " + cfg.Port + " is in use or assigned to another enabled server. The device was not started.");
                    AddServerIo(cfg, _om);
                    // Only TcpServer instances are checked. WaitForStartup is given 5000, and a
                    // non-empty result counts as a startup error.
                    if (Servers().FirstOrDefault(x => x.IoDeviceCfg.Id == cfg.Id) is ArcShared.ArcIo.Tcp.TcpServer started) {
                        var error = started.WaitForStartup(5000);
                        // Removes only the server just added, by keeping every other running Id,
                        // then throws so Change records the error. The running.Add below is
                        // skipped, so the Id stays out of the set.
                        if (!string.IsNullOrEmpty(error)) { RemoveServersExcept(new HashSet<Guid>(Servers().Select(x => x.IoDeviceCfg.Id).Where(id => id != cfg.Id)), errors); throw new InvalidOperationException(error + " The device was not started."); }
                    }
                    running.Add(cfg.Id);
                }, "Start server on port " + cfg.Port, errors);
            }
            foreach (var cfg in clients) {
                // A client is stopped and started again only when its saved settings differ from
                // the running ones. An unchanged running client is left alone.
                var existing = _om.ThisNode.GetConnectByIoId(cfg.Id);
                var runningCfg = existing == null ? null : existing.Io.IoCfg as ClientIoCfg;
                if (runningCfg != null && ClientConfigurationChanged(cfg, runningCfg)) {
                    Change(() => _om.ThisNode.RemoveClientConnect(cfg.Id), "Stop changed client " + cfg.Id, errors);
                    // Looks the client up again: if the removal failed, existing is still set and
                    // no second connect is started for the same Id.
                    existing = _om.ThisNode.GetConnectByIoId(cfg.Id);
                }
                if (existing == null) Change(() => AddClientIo(cfg, _om), "Start client " + cfg.Id, errors);
            }
            // Servers that failed to start have no entry in Servers() and are skipped.
            foreach (var cfg in servers) {
                var server = Servers().FirstOrDefault(x => x.IoDeviceCfg.Id == cfg.Id);
                if (server == null) continue;
                var material = ApplyServerSettings(server, cfg);
                // Saved settings match the running server or were applied live, so any earlier
                // notice is cleared and a later change is reported again.
                if (material == null) { serverRestartNotices.Remove(cfg.Id); continue; }
                if (!RememberServerRestart(serverRestartNotices, cfg)) continue;
                // active.Port is the port still listening, which may differ from the saved port
                // named in the message.
                var active = server.IoDeviceCfg;
                var label = !string.IsNullOrWhiteSpace(cfg.Description) ? cfg.Description : cfg.Id.ToString();
                errors.Add("Listener \"" + label + "\" (currently on port " + active.Port + ") has a saved " + material +
                    " change. To apply it, disable this listener in Setup > Connections > Incoming Listeners and close Setup, then reopen Setup and enable it. " +
                    "Cycling this listener disconnects its attached users or peers; other listeners and ARC6 keep running. The current listener remains active until you disable it.");
            }
            return errors.ToArray();
            }
        }

        /// <summary>
        /// Returns a copy made under the lock, so callers can enumerate it without holding the
        /// lock.
        /// </summary>
        internal ArcEngine.ArcIo.Rf.AgwBpqServerIo[] AgwServersSnapshot() { lock (deviceGate) return AgwBpqServer.ToArray(); }

        /// <summary>
        /// Takes no lock of its own. In this class it is called from the constructor and from
        /// inside ApplyEnablement's lock.
        /// </summary>
        private void AddServerIo(ArcShared.ServerIoCfg device, ObjectManager om) {
            if (ArcShared.ArcUtils.RecoveryRuntime.IsOffline) return;
            if (!device.Enabled) return;
            if (ArcEngine.ArcServerConfig.Io.RbnFeedPolicy.IsFeed(device)) {
                _log.Warn("Remote RBN endpoint in Server configuration held pending RBN Feeds review: " + device.Description);
                return;
            }

            // Later steps use a copy, so the server never holds the saved object.
            device = CopyServerConfiguration(device);

            // Types without a case add nothing. Such a server never shows up in Servers(), so each
            // reconciliation tries to start it again.
            switch (device.Type) {
                case ArcInterfaces.Io.ServerIoType.Telnet:
                    TelnetServers.Add(createTelnetServer(om, device));
                    break;
                case ArcInterfaces.Io.ServerIoType.PCxx:
                    PcxxServers.Add(new PcxxServerIo(om, device));
                    break;
                case ArcInterfaces.Io.ServerIoType.ArxNode:
                case ArcInterfaces.Io.ServerIoType.ArxClient:
                    ArxServers.Add(new ArxServerIo(om, device));
                    break;
                case ArcInterfaces.Io.ServerIoType.AgwBpqTcp:
                    AgwBpqServer.Add(new AgwBpqServerIo(om, device));
                    break;
                case ArcInterfaces.Io.ServerIoType.Arc4Active:
                case ArcInterfaces.Io.ServerIoType.Arc4Passive:
                    Arc4Servers.Add(new Arc4ServerIo(om, device));
                    break;
            }
        }

        /// <summary>
        /// Returns quietly when offline, when stopped, or when a connect for this Id already
        /// exists, so a second call for the same client has no effect.
        /// </summary>
        internal void AddClientIo(ClientIoCfg device, ObjectManager om) {
            lock (deviceGate) {
                if (ArcShared.ArcUtils.RecoveryRuntime.IsOffline || stopped) return;
                if (om.ThisNode.GetConnectByIoId(device.Id) != null) return;
                if (!ArcEngine.ArcServerConfig.Io.RbnFeedPolicy.CanStart(om.ArcServerCfg, device)) { _log.Warn("RBN feed held pending review: " + device.Description + " (" + device.Port + "). Open RBN Feeds."); return; }
                if (ArcEngine.ArcServerConfig.Io.RbnFeedEndpoint.IsFeed(device)) {
                    // Before a feed starts, the saved client list is validated. Then any other
                    // running feed of the same kind or at the same address makes this method
                    // throw, and the new feed is not started.
                    ArcEngine.ArcServerConfig.Io.RbnFeedPolicy.ValidateEnable(om.ArcServerCfg.IoDevices.Client.List, device);
                    foreach (var existing in om.ThisNode.ArcConnects.Values) {
                        var cfg = existing.Io == null ? null : existing.Io.IoCfg as ClientIoCfg;
                        if (cfg != null && cfg.Id != device.Id && ArcEngine.ArcServerConfig.Io.RbnFeedEndpoint.IsFeed(cfg) &&
                            (ArcEngine.ArcServerConfig.Io.RbnFeedEndpoint.Kind(cfg) == ArcEngine.ArcServerConfig.Io.RbnFeedEndpoint.Kind(device) ||
                             ArcEngine.ArcServerConfig.Io.RbnFeedEndpoint.SameAddress(cfg, device)))
                            throw new InvalidOperationException("An RBN transport already owns port " + device.Port + ". Disable it in RBN Feeds before replacing it.");
                    }
                }
                // The running client gets a copy, so the type and callsign rewrites in
                // AddClientIoCore leave the saved entry untouched.
                AddClientIoCore(CopyClientConfiguration(device), om);
            }
        }

        /// <summary>
        /// For each supported type, builds a connect with the matching client Io, wires the Io
        /// events to the connect's handlers, adds it to the node, and calls Connect only when the
        /// device is enabled. Types without a case create nothing.
        /// </summary>
        private void AddClientIoCore(ClientIoCfg device, ObjectManager om) {
            if (ArcShared.ArcUtils.RecoveryRuntime.IsOffline) return;

            // Any feed runs as TelnetExtComment whatever type was saved, matching how
            // ClientConfigurationChanged maps the saved type.
            if (ArcEngine.ArcServerConfig.Io.RbnFeedEndpoint.IsFeed(device))
                device.Type = ArcInterfaces.Io.ClientIoType.TelnetExtComment;

            switch (device.Type) {
                case ArcInterfaces.Io.ClientIoType.Arc4Active:
                case ArcInterfaces.Io.ClientIoType.Arc4Passive:
                    // Peer links always run as this node's call, whatever callsign was saved.
                    // ClientConfigurationChanged maps the saved value the same way.
                    device.ConnectAs = om.ThisNode.Call;
                    var arcConnect = new ArcEngine.ArcObjs.ArcConnect(om, device.ConnectTo) {
                        Io = new Arc4.Arc4Client(device),
                        Parent = om.ThisNode,
                        ConnectState = ArcInterfaces.ConnectStateType.PcxxNode
                    };
                    // ARC4 peers use a bare "\n" line ending; the ARX, mIRC and REVBCN connects
                    // set an empty string instead.
                    arcConnect.CrLf = "\n";
                    arcConnect.Io.OnConnectEvent += arcConnect.OnConnect;
                    arcConnect.Io.OnDisconnectEvent += arcConnect.OnDisconnect;
                    arcConnect.Io.OnRxEvent += arcConnect.OnRx;
                    // The connect is registered with the node before Connect is called.
                    om.ThisNode.AddConnect(arcConnect);
                    if (device.Enabled) arcConnect.Io.Connect();
                    break;
                case ArcInterfaces.Io.ClientIoType.Ar6Node:
                    device.ConnectAs = om.ThisNode.Call;
                    var arxConnect = new ArcEngine.ArcObjs.ArcConnect(om, device.ConnectTo) {
                        Io = new ArxClient(device), Parent = om.ThisNode,
                        ConnectState = ArcInterfaces.ConnectStateType.ArxNode
                    };
                    arxConnect.CrLf = string.Empty;
                    arxConnect.Io.OnConnectEvent += arxConnect.OnConnect;
                    arxConnect.Io.OnDisconnectEvent += arxConnect.OnDisconnect;
                    arxConnect.Io.OnRxEvent += arxConnect.OnRx;
                    om.ThisNode.AddConnect(arxConnect);
                    if (device.Enabled) arxConnect.Io.Connect();
                    break;
                case ArcInterfaces.Io.ClientIoType.TelnetExtComment:
                    // Feeds arrive here after the type rewrite above and run receive-only.
                    var revBeaconConnect = new ArcEngine.ArcObjs.ArcConnect(om, device.ConnectTo) {
                        Io = new ArcShared.ArcIo.Telnet.ReverseBeaconClient(device), Parent = om.ThisNode,
                        ConnectState = ArcInterfaces.ConnectStateType.RcvOnly
                    };
                    revBeaconConnect.Io.OnConnectEvent += revBeaconConnect.OnConnect;
                    revBeaconConnect.Io.OnDisconnectEvent += revBeaconConnect.OnDisconnect;
                    revBeaconConnect.Io.OnRxEvent += revBeaconConnect.OnRx;
                    om.ThisNode.AddConnect(revBeaconConnect);
                    if (device.Enabled) revBeaconConnect.Io.Connect();
                    break;
                case ArcInterfaces.Io.ClientIoType.Telnet:
                    // Telnet clients also run receive-only.
                    var telnetConnect = new ArcEngine.ArcObjs.ArcConnect(om, device.ConnectTo) {
                        Io = ArcEngine.ArcServerConfig.Io.RbnFeedEndpoint.IsFeed(device) ?
                            (ArcInterfaces.Io.IIoClient)new ArcShared.ArcIo.Telnet.ReverseBeaconClient(device) :
                            new TelnetClient(device),
                        Parent = om.ThisNode,
                        ConnectState = ArcInterfaces.ConnectStateType.RcvOnly
                    };
                    telnetConnect.Io.OnConnectEvent += telnetConnect.OnConnect;
                    telnetConnect.Io.OnDisconnectEvent += telnetConnect.OnDisconnect;
                    telnetConnect.Io.OnRxEvent += telnetConnect.OnRx;
                    om.ThisNode.AddConnect(telnetConnect);
                    if (device.Enabled) telnetConnect.Io.Connect();
                    break;
                case ArcInterfaces.Io.ClientIoType.ReverseBeaconWeb:
                    if (!om.ThisNode.Call.Contains("N0CALL")) break;
                    // This connect uses the fixed name "REVBCN". Its Io is created without
                    // configuration and gets it afterwards, and only the receive event is wired.
                    var remoteRev = new ArcEngine.ArcObjs.ArcConnect(om, "REVBCN") {
                        Io = new ReverseBeaconIo(), Parent = om.ThisNode,
                        ConnectState = ArcInterfaces.ConnectStateType.RcvOnly
                    };
                    remoteRev.Io.IoCfg = device;
                    remoteRev.CrLf = string.Empty;
                    remoteRev.Io.OnRxEvent += remoteRev.OnRx;
                    om.ThisNode.AddConnect(remoteRev);
                    if (device.Enabled) remoteRev.Io.Connect();
                    break;
                case ArcInterfaces.Io.ClientIoType.Mirc:
                    // mIRC clients run receive-only with an empty line ending.
                    var mircConnect = new ArcEngine.ArcObjs.ArcConnect(om, device.ConnectTo) {
                        Io = new MircIo(device), Parent = om.ThisNode,
                        ConnectState = ArcInterfaces.ConnectStateType.RcvOnly
                    };
                    mircConnect.Io.OnConnectEvent += mircConnect.OnConnect;
                    mircConnect.Io.OnDisconnectEvent += mircConnect.OnDisconnect;
                    mircConnect.Io.OnRxEvent += mircConnect.OnRx;
                    mircConnect.CrLf = string.Empty;
                    om.ThisNode.AddConnect(mircConnect);
                    if (device.Enabled) mircConnect.Io.Connect();
                    break;
                case ArcInterfaces.Io.ClientIoType.PCxx:
                    // PCxx clients run in the PcxxNode connect state, the same state as ARC4
                    // peers.
                    var pcxxConnect = new ArcEngine.ArcObjs.ArcConnect(om, device.ConnectTo) {
                        Io = new PcxxClient(device), Parent = om.ThisNode,
                        ConnectState = ArcInterfaces.ConnectStateType.PcxxNode
                    };
                    pcxxConnect.Io.OnConnectEvent += pcxxConnect.OnConnect;
                    pcxxConnect.Io.OnDisconnectEvent += pcxxConnect.OnDisconnect;
                    pcxxConnect.Io.OnRxEvent += pcxxConnect.OnRx;
                    om.ThisNode.AddConnect(pcxxConnect);
                    if (device.Enabled) pcxxConnect.Io.Connect();
                    break;
            }
        }

        /// <summary>
        /// Sets stopped before tearing down, so no new client or reconciliation can start once
        /// shutdown begins.
        /// </summary>
        internal void ShutDown() { lock (deviceGate) { stopped = true; ShutDownCore(); } }
        /// <summary>
        /// Sets stopped and tells the TCP-based listeners to stop accepting. The AGW/BPQ servers
        /// are not included in this pass.
        /// </summary>
        internal void StopAccepting() {
            lock (deviceGate) { stopped = true;
            foreach (var server in TelnetServers) StopAccepting(server.IoServer);
            foreach (var server in PcxxServers) StopAccepting(server.IoServer);
            foreach (var server in ArxServers) StopAccepting(server.IoServer);
            foreach (var server in Arc4Servers) StopAccepting(server.IoServer); }
        }

        /// <summary>
        /// Servers that are not TcpServer instances are left untouched.
        /// </summary>
        private static void StopAccepting(ArcInterfaces.Io.IIoServer server) {
            if (server is ArcShared.ArcIo.Tcp.TcpServer tcp) tcp.StopAccepting();
        }

        /// <summary>
        /// Servers and clients are torn down in separate try blocks, so a failure among the servers
        /// does not skip the clients. An exception still ends the server loop for the servers after
        /// it. The lists are not cleared here.
        /// </summary>
        private void ShutDownCore() {
            try {
                foreach (var server in TelnetServers) StopServer(server.IoServer);
                foreach (var server in PcxxServers) StopServer(server.IoServer);
                foreach (var server in ArxServers) StopServer(server.IoServer);
                foreach (var server in Arc4Servers) StopServer(server.IoServer);
                foreach (var server in AgwBpqServer) StopServer(server.IoServer);
            } catch (Exception ex) {
                var s = ex.Message;
            }

            try {
                // A disposable client Io is disposed. Any other client Io is disconnected only if
                // it is currently connected.
                foreach (var connect in _om.ThisNode.ArcConnects) {
                    if (connect.Value.Io is IDisposable disposable) disposable.Dispose();
                    else if (connect.Value.Io != null && connect.Value.Io.IsConnected) connect.Value.Io.Disconnect();
                }
            } catch (Exception) { }
        }
    }
}
