/*
 * Models one cluster connection as a node in a tree: the local node's root connect holds its
 * direct connections in ArcConnects, keyed by Id, and a PCxx node connect can hold the users
 * learned through it. Incoming lines enter at OnRx, which routes on the I/O config category and
 * exact type to the telnet/RF user login, the PCxx server, the ARX protocol or one of the outgoing
 * client handlers. User and peer logins pass IP, password, rate and identity admission before
 * SignedIn is set. Login, expiry and disconnect flags are changed under _connectionLifecycleGate,
 * and PCxx session data under _pcxxSessionGate. Incoming sockets are set up through
 * InitializeIncomingConnection, which registers the connect and then runs OnConnect. Every
 * teardown goes OnDisconnect, then CompleteDisconnect, then notification, detaching and release of
 * the login identity.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using ArcEngine.ArcCaches;
using ArcEngine.ArcCmds;
using ArcEngine.ArcCmds.Node.Pc;
using ArcEngine.ArcCmds.NodeProcessor;
using ArcEngine.ArcCmds.User;
using ArcEngine.ArcCmds.UserProcessor;
using ArcEngine.ArcObjs.Ui;
using ArcInterfaces;
using ArcInterfaces.Arcx;
using ArcInterfaces.Io;
using ArcInterfaces.Ui;
using ArcShared;
using ArcEngine.ArcObjs.Log;
using ArcShared.ArcCfg;
using ArcShared.ArcIo.Tcp;
using ArcShared.ArcUtils;
using log4net;
using ArcShared.ExtensionMethods.Login;

namespace ArcEngine.ArcObjs {
    public sealed class ArcConnect : BaseXmlSerializer {
        /// <summary>
        /// Guards the login, expiry, password-prompt and disconnect flags. Identity reservations
        /// and session reservations are also made while it is held, so a close can't slip in
        /// between the state check and the reservation.
        /// </summary>
        private readonly object _connectionLifecycleGate = new object();
        /// <summary>
        /// Collects invalid telnet callsign attempts through Record. Its buffered warnings are
        /// written out by Flush when a login completes or the connection closes.
        /// </summary>
        private readonly LoginWarningWindow _loginWarnings = new LoginWarningWindow();
        /// <summary>
        /// Checked on every line from a signed-in telnet user. When it reports a burst,
        /// _commandFloodClosed is set once and the socket is dropped.
        /// </summary>
        private readonly UserCommandBurstGuard _commandBurstGuard = new UserCommandBurstGuard();
        /// <summary>
        /// Produces the per-session command-rate decision that is recorded under a "CMD:" identity
        /// and can reject the user with a notice.
        /// </summary>
        private readonly TotalCommandRateGuard _totalCommandGuard = new TotalCommandRateGuard();
        /// <summary>
        /// Each non-blank line from a signed-in telnet user consumes one unit. When the budget
        /// refuses, the socket is disconnected without any notice.
        /// </summary>
        private readonly ByteRateBudget _hardCommandRate = new ByteRateBudget(20, 40);
        /// <summary>
        /// A separate budget that is consumed only through TryAdmitExpensiveCommand, not by the
        /// normal line path.
        /// </summary>
        private readonly ByteRateBudget _expensiveCommandRate = new ByteRateBudget(2, 8);
        /// <summary>
        /// Time is passed as seconds of the monotonic Stopwatch clock, the same unit every budget
        /// and limiter in this class uses. Returns true when one unit could be taken.
        /// </summary>
        internal bool TryAdmitExpensiveCommand()
            => _expensiveCommandRate.TryConsume(
                1, Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
        /// <summary>
        /// Set by the login sweeper, by OnDisconnect for telnet users and by
        /// TryRetireForReplacement. Once it is true, every later login step under the gate refuses
        /// to go on.
        /// </summary>
        private bool _telnetLoginExpired;
        /// <summary>
        /// True between TryBeginTelnetLoginEffects and EndTelnetLoginEffects. OnDisconnect stores
        /// its message instead of cleaning up while this is set, and retirement refuses to replace
        /// the session.
        /// </summary>
        private bool _telnetLoginEffectsActive;
        /// <summary>
        /// Set in CompleteUserLogin before the PC16 connect is sent. NotifyDisconnect reads it to
        /// decide whether a PC17 disconnect may be published for a telnet user.
        /// </summary>
        private bool _telnetPc16PublicationStarted;
        /// <summary>
        /// Makes the telnet part of OnDisconnect (ending the user session and cleanup) run only
        /// once. Retirement also treats a set flag as a session already closing.
        /// </summary>
        private bool _telnetDisconnectHandled;
        /// <summary>
        /// Holds the disconnect message deferred during login effects. A null message is stored as
        /// an empty string, so null keeps meaning that nothing is pending.
        /// </summary>
        private string _telnetPendingDisconnect;
        /// <summary>
        /// Set only by InitializeIncomingConnection. It selects the once-only incoming path in
        /// OnDisconnect and affects RecordNodeConnected.
        /// </summary>
        private bool _incomingConnection;
        /// <summary>
        /// Set by OnDisconnect for incoming connections. Registration, the password prompt, peer
        /// and user identity reservation and identity login all refuse once it is true.
        /// </summary>
        private bool _incomingConnectionClosed;
        /// <summary>
        /// Set at the start of every OnDisconnect. For an incoming link, RecordNodeConnected won't
        /// begin a node session after it has been set.
        /// </summary>
        private bool _nodeSessionClosed;
        /// <summary>
        /// Lets only the first OnDisconnect call of an incoming connection go past the gate. Later
        /// calls return before any cleanup.
        /// </summary>
        private bool _incomingDisconnectHandled;
        // Most recent spot delivered to this connect (ticks, UTC), stamped for
        // RBN feed endpoints.
        private long _healthLastSpotTicks;
        /// <summary>
        /// Returns null until HealthReceivedSpot has run at least once. Otherwise the stored ticks
        /// are turned back into a UTC DateTime.
        /// </summary>
        internal DateTime? HealthLastSpotUtc {
            get {
                long t = Interlocked.Read(ref _healthLastSpotTicks);
                return t == 0 ? (DateTime?)null : new DateTime(t, DateTimeKind.Utc);
            }
        }
        /// <summary>
        /// Called from TelnetUserClientOnRx for each "dx de" line arriving on an RBN feed endpoint.
        /// </summary>
        internal void HealthReceivedSpot()
            => Interlocked.Exchange(ref _healthLastSpotTicks, DateTime.UtcNow.Ticks);
        /// <summary>
        /// Set to 1 in OnConnect when the socket is connected. CompleteDisconnect swaps it back to
        /// 0, so HealthEvents.Disconnected fires at most once per connected period.
        /// </summary>
        private int _healthConnected; // 1 = inside an IoClient connected state
        /// <summary>
        /// The three handlers are attached before registration, so a disconnect raised during setup
        /// still reaches OnDisconnect. Any exception disconnects, runs the disconnect path and is
        /// rethrown. The finally block covers a socket that closed without raising an event.
        /// OnDisconnect guards itself with _incomingDisconnectHandled, so the second and later
        /// calls return early.
        /// </summary>
        internal void InitializeIncomingConnection(ArcConnect parent) {
            // Parent must be set before registration, because TryRegisterIncomingConnection calls
            // Parent.AddConnect.
            Parent = parent;
            // Set before any handler is attached, so any OnDisconnect raised during setup already
            // takes the once-only incoming path.
            _incomingConnection = true;
            try {
                Io.OnRxEvent += OnRx;
                Io.OnConnectEvent += OnConnect;
                Io.OnDisconnectEvent += OnDisconnect;
                if (!TryRegisterIncomingConnection()) {
                    OnDisconnect("Closed before connection registration");
                    return;
                }
                // Runs after registration, so the connect is already in the parent's collection
                // when OnConnect sends prompts or login requests.
                OnConnect("Connected");
            }
            catch {
                // Disconnect is attempted first. The inner finally runs OnDisconnect even if
                // Disconnect throws, and the original exception is then rethrown.
                try { Io.Disconnect(); }
                finally { OnDisconnect("Connection initialization failed"); }
                throw;
            }
            finally {
                // Runs on every exit, including the early return and the rethrow. Duplicate
                // OnDisconnect calls are absorbed by _incomingDisconnectHandled.
                if (!Io.IsConnected) {
                    OnDisconnect("Closed during connection initialization");
                }
            }
        }
        /// <summary>
        /// Adds this connect to the parent only while the gate is held, so a disconnect or login
        /// expiry that has already run can't be followed by a late registration. Returns false when
        /// the socket has already dropped.
        /// </summary>
        internal bool TryRegisterIncomingConnection() {
            lock (_connectionLifecycleGate) {
                if (_incomingConnectionClosed || _telnetLoginExpired) return false;
                if (!Io.IsConnected) return false;
                // This registration time starts the one-minute window checked by
                // TryExpireTelnetLogin. OnConnect stamps ConnectDts again right afterwards.
                Io.ConnectDts = DateTime.UtcNow;
                Parent.AddConnect(this);
                return true;
            }
        }
        /// <summary>
        /// Marks an unsigned telnet user as expired once one minute has passed since ConnectDts.
        /// The flag is set under the gate, so login steps that check it later stop instead of
        /// finishing a session the sweeper has already given up on.
        /// </summary>
        internal bool TryExpireTelnetLogin(DateTime now) {
            // Example: with ConnectDts plus 59 seconds as now, the difference is below one minute
            // and false is returned. At exactly plus 60 seconds it isn't below one minute, so the
            // login is marked expired.
            lock (_connectionLifecycleGate) {
                if (ConnectState != ConnectStateType.TelnetUser || SignedIn
                    || now - Io.ConnectDts < TimeSpan.FromMinutes(1)) {
                    return false;
                }
                _telnetLoginExpired = true;
                return true;
            }
        }

        // Internal-listener telnet password state. Pending owns only the live awaiting prompt journey;
        // satisfied is an exact, one-shot successful handoff identity that is deliberately non-expiring.
        private bool IsAwaitingTelnetListenerPassword() {
            // Read under the gate so OnRx sees the same value that the password handling sets and
            // clears under the same lock.
            lock (_connectionLifecycleGate) return _awaitingTelnetListenerPassword;
        }

        /// <summary>
        /// Set under the gate in OnRxTelnetRfUser and cleared in that method's finally block. While
        /// it is set, later callsign lines are dropped.
        /// </summary>
        private bool _telnetLoginAttemptActive;
        private bool _awaitingTelnetListenerPassword;
        /// <summary>
        /// The callsign the current password prompt belongs to. A success is accepted only if it
        /// still matches the value read at the start of verification.
        /// </summary>
        private string _pendingTelnetListenerCall;
        private string _telnetListenerPasswordSatisfiedCall;
        /// <summary>
        /// Reset when a prompt begins and on success. Incremented under the gate on each failed
        /// password, and three failures refuse the login.
        /// </summary>
        private int _telnetListenerPasswordFailures;
        /// <summary>
        /// An int so Interlocked.Exchange can set it. Any non-zero value makes OnRxTelnetRfUser
        /// ignore input. It is set by flood detection, RejectUserWithNotice and retirement.
        /// </summary>
        private int _commandFloodClosed;


        /// <summary>
        /// Returns true when the login may go on to rate checks and identity admission. Returns
        /// false when the login was refused or a password prompt was sent. A call that has just
        /// passed the listener password is let through once, with no further checks. Clearing the
        /// satisfied call makes a second attempt with the same call prompt again.
        /// </summary>
        private bool TryAdmitTelnetLoginAndBeginPassword(string call) {
            // Null for client-side configs. Then no listener password is asked, and only the IP
            // feed admission applies.
            var listenerCfg = Io?.IoCfg as ServerIoCfg;
            // Captured before the locks so that the limiter decision below uses a single point in
            // time.
            var now = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
            lock (_connectionLifecycleGate) {
                // The satisfied-call check runs before the IP feed admission, so a call that has
                // just passed the password isn't admitted by that feed a second time.
                if (_telnetListenerPasswordSatisfiedCall == call) {
                    _telnetListenerPasswordSatisfiedCall = null;
                    return true;
                }
            }
            // When Om.Timers is null the null-conditional call yields null, which isn't equal to
            // false, so the login passes this check.
            if (Om.Timers?.IpFeeds.AdmitLogin(Om.ArcServerCfg.Security, Om.SecurityAdmission,
                    call, Io.EndPoint) == false) {
                RejectUserWithNotice("Login refused.");
                return false;
            }
            // A non-telnet listener, or a telnet listener without a configured login password,
            // lets the login go straight on to the rate checks.
            if (listenerCfg == null || listenerCfg.Type != ServerIoType.Telnet
                || !listenerCfg.HasTelnetLoginPassword) {
                return true;
            }
            // Asks the shared limiter, keyed by listener Id and endpoint, before prompting. An IP
            // that is already being delayed isn't even sent a password prompt.
            var decision = Om.SecurityAdmission.ListenerPasswordStatus(
                listenerCfg.Id, Io.EndPoint, now);
            if (!decision.Allowed) {
                Om.SecurityAdmission.Record(
                    "Listener password", ArcServerConfig.SecurityMode.Enforce, decision, call, "", "",
                    Io.EndPoint, "local socket");
                if (decision.Log) {
                    _log.WarnFormat(
                        "Incoming Telnet password retry delay: listener={0}, call={1}, ip={2}, retry-seconds={3}.",
                        listenerCfg.Id, call, SecurityAdmission.PublicIp(Io.EndPoint)
                            ?? "unknown/nonpublic", decision.RetrySeconds);
                }
                RejectUserWithNotice(
                    $"Login temporarily delayed; retry in {decision.RetrySeconds} seconds.");
                return false;
            }
            // The connection can close or expire while the admission checks run unlocked, so the
            // state is checked again before any prompt state is stored.
            lock (_connectionLifecycleGate) {
                // SignedIn is also checked, so a session that has completed login in the meantime
                // never returns to the password state.
                if (_incomingConnectionClosed || _telnetLoginExpired || SignedIn || !Io.IsConnected) return false;
                _pendingTelnetListenerCall = call;
                _telnetListenerPasswordFailures = 0;
                _awaitingTelnetListenerPassword = true;
            }
            // Returns false after the prompt, so OnRxTelnetRfUser stops. The next line is taken by
            // TryProcessTelnetListenerPassword as the password.
            Io.Send("Password: "); return false;
        }

        /// <summary>
        /// Returns false only when no password is awaited, so the caller treats the line as a
        /// callsign. Otherwise it returns true and the line is used up as a password attempt, even
        /// when it fails.
        /// </summary>
        private bool TryProcessTelnetListenerPassword(string password) {
            string pendingCall;
            lock (_connectionLifecycleGate) {
                if (!_awaitingTelnetListenerPassword) return false;
                // The pending call is copied under the lock and verification then runs unlocked.
                // The comparison below detects a prompt that changed meanwhile.
                pendingCall = _pendingTelnetListenerCall;
            }
            var listenerCfg = Io?.IoCfg as ServerIoCfg;
            // Success needs a telnet listener config and a verified password. A null password is
            // checked as an empty string.
            var success = listenerCfg != null && listenerCfg.Type == ServerIoType.Telnet
                && listenerCfg.VerifyTelnetLoginPassword(password ?? string.Empty);
            var now = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
            if (success) {
                // On success, the pending call is compared again because the prompt may have been
                // reset or the socket closed during verification. In that case the line is still
                // used up, without logging in.
                lock (_connectionLifecycleGate) {
                    if (!_awaitingTelnetListenerPassword || _pendingTelnetListenerCall != pendingCall
                        || _incomingConnectionClosed || _telnetLoginExpired || !Io.IsConnected) {
                        return true;
                    }
                    _awaitingTelnetListenerPassword = false; _pendingTelnetListenerCall = null;
                    _telnetListenerPasswordSatisfiedCall = pendingCall;
                    _telnetListenerPasswordFailures = 0;
                }
                Om.SecurityAdmission.ListenerPasswordSuccess(
                    listenerCfg.Id, Io.EndPoint, now);
                // Goes back into the normal callsign path with the pending call. The satisfied
                // marker set above makes TryAdmitTelnetLoginAndBeginPassword return true at once.
                OnRxTelnetRfUser(pendingCall); return true;
            }
            // A failure is reported to the shared limiter even when listenerCfg is null, using
            // Guid.Empty as the listener Id.
            var decision = Om.SecurityAdmission.ListenerPasswordFailure(
                listenerCfg?.Id ?? Guid.Empty, Io?.EndPoint, now);
            Om.SecurityAdmission.Record(
                "Listener password", ArcServerConfig.SecurityMode.Enforce, decision,
                pendingCall, "", "", Io?.EndPoint, "local socket");
            int failures;
            // The count is taken under the gate, because a concurrent success or a new prompt
            // resets it to zero.
            lock (_connectionLifecycleGate) failures = ++_telnetListenerPasswordFailures;
            if (decision.Log) {
                _log.WarnFormat(
                    "Incorrect incoming Telnet listener password: listener={0}, call={1}, ip={2}, attempt={3}, retry-seconds={4}.",
                    listenerCfg?.Id ?? Guid.Empty, pendingCall,
                    SecurityAdmission.PublicIp(Io?.EndPoint) ?? "unknown/nonpublic",
                    failures, decision.RetrySeconds);
            }
            // Refuses the connection after three local failures, or as soon as the shared limiter
            // asks for any delay. Example: the first two wrong passwords prompt again, and the
            // third disconnects.
            if (failures >= 3 || decision.RetrySeconds > 0) {
                lock (_connectionLifecycleGate) {
                    // The prompt state is cleared before the rejection, so a line that arrives
                    // later isn't handled as another password attempt.
                    _awaitingTelnetListenerPassword = false; _pendingTelnetListenerCall = null;
                }
                RejectUserWithNotice("Login refused: incorrect listener password.");
            }
            else Io.Send("Password incorrect." + CrLf + "Password: ");
            return true;
        }

        /// <summary>
        /// Sign-in is allowed only if this connect still owns the reserved call identity. A
        /// replacing login may have taken it, or it may have been released.
        /// </summary>
        private bool TryCompleteTelnetLogin() {
            lock (_connectionLifecycleGate) {
                // Owns is checked under the gate, so a replacing login that has taken the call
                // since admission stops this sign-in.
                if (_telnetLoginExpired || SignedIn || !Io.IsConnected
                    || !Om.LoginIdentities.Owns(Call, Id)) {
                    return false;
                }
                // The SignedIn setter runs while the gate is held. It marks the socket input
                // authenticated and records node readiness.
                SignedIn = true;
                IsVisible = true;
                // Stored in seconds of the Stopwatch clock, the same unit that the admission
                // budgets use.
                LocalLoginTime = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
                // Paired with Om.UserSessions.End in OnDisconnect, which runs only once per telnet
                // session.
                Om.UserSessions.Begin(Id, Call, Io.EndPoint);
                return true;
            }
        }

        /// <summary>
        /// Marks the window in which login effects such as PC16 and UI updates run. A disconnect
        /// that arrives inside this window is put off until EndTelnetLoginEffects.
        /// </summary>
        private bool TryBeginTelnetLoginEffects() {
            lock (_connectionLifecycleGate) {
                // A session that is already inside the effects window can't start a second one,
                // and a lost identity stops the effects from starting.
                if (_telnetLoginExpired || !SignedIn || _telnetLoginEffectsActive
                    || !Om.LoginIdentities.Owns(Call, Id)) {
                    return false;
                }
                _telnetLoginEffectsActive = true;
                return true;
            }
        }

        /// <summary>
        /// Runs any disconnect that was put off while login effects were in progress. If none was
        /// pending, the identity is marked ready only while still signed in.
        /// </summary>
        private void EndTelnetLoginEffects() {
            string pending;
            lock (_connectionLifecycleGate) {
                // The flag is cleared and the pending message taken in one locked step. An
                // OnDisconnect after this point sees no active effects and cleans up itself
                // instead of deferring.
                _telnetLoginEffectsActive = false;
                pending = _telnetPendingDisconnect;
                _telnetPendingDisconnect = null;
            }
            // Ready is skipped when a disconnect was pending, because CompleteDisconnect releases
            // the identity right after.
            if (pending == null && SignedIn) Om.LoginIdentities.Ready(Call, Id);
            if (pending != null) CompleteDisconnect(pending);
        }

        internal string LocalPcxxIdentityCode {
            // Taken under _pcxxSessionGate because ChangePcxxSession resets the identity snapshot
            // under the same lock. A missing server config passes null as the legacy peer list.
            get {
                lock (_pcxxSessionGate) {
                    var pcxx = Om == null || Om.ArcServerCfg == null ? null
                        : Om.ArcServerCfg.PcxxCfg;
                    return _pcxxIdentity.Get(
                        Call, pcxx == null ? null : pcxx.Legacy5499IdentityPeers);
                }
            }
        }
        public bool PcxxIdentityPolicyWouldChange(string legacyPeers) {
            // True only for a direct peer link that is signed in and connected, and only when the
            // snapshot reports that the given legacy peer list would change the identity.
            lock (_pcxxSessionGate)
                return IsDirectPeerTransport() && SignedIn && Io != null
                    && Io.IsConnected && _pcxxIdentity.WouldChange(Call, legacyPeers);
        }

        private readonly object _pcxxSessionGate = new object();
        private readonly PcxxIdentitySnapshot _pcxxIdentity = new PcxxIdentitySnapshot();
        /// <summary>
        /// Holds the last packet sent per command name in the current PCxx session.
        /// ChangePcxxSession clears it.
        /// </summary>
        private readonly Dictionary<string, string> _pcxxAnnouncements =
            new Dictionary<string, string>();
        /// <summary>
        /// A token that tags queued node command work. It is read with Volatile and replaced with
        /// Interlocked.Exchange, so readers see either the old or the new token.
        /// </summary>
        private object _nodeWorkOwner = new object();
        internal object NodeWorkOwner => Volatile.Read(ref _nodeWorkOwner);
        /// <summary>
        /// Swaps in a fresh owner token and cancels node work queued under the old one, so stale
        /// commands from an earlier session are dropped.
        /// </summary>
        internal void RenewNodeWorkOwner() {
            // Exchange returns the previous token, and only work queued under that previous token
            // is cancelled.
            NodeCmdProcessor.CancelOwner(
                Interlocked.Exchange(ref _nodeWorkOwner, new object()));
        }
        /// <summary>
        /// Switches only once, only for node logins where both sides support PC9X. ARC tags and ARX
        /// WCY are turned off because the session now speaks PCxx over the same framed link.
        /// </summary>
        internal void SelectArxPc9x(string capabilities, bool nodeLogin) {
            // Returns early when already selected, when this isn't a node login, or when either
            // side can't use PC9X. A second call therefore changes nothing.
            if (_arxPc9xSelected || !nodeLogin || !ArxProtocol.CanPreferPc9x(this)
                || !ArxProtocol.SupportsPc9x(capabilities)) return;
            _arxPc9xSelected = true; _useArcTags = false; _supportsArxWcy = false;
            // From here on the connect is treated as a PCxx node, and TrafficProtocol reports
            // "PCXX" because of _arxPc9xSelected.
            ConnectState = ConnectStateType.PcxxNode;
            _log.Info($"ARC6 peer {Call} selected PC9X using mutual ARC_PC9X_1 capability; existing framed transport retained.");
            // When the peer is already signed in, readiness is recorded again, so the node session
            // now reports the "PC9X over ARX" protocol.
            if (SignedIn) RecordNodeReady();
        }
        internal void StartArxPc9x() {
            // The banner goes out only when PC9X was selected and the peer is signed in and
            // connected. Otherwise the call does nothing.
            if (_arxPc9xSelected && SignedIn && Io != null && Io.IsConnected)
                Send(Om.Pc9x.Banner(this));
        }
        internal bool ArxPc9xSelected => _arxPc9xSelected;
        internal string Pc9xReportedUserIp { get; set; }
        internal string Pc9xReportingNode { get; set; }
        /// <summary>
        /// These flags are volatile because they are read while sending, possibly on other threads,
        /// and are changed during login and reconnect.
        /// </summary>
        private volatile bool _useArcTags;
        private volatile bool _supportsArxWcy;
        private string _peerArcVersion;
        private volatile bool _arxPc9xSelected;
        internal bool UseArcTags { get { return _useArcTags; } }
        internal bool SupportsArxWcy { get { return _supportsArxWcy; } }
        internal string PeerArcVersion { get { return _peerArcVersion; } }
        /// <summary>
        /// The peer version is stored only if it is at most 32 characters of digits and dots after
        /// trimming. Otherwise it stays null and is logged as "unknown".
        /// </summary>
        internal void SetArxPeerCapabilities(
            string version, string capabilities, bool nodeLogin) {
            // Cleared first, so a missing or rejected version never leaves the previous peer's
            // value behind.
            _peerArcVersion = null;
            if (!string.IsNullOrWhiteSpace(version)) {
                var sanitized = version.Trim();
                // Example: " 6.1.2 " is trimmed to "6.1.2" and stored. "6.1-beta" contains '-', so
                // the version stays null.
                if (sanitized.Length <= 32 && sanitized.All(c => char.IsDigit(c) || c == '.'))
                    _peerArcVersion = sanitized;
            }
            // Both capabilities are considered only for a node login in ArxNode state. Any other
            // case sets them to false.
            _useArcTags = nodeLogin && ConnectState == ConnectStateType.ArxNode
                && ArxProtocol.SupportsArcTags(capabilities);
            _supportsArxWcy = nodeLogin && ConnectState == ConnectStateType.ArxNode
                && ArxProtocol.SupportsWcy(capabilities);
            if (nodeLogin && ConnectState == ConnectStateType.ArxNode)
                _log.Info($"ARX peer {Call} version={_peerArcVersion ?? "unknown"} tags={(_useArcTags ? "ARC" : "WELVONEX")} wcy={(_supportsArxWcy ? "enabled" : "disabled")}");
        }
        internal double LocalLoginTime { get; private set; }

        /// <summary>
        /// Incremented by every ChangePcxxSession call. Callers keep the number they read and
        /// compare it later to detect a reconnect or close.
        /// </summary>
        private long _pcxxSessionVersion;
        private bool _pcxxSessionClosed;
        internal long PcxxSessionVersion {
            get { lock (_pcxxSessionGate) return _pcxxSessionVersion; }
        }
        /// <summary>
        /// Example: a caller reads version 4, a disconnect bumps it to 5 and marks it closed, and
        /// the check for 4 returns false.
        /// </summary>
        internal bool IsCurrentPcxxSession(long version) {
            lock (_pcxxSessionGate)
                return !_pcxxSessionClosed && version == _pcxxSessionVersion;
        }
        /// <summary>
        /// Runs the topology change under the session gate, and only if the caller's version is
        /// still current. A reconnect or close since the version was read makes this a no-op that
        /// returns false.
        /// </summary>
        internal bool ApplyPcxxTopology(long version, Func<bool> mutation) {
            lock (_pcxxSessionGate) {
                if (_pcxxSessionClosed || version != _pcxxSessionVersion) return false;
                // The mutation runs while the lock is held, so a concurrent ChangePcxxSession
                // waits until it has finished.
                return mutation();
            }
        }
        /// <summary>
        /// Returns false when the same packet was already announced for this command in the current
        /// session, so duplicates aren't sent again. The cache is cleared on every session change.
        /// </summary>
        internal bool RememberPcxxAnnouncement(string command, string packet) {
            lock (_pcxxSessionGate) {
                string previous;
                // Example: ("PC92", "X") returns true. A repeat of "X" returns false. "Y" then
                // returns true and replaces "X" as the stored packet.
                if (_pcxxAnnouncements.TryGetValue(command, out previous)
                    && previous == packet) return false;
                _pcxxAnnouncements[command] = packet; return true;
            }
        }
        /// <summary>
        /// Each connect or disconnect bumps the version, which invalidates any work holding the old
        /// number. A PCxx server also drops its learned child connects.
        /// </summary>
        private void ChangePcxxSession(bool closed) {
            lock (_pcxxSessionGate) {
                // The version increases on both connect and disconnect, so work from either
                // earlier state is rejected.
                _pcxxSessionVersion++;
                _pcxxSessionClosed = closed;
                _pcxxAnnouncements.Clear();
                // Resetting the snapshot makes the next LocalPcxxIdentityCode read compute a fresh
                // value for the new session.
                _pcxxIdentity.Reset();
                if (ConnectState == ConnectStateType.PcxxNode)
                    ArcConnects.Clear();
            }
        }

        private string _call;
        public string Call {
            get { return _call; }
            // Setting the callsign also refreshes NoSsidCall. The TCP log label is updated only
            // for calls that pass validation.
            set {
                _call = value;
                // LookUpLocation reads NoSsidCall, so the country lookup ignores any SSID.
                NoSsidCall = UtilsCallsign.GetNoSsidCall(value);
                if (Io is TcpServerClient session && UtilsCallsign.IsValidCallOrTelnetUserCall(value))
                    session.LogCallsign = value;
            }
        }
        public string Here { get; set; }
        public ConnectStateType ConnectState { get; set; }
        public string Cont { get; set; }
        public string Cty { get; set; }
        public string State { get; set; }
        public string SwVersion { get; set; }
        public string IpAddress { get; set; }
        internal bool HasRbnPlaybackConnects { get; set; }
        internal string Alias { get; set; }
        internal string FormattedCall {
            // Example: call "K1ABC" with Here "0" gives "(K1ABC)". With Here "1" it gives "K1ABC".
            get { return Here == "1" ? Call : "(" + Call + ")"; }
        }
        internal string CallAndHere {
            // Example: "K1ABC - 1".
            get { return Call + " - " + Here; }
        }
        public Guid Id { get; set; }
        /// <summary>
        /// Child connects keyed by Id. The local root holds its direct connections here, and a PCxx
        /// node connect holds the users learned through it.
        /// </summary>
        public SerializableConcurrentDictionary<Guid, ArcConnect> ArcConnects { get; set; }
        internal string NoSsidCall { get; private set; }
        private bool _signedIn;
        /// <summary>
        /// Setting the value to true marks the socket input as authenticated and records node
        /// readiness. Setting it to false does neither.
        /// </summary>
        internal bool SignedIn {
            get { return _signedIn; }
            set {
                _signedIn = value;
                if (value) {
                    // Sign-in marks the peer's input as authenticated.
                    if (Io is TcpServerClient session) session.MarkInputAuthenticated();
                    RecordNodeReady();
                }
            }
        }
        internal bool IsVisible { get; set; }
        /// <summary>
        /// Cfg, Io and LogIoTraffic carry XmlIgnore, so BaseXmlSerializer output leaves out the
        /// user config and the live socket.
        /// </summary>
        [XmlIgnore]
        public ArcUserCfg Cfg { get; set; }
        [XmlIgnore]
        public IIoClient Io { get; set; }
        [XmlIgnore]
        public bool LogIoTraffic { get; set; }
        /// <summary>
        /// The connect this one sits under. Send and NotifyDisconnect dereference it, and the
        /// server branch of DetachDisconnectedConnection removes this connect from it.
        /// </summary>
        internal ArcConnect Parent { get; set; }
        /// <summary>
        /// Appended by Send to every message. ARX sessions set it to empty because their framing
        /// carries no line terminator.
        /// </summary>
        internal string CrLf { get; set; }
        internal ObjectManager Om { get; set; }
        internal string Conference { get; set; }
        internal float LastCmdTimeStamp { get; set; }

        internal ArcConnect() {
            // Every connect gets a fresh Guid, which is its key in the parent's ArcConnects and
            // its identity for login reservations.
            Id = Guid.NewGuid();
            Alias = string.Empty;
            Cfg = new ArcUserCfg();
            ArcConnects = new SerializableConcurrentDictionary<Guid, ArcConnect>();
            CrLf = "\r\n";
            // Here "1" makes FormattedCall show the bare call and sets the first bit of
            // Pc92BitField.
            Here = "1";
            State = string.Empty;
            SwVersion = "5000";
            Conference = "0";
            LastCmdTimeStamp = -1;
        }

        internal ArcConnect(ObjectManager om, string call)
            : this() {
            // Om is assigned before Call because LookUpLocation reads Om.Caches.
            Om = om;
            Call = call;
            LookUpLocation();
        }

        /// <summary>
        /// Country, continent and US state of Call. Incoming connections are created under a
        /// placeholder name, so the logins look them up again once the real call is set.
        /// </summary>
        internal void LookUpLocation() {
            var ctyInfo = Om.Caches.Cty.CtyInfoFromCall(NoSsidCall);
            // Cleared first, so an unknown call leaves Cty and Cont null and State empty instead
            // of earlier values.
            Cty = Cont = null; State = string.Empty;
            if (ctyInfo != null) {
                Cty = ctyInfo.Cty;
                Cont = ctyInfo.Continent;
                if (Cty == "K") { //Cty is US so make sure to look up State
                    // The US state search uses the callbook form of the full Call, while the
                    // country lookup above uses NoSsidCall.
                    var usVeInfo = Om.Caches.UsVeCallbook.Search(
                        UtilsCallsign.GetTelnetUserCallbookCall(Call), Cty);
                    if (usVeInfo != null) {
                        State = usVeInfo.State;
                    }
                }
            }
        }

        /// <summary>
        /// Used when the location is already known, so no lookup is made.
        /// </summary>
        internal ArcConnect(ObjectManager om, string call, string cont, string cty, string state) : this() {
            Om = om;
            Call = call;
            Cont = cont;
            Cty = cty;
            State = state;
        }

        //Gets the bits for pc92 according to 5.1 PC92 in SpecFileV3.doc

        internal string Pc92BitField {

            get {
                // Example: Here "1" on an ArxNode gives 1 | 4 = 5 and returns "5". A RcvOnly
                // connect with Here "0" returns "2".
                var bitField = 0;

                if (Here == "1") { bitField |= 0x0001; }

                if (ConnectState == ConnectStateType.RcvOnly) { bitField |= 0x0002; }

                if (ConnectState == ConnectStateType.ArxNode || ConnectState == ConnectStateType.PcxxNode) { bitField |= 0x0004; }

                return bitField.ToString();
            }
        }

        internal void AddConnect(ArcConnect arcBase) {
            // TryAdd ignores a second connect with the same Id and keeps the first one.
            ArcConnects.TryAdd(arcBase.Id, arcBase);
        }

        /// <summary>
        /// Disables the I/O config before disposing, so the client doesn't reconnect, then removes
        /// the entry by I/O id.
        /// </summary>
        internal void RemoveClientConnect(Guid ioId) {
            // When no child matches, the removal below still runs and finds nothing to remove.
            var connect = GetConnectByIoId(ioId);
            if (connect != null) {
                // The config is disabled before disposal. A disposable I/O is disposed, and
                // otherwise it is only disconnected.
                connect.Io.IoCfg.Enabled = false;
                if (connect.Io is IDisposable disposable) disposable.Dispose();
                else connect.Io.Disconnect();
                if (Om.Ui != null) Om.Ui.DeleteLocalConnect(connect.Id);
            }
            RemoveConnectByIoId(ioId);
        }

        internal ArcConnect GetConnectByIoId(Guid ioId) {
            // Only direct children are searched, and the first match by I/O config Id is returned.
            foreach (var item in ArcConnects) {
                if (item.Value.Io.IoCfg.Id == ioId) {
                    return item.Value;
                }
            }
            return null;
        }

        internal ArcConnect GetArcBaseById(Guid id) {
            foreach (var item in ArcConnects) {
                if (item.Value.Id == id) {
                    return item.Value;
                }
            }
            return null;
        }

        internal void RemoveConnectByIoId(Guid ioId) {
            // Removes only the first direct child whose I/O config Id matches.
            foreach (var item in ArcConnects) {
                if (item.Value.Io.IoCfg.Id == ioId) {
                    ArcConnect tmp;
                    ArcConnects.TryRemove(item.Key, out tmp);
                    break;
                }
            }
        }

        internal void RemoveAgwBpqConnect(string call) {
            // Only the first matching AGW/BPQ user child is removed.
            foreach (var item in ArcConnects) {
                if (item.Value.ConnectState == ConnectStateType.AgwBpqUser && item.Value.Call == call) {
                    ArcConnect tmp;
                    ArcConnects.TryRemove(item.Key, out tmp);
                    break;
                }
            }
        }


        internal void RemovePcxxUserConnect(string call) {
            // Only the first matching PCxx user child is removed.
            foreach (var item in ArcConnects) {
                if (item.Value.ConnectState == ConnectStateType.PcxxUser && item.Value.Call == call) {
                    ArcConnect tmp;
                    ArcConnects.TryRemove(item.Key, out tmp);
                    break;
                }
            }
        }

        /// <summary>
        /// Searches depth first through child connects, so a call on a downstream node is found as
        /// well.
        /// </summary>
        internal ArcConnect GetConnectByCall(string call) {
            foreach (var item in ArcConnects) {
                if (item.Value.Call == call) {
                    return item.Value;
                }
                // The recursion looks in the child's own children, so a user behind a downstream
                // node is found.
                var tmp = item.Value.GetConnectByCall(call);
                if (tmp != null) {
                    return tmp;
                }
            }
            return null;
        }

        internal ArcConnect GetPcxxNodeByCall(string pcxxNodeCall) {
            // This connect's own call matches first. After that only direct children in PcxxNode
            // state are checked.
            if (pcxxNodeCall == Call) { return this; }
            foreach (var item in ArcConnects) {
                if (item.Value.ConnectState == ConnectStateType.PcxxNode && item.Value.Call == pcxxNodeCall) {
                    return item.Value;
                }
            }
            return null;
        }

        internal ArcConnect GetAgwBpqConnect(string call) {
            foreach (var item in ArcConnects) {
                if (item.Value.ConnectState == ConnectStateType.AgwBpqUser && item.Value.Call == call) {
                    return item.Value;
                }
            }
            return null;
        }

        internal string RemoveConnect(Guid id) {
            ArcConnect tmp;
            // Returns "OK" whether or not the Id was present.
            ArcConnects.TryRemove(id, out tmp);
            return "OK";
        }

        internal SortedList<string, ArcConnect> GetSortedConnectsList(SortedList<string, ArcConnect> sortedList) {
            // The first connect seen with a call wins. Example: a child and a grandchild both
            // named "K1ABC" leave only the child in the list.
            if (!sortedList.ContainsKey(Call)) {
                sortedList.Add(Call, this);
            }
            foreach (var item in ArcConnects) {
                sortedList = item.Value.GetSortedConnectsList(sortedList);
            }
            return sortedList;
        }



        /// <summary>
        /// RBN feed kind is checked first, then the protocol, then the connect state. PC9X over ARX
        /// is therefore logged under the PCXX setting.
        /// </summary>
        private bool ShouldLogAppTraffic(bool inbound) {
            var logCfg = Om.ArcServerCfg.AppLog;
            var clientCfg = Io == null ? null : Io.IoCfg as ClientIoCfg;
            switch (ArcEngine.ArcServerConfig.Io.RbnFeedEndpoint.Kind(clientCfg)) {
                case ArcEngine.ArcServerConfig.Io.RbnFeedKind.CwRtty: return logCfg.LogRbnCwRttyTraffic;
                case ArcEngine.ArcServerConfig.Io.RbnFeedKind.FtModes: return logCfg.LogRbnFtTraffic;
            }
            switch (TrafficProtocol()) {
                case "PCXX": return logCfg.LogPcxxTraffic;
            }
            // Reached only for connects that are neither RBN feeds nor PCxx by protocol. Telnet
            // users have separate inbound and outbound settings.
            switch (ConnectState) {
                case ConnectStateType.TelnetUser: return inbound ? logCfg.LogTelnetInboundTraffic : logCfg.LogTelnetOutboundTraffic;
                case ConnectStateType.ArxNode: return logCfg.LogArc6NodeTraffic;
                case ConnectStateType.ArxClient: return logCfg.LogArc6ClientTraffic;
                case ConnectStateType.PcxxNode: return logCfg.LogPcxxTraffic;
                case ConnectStateType.AgwBpqUser: return logCfg.LogAgwBpqTraffic;
                default:
                    return false;
            }
        }

        private string TrafficProtocol() {
            // A PC9X selection wins over every other rule, including the RBN feed kind and the
            // listener type.
            if (_arxPc9xSelected) return "PCXX"; switch (ArcEngine.ArcServerConfig.Io.RbnFeedEndpoint.Kind(
                    Io == null ? null : Io.IoCfg as ClientIoCfg)) {
                case ArcEngine.ArcServerConfig.Io.RbnFeedKind.CwRtty: return "RBN-CWRTTY";
                case ArcEngine.ArcServerConfig.Io.RbnFeedKind.FtModes: return "RBN-FT";
            }
            var listenerCfg = Io == null ? null : Io.IoCfg as ServerIoCfg;
            if (listenerCfg != null) {
                switch (listenerCfg.Type) {
                    case ServerIoType.Arc4Active:
                    case ServerIoType.Arc4Passive:
                    case ServerIoType.PCxx: return "PCXX";
                    case ServerIoType.ArxNode:
                    case ServerIoType.ArxClient: return "ARX";
                    // Telnet and AGW/BPQ listeners return null directly, so the ConnectState
                    // fallback below isn't used for them.
                    case ServerIoType.Telnet:
                    case ServerIoType.AgwBpqTcp: return null;
                }
            }
            if (ConnectState == ConnectStateType.ArxNode || ConnectState == ConnectStateType.ArxClient)
                return "ARX";
            if (ConnectState == ConnectStateType.PcxxNode) return "PCXX";
            return null;
        }

        /// <summary>
        /// Any failed send removes this connect from its parent.
        /// </summary>
        internal void Send(string msg) {
            // The outbound node tag is applied only to ArxNode sessions that negotiated ARC tags.
            msg = ArxProtocol.OutboundNodeTag(msg, ConnectState
                    == ConnectStateType.ArxNode && _useArcTags);
            // CrLf is added after tagging, so the tag sees the bare message.
            var sent = Io.Send(msg + CrLf);
            // Logged even when the send failed, with the result passed as the sent flag.
            LogTraffic(msg, false, sent);
            if (!sent) {
                Parent.RemoveConnect(Id);
            }
        }

        /// <summary>
        /// The message is bounded and has the configured password masked before it is sanitized and
        /// written.
        /// </summary>
        private void LogTraffic(string message, bool inbound, bool sent) {
            if (!ShouldCaptureMessage(message, inbound)) return;
            // The capture filter runs first, then the capture admission, and only then is the
            // message bounded, with the configured password passed in.
            if (!ProtocolTrafficLog.AdmitCapture(message)) return; message = ProtocolTrafficLog.BoundCapture(
                message, Io == null || Io.IoCfg == null ? null : Io.IoCfg.Password);
            var protocol = TrafficProtocol();
            // ARX traffic has its own sanitizer. All other protocols use the text sanitizer, which
            // also receives the configured password.
            var sanitized = protocol == "ARX"
                ? ProtocolTrafficLog.SanitizeArx(message)
                : ProtocolTrafficLog.SanitizeText(message, Io == null || Io.IoCfg == null
                    ? null : Io.IoCfg.Password);
            // A null protocol is labelled "AGW" for AGW/BPQ users and "TELNET" for everything
            // else.
            if (protocol == null) protocol = ConnectState == ConnectStateType.AgwBpqUser ? "AGW" : "TELNET";
            ProtocolTrafficLog.Write(protocol, Call, Id, inbound, sanitized, sent,
                Om == null || Om.ArcServerCfg == null ? null : Om.ArcServerCfg.LogFile);
        }
        /// <summary>
        /// Set when a PCxx server login arrives with the "ARC4|" prefix, and reset in OnConnect.
        /// </summary>
        internal bool LegacyArc4Protocol { get; private set; }
        /// <summary>
        /// Unless I/O logging is on, outbound DX spots to telnet users are skipped when the spotter
        /// field ends in "-#".
        /// </summary>
        private bool ShouldCaptureMessage(string message, bool inbound) {
            if (!ShouldCaptureTraffic(inbound)) return false;
            // The spot filter applies only to outbound telnet lines when the per-connection
            // LogIoTraffic switch is off.
            if (!inbound && ConnectState == ConnectStateType.TelnetUser && !LogIoTraffic && message != null) {
                var value = message.TrimStart('\a', '\r', '\n');
                if (value.StartsWith("DX de ", StringComparison.Ordinal)) {
                    // Example: "DX de K1ABC-#: 14025.0" has its colon at index 13. The spotter
                    // field "K1ABC-#" ends in "-#", so the line isn't captured. A colon below
                    // index 8 skips the test.
                    var colon = value.IndexOf(
                        ':', 6);
                    if (colon >= 8 && value.Substring(6, colon - 6).TrimEnd().EndsWith(
                            "-#", StringComparison.Ordinal)) return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Continuous RBN feeds log only when the application setting says so. The per-connection
        /// LogIoTraffic switch can't turn them on.
        /// </summary>
        private bool ShouldCaptureTraffic(bool inbound) {
            var clientCfg = Io == null ? null : Io.IoCfg as ClientIoCfg;
            var continuous = ArcEngine.ArcServerConfig.Io.RbnFeedEndpoint
                    .Kind(clientCfg) != ArcEngine.ArcServerConfig.Io.RbnFeedKind.None;
            var app = ShouldLogAppTraffic(inbound);
            // Example: a normal telnet user with application logging off and LogIoTraffic on is
            // captured. An RBN feed with the same settings isn't.
            return continuous ? app : app || LogIoTraffic;
        }
        internal void Send(List<string> msgs) {
            // Each message is sent separately, so each failed send triggers its own RemoveConnect
            // call.
            foreach (var msg in msgs) {
                Send(msg);
            }
        }

        internal void TxMsg(NodeUserCmd cmd) {
            // This method only recurses into children, so a connect without children does nothing
            // here.
            foreach (var item in ArcConnects) {
                item.Value.TxMsg(cmd);
            }
        }

        internal void UpdateUserCache() {
            // Writes this connect's current Cfg to the user cache. Retirement calls it before the
            // replaced session is closed.
            Om.Caches.User.UpSert(this);
        }

        internal void Disconnect() { Io.Disconnect(); }

        /// <summary>
        /// Blank lines are dropped unless a signed-in telnet user or a password prompt is waiting
        /// for them. Telnet lines over 2048 characters before login, or over 32768 after, close the
        /// socket.
        /// </summary>
        public void OnRx(string msg) {
            if (string.IsNullOrWhiteSpace(msg)) {
                if (!(ConnectState == ConnectStateType.TelnetUser && SignedIn) && !IsAwaitingTelnetListenerPassword()) return;
            }
            if (ConnectState == ConnectStateType.TelnetUser && msg != null
                && msg.Length > (SignedIn ? 32768 : 2048)) {
                Io.Disconnect(); return;
            }
            // Password replies are never written to the traffic log.
            if (!IsAwaitingTelnetListenerPassword()) LogTraffic(msg, true, true);

            // Routing uses the config category and then the exact config type. The GetType
            // comparisons exclude subclasses of the config types.
            switch (Io.IoCfg.Category) {
                case IoCategoryType.Server: {
                        if (Io.IoCfg.GetType() != typeof(ServerIoCfg)) break;
                        switch (((ServerIoCfg)Io.IoCfg).Type) {
                            case ServerIoType.Telnet:
                            case ServerIoType.AgwBpqTcp:
                                // AGW/BPQ TCP users share the telnet path. ConnectState is what
                                // separates them inside OnRxTelnetRfUser.
                                OnRxTelnetRfUser(msg);
                                break;
                            case ServerIoType.Arc4Active:
                            case ServerIoType.Arc4Passive:
                            case ServerIoType.PCxx:
                                OnRxPcxxServer(msg);
                                break;
                            case ServerIoType.ArxNode:
                            case ServerIoType.ArxClient:
                                ArxProtocol.OnRx(this, msg);
                                break;
                            default: break;
                        }
                        break;
                    }
                case IoCategoryType.Client: {
                        if (Io.IoCfg.GetType() != typeof(ClientIoCfg)) break;
                        switch (((ClientIoCfg)Io.IoCfg).Type) {
                            case ClientIoType.Arc4Active:
                            case ClientIoType.Arc4Passive: {
                                    // A new processor is created for each line. ARC4 client links
                                    // execute every line as a node command.
                                    var processor = new NodeCmdProcessor(Om);
                                    processor.Execute(msg, this);
                                    break;
                                }
                            case ClientIoType.Ar6Node:
                                ArxProtocol.OnRx(this, msg);
                                break;
                            case ClientIoType.PCxx: {
                                    PcxxClientOnRx(msg);
                                    break;
                                }
                            case ClientIoType.Telnet:
                            case ClientIoType.TelnetExtComment: {
                                    TelnetUserClientOnRx(msg);
                                    break;
                                }
                            case ClientIoType.ReverseBeaconWeb: {
                                    //RBN doesn't do special commands...  Just send spots one at a time.
                                    var proc = new ArcEngine.ArcIo.ReverseBeacon.RevBcnSpotProcessor();
                                    proc.ProcessSpots(this, msg);
                                    // After the spots are processed, the processor's LastSpotId is
                                    // sent back over the same link.
                                    Send(proc.LastSpotId);
                                    break;
                                }
                            case ClientIoType.Mirc: {
                                    // Lines from this link are prefixed with "AR98 " before they
                                    // are executed as node commands.
                                    string newMsg = "AR98 " + msg;
                                    var processor = new NodeCmdProcessor(Om);
                                    processor.Execute(newMsg, this);
                                    break;
                                }
                            default:
                                break;
                        }
                        break;
                    }

                default:
                    break;
            }
        }

        public void OnRxPcxxServer(string msg) {

            // Unsigned peers are limited to 2048 characters per line. The first line is the
            // callsign, optionally prefixed with "ARC4|" to choose the legacy protocol.
            if (!SignedIn && msg.Length > 2048) {
                // Oversized lines from an unsigned peer drop the socket without any notice.
                Io.Disconnect(); return;
            }
            if (!SignedIn) {
                var legacy4 = msg.StartsWith("ARC4|");
                // Replace removes every occurrence of "ARC4|", not just the leading one.
                if (legacy4) msg = msg.Replace("ARC4|", string.Empty);
                var tmpCall = msg.ToUpper().Trim();
                // Control characters are scrubbed after upper-casing and trimming, and the result
                // is then validated as a call.
                tmpCall = UtilsCallsign.ScrubTelnetControlChars(tmpCall);
                if (UtilsCallsign.IsValidCall(tmpCall)) {
                    // Identity admission runs before any state changes. On refusal the notice has
                    // already closed the socket.
                    if (!TryAdmitPeerIdentity(tmpCall)) {
                        return;
                    }
                    // Call is set in the canonical form that was reserved, so later Owns checks
                    // compare the same string.
                    tmpCall = LoginIdentityAdmission.Canonical(tmpCall);
                    LegacyArc4Protocol = legacy4;
                    Call = tmpCall;
                    LookUpLocation();
                    IsVisible = true;
                    ConnectState = ConnectStateType.PcxxNode;
                    // Legacy ARC4 peers receive the fixed sequence of nine AR18 lines before the
                    // PC18 line.
                    if (legacy4) {
                        Send("AR18^1^1^1^0^^~");
                        Send("AR18^1^1^2^0^^~");
                        Send("AR18^1^1^3^0^^~");
                        Send("AR18^1^1^4^0^^~");
                        Send("AR18^1^1^5^0^^~");
                        Send("AR18^1^1^6^0^^~");
                        Send("AR18^1^1^7^0^^~");
                        Send("AR18^1^1^8^0^^~");
                        Send("AR18^1^1^9^0^^~");
                    }
                    // The Pc9x service banner replaces the plain PC18 command whenever that
                    // service exists.
                    var pc18Cmd = Om.Pc9x == null ? InitPc18.GetPc18Cmd() : Om.Pc9x.Banner(this);
                    Send(pc18Cmd);
                    if (Om.Pc9x != null) _log.Info(Call + " - PC9x PC18 advertisement: "
                            + Om.Pc9x.Eligibility(this));
                    var logEntry = new LogEntry(Io, Call, "Connected");
                    _log.Info(Call + " - PCxx connection from: " + Call);
                    _log.Info("[0.00000] " + Call + "<-" + pc18Cmd);
                    Om.Caches.Log.Add(logEntry);
                    if (legacy4) {
                        if (Om.Ui != null) Om.Ui.AddLocalConnect(new LocalConnect(Call, Id, UiConnectType.Arc4NodeIn));
                    } else {
                        if (Om.Ui != null) Om.Ui.AddLocalConnect(new LocalConnect(Call, Id, UiConnectType.PcxxNodeIn));
                    }
                    // Sign-in comes last. If the identity is no longer owned, SignedIn stays false
                    // and the next line is read as a callsign again.
                    TryCompleteIdentityLogin();
                }
                else {
                    // An invalid first line only sends the login error message. The socket stays
                    // open for another try.
                    Login.LoginErrorMessage(this, Io.IoCfg);
                }
            }
            else {
                var processor = new NodeCmdProcessor(Om);
                // After sign-in every line goes to the node command processor.
                processor.Execute(msg, this);
            }
        }

        public void PcxxClientOnRx(string msg) {
            Console.WriteLine(msg);
            if (!SignedIn) {
                if (UtilsString.IsMsgRequestingLogin(msg)) {
                    // The configured ConnectAs call answers a login prompt. Io.Send is used
                    // directly, so no tagging or traffic logging applies.
                    Io.Send(Io.IoCfg.ConnectAs + "\r\n");
                    // The UI entry is added only when the identity login succeeded.
                    if (!TryCompleteIdentityLogin()) return;
                    if (Om.Ui != null) Om.Ui.AddLocalConnect(new LocalConnect(Call, Id, UiConnectType.PcxxNodeOut));
                }
            }
            else if (msg.StartsWith("PC") || (Om.Pc9x != null
                && ArcEngine.ArcCmds.Node.Pc.Pc9xService.IsFallbackNotice(msg))) {
                var processor = new NodeCmdProcessor(Om);
                processor.Execute(msg, this);
            }
        }

        private bool AdmitUserSocketIp() {
            // The block list is checked first. The early user IP check runs only when the block
            // check allowed the address.
            var decision = Om.SecurityAdmission.BlockedIp(
                Om.ArcServerCfg.Security, Io.EndPoint, "login",
                Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
            var quarantine = false;
            if (decision.Allowed) {
                var early = Om.SecurityAdmission.EarlyUserIp(
                    Om.ArcServerCfg.Security, Io.EndPoint,
                    Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
                if (!early.Allowed) {
                    decision = early;
                    // An early refusal whose identity starts with "IQ:" is handled as a quarantine
                    // rather than a block.
                    quarantine = early.Identity.StartsWith(
                        "IQ:", StringComparison.Ordinal);
                }
            }
            // A mode carried by the decision wins. Otherwise the configured quarantine or block
            // mode is used.
            var mode = decision.PolicyMode
                ?? (quarantine ? Om.ArcServerCfg.Security.IpQuarantineMode
                    : Om.ArcServerCfg.Security.IpBlockMode);
            Om.SecurityAdmission.Record(quarantine ? "IP quarantine" : "IP block", mode,
                decision, "", "", "", Io.EndPoint, "local socket");
            if (decision.Log)
                _log.WarnFormat("Local login IP admission: mode={0}, ip={1}, reason={2}, action={3}.",
                    mode, LoginWarningWindow.SafeText(Io.EndPoint), decision.Reason, decision.Allowed ? "observe" : "disconnect");
            if (decision.Allowed) return true;
            // A manual hold and a quarantine include the retry delay in the notice. A plain block
            // gives no delay.
            Send(decision.PolicyProtection == "Manual user hold"
                ? "Temporary sysop IP hold; retry in " + decision.RetrySeconds + " seconds."
                : quarantine
                ? "Temporary IP quarantine; retry in " + decision.RetrySeconds + " seconds."
                : "Login refused by the sysop IP block policy.");
            // Refusal always sends the notice and then disconnects. OnConnect and every unsigned
            // telnet line call this method.
            Io.Disconnect();
            return false;
        }

        /// <summary>
        /// After a flood or rejection has closed the session, any further input is ignored. Before
        /// login, the checks run in this order: IP admission, a pending password, then the
        /// callsign.
        /// </summary>
        public void OnRxTelnetRfUser(string msg) {
            if (Volatile.Read(ref _commandFloodClosed) != 0) return;
            // Backspace editing is applied before any check, so the callsign and the password are
            // read as the user corrected them.
            msg = UtilsString.AdjustForBackspace(msg);
            if (!SignedIn) {
                // IP admission runs again on every unsigned telnet line, not only at connect.
                if (ConnectState == ConnectStateType.TelnetUser && !AdmitUserSocketIp()) return;
                if (ConnectState == ConnectStateType.TelnetUser && TryProcessTelnetListenerPassword(msg)) return;
                var tmpCall2 = msg.ToUpperInvariant().Trim();
                // Browser or junk first lines disconnect at once, without the login error message.
                if (UtilsCallsign.IsWebBrowserOrJunk(tmpCall2)) {
                    _log.Warn($"UNKNOWN [remote-ip={Io.EndPoint}] - Dropping web browser or unwanted connect: {tmpCall2}");
                    Io.Disconnect();
                    return;
                }
                bool validCall;
                if (ConnectState == ConnectStateType.TelnetUser) {
                    string displayCall;
                    // Telnet calls are normalized into a display form. RF users get only
                    // control-character scrubbing and plain validation.
                    validCall = UtilsCallsign.TryNormalizeTelnetUserCall(tmpCall2, out displayCall);
                    if (validCall)
                        tmpCall2 = displayCall;
                }
                else {
                    tmpCall2 = UtilsCallsign.ScrubTelnetControlChars(tmpCall2);
                    validCall = UtilsCallsign.IsValidCall(tmpCall2);
                }
                if (validCall) {
                    // The connection block list is keyed by the callbook form of the call, not by
                    // the typed form.
                    string callbookCall = UtilsCallsign.GetTelnetUserCallbookCall(tmpCall2);
                    if (Om.Caches.ConnectBlock.IsBlocked(callbookCall)) {
                        var blockKind = ConnectState == ConnectStateType.TelnetUser ? "local socket" : "RF user";
                        var blockResult = Om.SecurityAdmission.PersistentConnectionBlock(
                            callbookCall, tmpCall2, Io.EndPoint, blockKind,
                            Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
                        if (blockResult.Log) {
                            _log.WarnFormat("Blocked callsign connection: call={0}, policy-call={1}, ip={2}, action=disconnect; repeated decisions remain counted in Security Monitor.", tmpCall2, callbookCall, LoginWarningWindow.SafeText(Io.EndPoint));
                        }
                        Io.Disconnect();
                    }
                    else {
                        if (ConnectState == ConnectStateType.TelnetUser) {
                            // Returns when the login was refused or a password prompt was sent.
                            // The password path comes back here with the same call.
                            if (!TryAdmitTelnetLoginAndBeginPassword(tmpCall2)) return;
                            var loginDecision = Om.SecurityAdmission.Login(Om.ArcServerCfg.Security, tmpCall2, Io.EndPoint, Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
                            // The decision is recorded and passed to escalation tracking before
                            // the allow check, so observed refusals are counted too.
                            Om.SecurityAdmission.Record("Login rate", Om.ArcServerCfg.Security.LoginMode, loginDecision, tmpCall2, "", "", Io.EndPoint, "local socket");
                            Om.SecurityAdmission.RecordEscalation(Om.ArcServerCfg.Security.ReconnectEscalationMode, loginDecision, tmpCall2, Io.EndPoint);
                            if (loginDecision.Log) _log.WarnFormat("Local login admission: mode={0}, call={1}, ip={2}, reason={3}, count={4}, retry-seconds={5}, action={6}.", loginDecision.PolicyMode ?? Om.ArcServerCfg.Security.LoginMode, tmpCall2, SecurityAdmission.PublicIp(Io.EndPoint) ?? "unknown/nonpublic", loginDecision.Reason, loginDecision.Count, loginDecision.RetrySeconds, loginDecision.Allowed ? "observe" : "disconnect");
                            if (loginDecision.EscalationLog) _log.WarnFormat("Reconnect escalation: mode={0}, call={1}, identity={2}, proposed-retry-seconds={3}, actual-retry-seconds={4}, action={5}.", Om.ArcServerCfg.Security.ReconnectEscalationMode, tmpCall2, loginDecision.EscalationIdentity, loginDecision.EscalationRetrySeconds, loginDecision.RetrySeconds, Om.ArcServerCfg.Security.ReconnectEscalationMode == ArcEngine.ArcServerConfig.SecurityMode.Enforce ? "apply" : "observe");
                            if (!loginDecision.Allowed) { RejectUserWithNotice($"Login temporarily delayed; retry in {loginDecision.RetrySeconds} seconds."); return; }
                        }
                        // Only one login attempt may run at a time. A second line arriving during
                        // the attempt is dropped.
                        lock (_connectionLifecycleGate) {
                            if (_telnetLoginAttemptActive || _incomingConnectionClosed
                                || _telnetLoginExpired || SignedIn || !Io.IsConnected) {
                                return;
                            }
                            _telnetLoginAttemptActive = true;
                        }
                        // Call is set before identity admission, so rejection notices and logs
                        // show the attempted call.
                        Call = tmpCall2;
                        LookUpLocation();
                        // Raw Stopwatch ticks, turned into seconds in the finally block for the
                        // slow-login report.
                        var loginClock = Stopwatch.GetTimestamp();
                        try {
                            // RF users become visible here. Telnet users become visible only in
                            // TryCompleteTelnetLogin.
                            if (ConnectState != ConnectStateType.TelnetUser) IsVisible = true;
                            if (!TryAdmitUserIdentity(tmpCall2)) return;

                            // The saved user config is loaded only after the identity is reserved,
                            // and the filters are repaired before sign-in.
                            Cfg = Om.Caches.User.GetUserCfg(this);
                            ValidateSavedDxFilter();
                            CheckCt1bohFilter();
                            // RF users sign in here too, so the welcome text expands {USERCALL}.
                            if (ConnectState == ConnectStateType.TelnetUser ? !TryCompleteTelnetLogin() : !TryCompleteIdentityLogin())
                                return;
                            // Buffered invalid-callsign warnings are written once the login has
                            // succeeded.
                            WriteLoginWarnings(_loginWarnings.Flush("login completed"));
                            Login.PostLoginMessages(this, Io.IoCfg);
                            if (ConnectState == ConnectStateType.TelnetUser) {
                                // A disconnect since sign-in stops the effects window from
                                // opening. The finally block still runs its cleanup.
                                if (!TryBeginTelnetLoginEffects()) return;
                                try { CompleteUserLogin(); }
                                finally { EndTelnetLoginEffects(); }
                            } else {
                                CompleteUserLogin();
                                // RF users have no deferred-disconnect window, so their identity
                                // is marked ready right after the login effects.
                                Om.LoginIdentities.Ready(Call, Id);
                            }
                        }
                        finally {
                            lock (_connectionLifecycleGate) {
                                _telnetLoginAttemptActive = false;
                                // An attempt that ended unsigned releases the concurrent-session
                                // slot for telnet users and the reserved identity for all users.
                                if (!SignedIn) {
                                    if (ConnectState == ConnectStateType.TelnetUser)
                                        Om.SecurityAdmission.ReleaseSession(Id);
                                    Om.LoginIdentities.Release(Id);
                                }
                            }
                            // Example: a login of 0.5 seconds is reported to health events without
                            // a warning. One of 1.2 seconds is reported and also logged.
                            var elapsed = (Stopwatch.GetTimestamp() - loginClock)
                                / (double)Stopwatch.Frequency;
                            // Logins taking 0.25 seconds or more are reported to health events.
                            // Logins taking 1 second or more also log a warning.
                            if (elapsed >= 0.25) {
                                HealthEvents.SlowActivity(Call, "Login", elapsed);
                                if (elapsed >= 1.0)
                                    _log.WarnFormat("Slow user login: call={0}, seconds={1:F3}.",
                                        Call, elapsed);
                            }
                        }
                    }
                }
                else {
                    // Invalid calls are answered only while the socket is still connected.
                    if (Io.IsConnected)
                    {
                        if (ConnectState == ConnectStateType.TelnetUser)
                        {
                            // Telnet invalid calls go to the warning window and are written out on
                            // login or close. RF users are warned about immediately.
                            WriteLoginWarnings(_loginWarnings.Record(
                                tmpCall2, Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency));
                        }
                        else
                        {
                            _log.Warn($"UNKNOWN [remote-ip={Io.EndPoint}] - Login - Invalid callsign: {tmpCall2}");
                        }
                        Login.LoginErrorMessage(this, Io.IoCfg);
                    }
                }
            }
            else {
                // The burst guard disconnects only once. The interlocked flag stops later lines
                // from logging and disconnecting again.
                if (ConnectState == ConnectStateType.TelnetUser && _commandBurstGuard.ShouldDisconnect(msg, Stopwatch.GetTimestamp()))
                {
                    if (Interlocked.Exchange(ref _commandFloodClosed, 1) == 0)
                    {
                        // The dispatcher snapshot supplies the running and queued counts for the
                        // warning.
                        var ownerSnapshot = Om.UserCmdProcessor.Dispatcher.SnapshotOwner(this);
                        var repeatedCommand = ProtocolTrafficLog.SanitizeCommandForWarning(
                            msg, Io == null || Io.IoCfg == null ? null : Io.IoCfg.Password);
                        _log.WarnFormat(
                            "{0} [remote-ip={1}] - User command flood blocked: session={2}, command={3}, repeated={4}/2s, running={5}, queued={6}, action=disconnect.",
                            Call, LoginWarningWindow.SafeText(Io == null ? null : Io.EndPoint), Id.ToString("N"), repeatedCommand, 9,
                            ownerSnapshot.Active, ownerSnapshot.Queued);
                        // The flood path disconnects without a notice, unlike
                        // RejectUserWithNotice.
                        Io.Disconnect();
                    }
                    return;
                }
                if (ConnectState == ConnectStateType.TelnetUser) {
                    // Blank lines don't consume the hard budget. Running out of it disconnects
                    // without a notice.
                    if (!string.IsNullOrWhiteSpace(msg) && !_hardCommandRate.TryConsume(1, Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency)) {
                        Io.Disconnect(); return;
                    }
                    var commandAdmission = _totalCommandGuard.Command(
                        Om.ArcServerCfg.Security, msg,
                        Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
                    // The identity is replaced by this session's Id before recording, so the
                    // command-rate records are per session.
                    commandAdmission.Identity = "CMD:" + Id.ToString("N");
                    Om.SecurityAdmission.Record("Command rate",
                        Om.ArcServerCfg.Security.CommandMode, commandAdmission,
                        Call, "", "", Io.EndPoint, "local socket");
                    if (commandAdmission.Log) _log.WarnFormat(
                        "User command admission: mode={0}, call={1}, session={2}, count={3}, window-seconds={4}, action={5}.",
                        Om.ArcServerCfg.Security.CommandMode, Call, Id.ToString("N"),
                        commandAdmission.Count, Om.ArcServerCfg.Security.CommandWindowSeconds,
                        commandAdmission.Allowed ? "observe" : "disconnect");
                    if (!commandAdmission.Allowed) {
                        RejectUserWithNotice("Command rate limit exceeded; disconnecting."); return;
                    }
                }
                // Any command starting with PC is reduced to "PC" before macro expansion.
                if (msg.ToUpper().StartsWith("PC")) { msg = "PC"; }
                // Macro expansion runs after the PC reduction, so "pc92" becomes "PC", and a
                // leading letter leaves macros unused.
                msg = ExpandMacro(msg);
                Om.UserCmdProcessor.Execute(msg, this);
            }
        }

        internal bool TryCompleteIdentityLogin()
        {
            lock (_connectionLifecycleGate) {
                // The same checks as the telnet completion, plus the incoming-closed flag, but no
                // user session is started.
                if (_incomingConnectionClosed || _telnetLoginExpired || SignedIn
                    || !Io.IsConnected || !Om.LoginIdentities.Owns(Call, Id)) return false;
                // Both flags are set while the gate is held, so a concurrent OnDisconnect sees a
                // consistent signed-in state.
                SignedIn = IsVisible = true;
                return true;
            }
        }

        private static bool IdentityMatches(string left, string right)
        {
            // Only the left side is canonicalized. A left value that fails to canonicalize never
            // matches.
            try { return LoginIdentityAdmission.Canonical(left) == right; }
            catch (ArgumentException) { return false; }
        }

        private bool KnownNodeIdentity(string call)
        {
            // A node identity is this server's own call, the target of any configured outgoing
            // node link, or a node known to the PC9X service.
            if (IdentityMatches(Om.ThisNode.Call, call)) return true;
            foreach (var client in Om.ArcServerCfg.IoDevices.Client.List) {
                if (client.Type == ClientIoType.Ar6Node || client.Type == ClientIoType.PCxx
                        || client.Type == ClientIoType.Arc4Active || client.Type == ClientIoType.Arc4Passive) {
                    if (IdentityMatches(client.ConnectTo, call)) return true;
                }
            }
            return Om.Pc9x == null ? false : Om.Pc9x.LoginNodeKnown(call);
        }

        /// <summary>
        /// Refuses this server's own call, a call different from the one pre-claimed for this
        /// connection, or a call already visibly connected here. The node identity is then reserved
        /// under the gate.
        /// </summary>
        internal bool TryAdmitPeerIdentity(string call)
        {
            string canonical;
            try { canonical = LoginIdentityAdmission.Canonical(call); }
            catch (ArgumentException)
            {
                RejectUserWithNotice("Connection refused: invalid node callsign."); return false;
            }
            if (IdentityMatches(Om.ThisNode.Call, canonical))
            {
                RejectUserWithNotice($"Connection refused: {canonical} is this server's node callsign.");
                return false;
            }
            var preclaimed = Om.LoginIdentities.ClaimedCall(Id);
            if (preclaimed != null && preclaimed != canonical)
            {
                RejectUserWithNotice($"Connection refused: peer identified as {canonical} but this connection expects {preclaimed}. Review the configured node callsign.");
                return false;
            }
            // Only other connects that are signed in, visible and connected count. This connect is
            // excluded by its Id.
            if (Om.ThisNode.ArcConnects.Values.Any(c => c.Id != Id && c.SignedIn && c.IsVisible
                    && c.Io != null && c.Io.IsConnected && IdentityMatches(c.Call, canonical)))
            {
                RejectUserWithNotice($"Connection refused: {canonical} already has a local connection to this server.");
                return false;
            }
            LoginIdentityAdmission.Owner ignorePeerOwner;
            bool reserved;
            lock (_connectionLifecycleGate) {
                // Node reservations require a node identity and never replace an existing owner.
                reserved = !_incomingConnectionClosed && Io.IsConnected
                    && Om.LoginIdentities.Reserve(canonical, Id, requireNode: true,
                        replaceDuplicate: false, out ignorePeerOwner);
            }
            if (!reserved)
            {
                RejectUserWithNotice($"Connection refused: node {canonical} already has a direct connection or pending login to this server.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Refuses node callsigns, calls over the network limit, and calls already connected
        /// locally on a non-telnet link. A telnet duplicate may replace the earlier session when
        /// the configuration says ReplaceExisting.
        /// </summary>
        internal bool TryAdmitUserIdentity(string call)
        {
            string canonical;
            try { canonical = LoginIdentityAdmission.Canonical(call); }
            catch (ArgumentException)
            {
                RejectUserWithNotice("Login refused: invalid user callsign."); return false;
            }
            if (KnownNodeIdentity(canonical))
            {
                RejectUserWithNotice($"Login refused: {canonical} is a cluster node callsign. Use a different callsign/SSID for your user connection."); return false;
            }
            // A missing LogIn section falls back to default registration limits.
            var limits = Om.ArcServerCfg.LogIn ?? new ArcEngine.ArcServerConfig.UserLoginRegistrationCfg();
            var userNodes = Om.Pc9x == null
                ? new string[0]
                : Om.Pc9x.LoginUserNodes(canonical);
            var networkLimit = limits.NetworkLimit(canonical);
            // A limit of 0 means no network limit. Example: with a limit of 2 and the call already
            // on two nodes, 2 >= 2 refuses.
            if (networkLimit != 0 && userNodes.Length >= networkLimit)
            {
                var displayed = string.Join(", ", userNodes.Take(12));
                // Example: 15 nodes list the first 12, followed by ", and 3 more nodes".
                if (userNodes.Length > 12) displayed += ", and " + (userNodes.Length - 12) + " more nodes";
                RejectUserWithNotice($"Login refused: {canonical} has reached its network connection limit ({networkLimit}). Already connected on {displayed}. Close another connection or use a different callsign/SSID.");
                return false;
            }
            // Local telnet sessions are left out here, because telnet duplicates are handled by
            // the reservation below, which may replace them.
            if (Om.ThisNode.ArcConnects.Values.Any(c => c.Id != Id && c.SignedIn && c.IsVisible
                && c.Io != null && c.Io.IsConnected && c.ConnectState != ConnectStateType.TelnetUser
                    && IdentityMatches(c.Call, canonical)))
            {
                RejectUserWithNotice($"Login refused: {canonical} already has a local connection. Use a different callsign/SSID."); return false;
            }
            LoginIdentityAdmission.Owner previousOwner = null; bool reserved;
            lock (_connectionLifecycleGate) {
                // Replacement is allowed only for telnet logins configured with ReplaceExisting.
                // previousOwner is set when a replacement took place.
                reserved = !_incomingConnectionClosed && !_telnetLoginExpired && Io.IsConnected
                    && Om.LoginIdentities.Reserve(canonical, Id, requireNode: false,
                        replaceDuplicate: ConnectState == ConnectStateType.TelnetUser
                            && limits.DuplicateLogin == ArcEngine.ArcServerConfig.DuplicateUserLogin.ReplaceExisting,
                        out previousOwner);
            }
            if (!reserved)
            {
                RejectUserWithNotice($"Login refused: {canonical} already has a local session or a login is in progress. Use a different callsign/SSID or retry after disconnecting it.");
                return false;
            }
            // If the session limit refuses the login, the identity is handed back to the previous
            // owner.
            if (ConnectState == ConnectStateType.TelnetUser && !ReserveUserSession(
                canonical, previousOwner == null ? (Guid?)null : previousOwner.Id))
            {
                Om.LoginIdentities.Restore(canonical, Id, previousOwner);
                RejectUserWithNotice("Concurrent session limit reached; close another session before reconnecting.");
                return false;
            }
            if (previousOwner != null)
            {
                ArcConnect previous;
                bool retired = false;
                try {
                    // The previous owner must still be a direct child of this node and must agree
                    // to retire. Otherwise retired stays false.
                    retired = Om.ThisNode.ArcConnects.TryGetValue(
                        previousOwner.Id, out previous)
                        && previous.TryRetireForReplacement(canonical, Id);
                }
                catch (Exception ex) {
                    // If retirement throws, this login's reservation is released and the login is
                    // refused with a notice.
                    Om.LoginIdentities.Release(Id);
                    _log.Error("User reconnect cleanup failed for " + canonical, ex);
                    RejectUserWithNotice("Login refused: the previous session could not be safely cleaned up. Contact the sysop."); return false;
                }
                if (!retired) {
                    // Keep a still-live prior owner reserved until the replacement login itself fails
                    // and releases Id. Restoring an unknown/non-owner snapshot prevents a second login.
                    Om.LoginIdentities.Restore(canonical, Id,
                        (previous != null && previous.SignedIn && previous.Io.IsConnected)
                            ? previousOwner : null);
                    RejectUserWithNotice(
                        "Login delayed: the existing " + canonical + " session is busy or closing. Retry shortly.");
                    return false;
                }
            }
            // Call takes the canonical form that was reserved.
            Call = canonical;
            return true;
        }

        /// <summary>
        /// Retires an idle signed-in telnet session so a new login can take its call. Returns false
        /// while that session is busy, already closing, or no longer being replaced by this login.
        /// </summary>
        private bool TryRetireForReplacement(string call, Guid replacement)
        {
            lock (_connectionLifecycleGate) {
                if (ConnectState != ConnectStateType.TelnetUser || !SignedIn
                    || _telnetLoginEffectsActive || _telnetDisconnectHandled
                    || !Om.LoginIdentities.Owns(call, replacement)) return false;
                // A busy command owner makes the dispatcher refuse the close, and retirement then
                // returns false with nothing changed.
                if (Om.UserCmdProcessor != null
                    && !Om.UserCmdProcessor.Dispatcher.TryCloseIdleOwner(this))
                    return false;
                // Both flags are set before leaving the gate, so this session can't finish another
                // login step or handle more input.
                _telnetLoginExpired = true;
                Interlocked.Exchange(ref _commandFloodClosed, 1);
            }
            try {
                // The user cache is written before the notice so the retiring session's config is
                // kept.
                UpdateUserCache();
                RejectUserWithNotice("Reconnected as " + call + "; this previous session is disconnected.");
            }
            finally { OnDisconnect("Replaced by a new login for " + call); }
            return true;
        }

        private bool ReserveUserSession(string call, Guid? replacing = null)
        {
            SecurityAdmission.Decision decision;
            lock (_connectionLifecycleGate) {
                // Refuses without asking the limiter when the login expired, already signed in or
                // the socket closed.
                if (_telnetLoginExpired || SignedIn || !Io.IsConnected) return false;
                // The reservation is made under the gate. Recording and logging happen after the
                // lock is released.
                decision = Om.SecurityAdmission.ReserveReplacingSession(
                    Om.ArcServerCfg.Security, Id, call, Io.EndPoint,
                    Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency, replacing);
            }
            Om.SecurityAdmission.Record("Concurrent sessions", Om.ArcServerCfg.Security.SessionMode,
                decision, call, "", "", Io.EndPoint, "local socket");
            if (decision.Log)
                _log.WarnFormat("Concurrent login admission: mode={0}, call={1}, ip={2}, reason={3}, count={4}, action={5}.",
                    Om.ArcServerCfg.Security.SessionMode, call, SecurityAdmission.PublicIp(Io.EndPoint) ?? "unknown/nonpublic",
                    decision.Reason, decision.Count, decision.Allowed ? "observe" : "disconnect");
            if (decision.Allowed) return true;
            return false;
        }

        /// <summary>
        /// Sets the flood flag and cancels queued user commands before sending the notice, so no
        /// more input is handled. For a TCP client the notice and the close happen in one step.
        /// </summary>
        private void RejectUserWithNotice(string message)
        {
            // A replacement notice is logged at info level. All other rejections are logged as
            // warnings.
            if (message.StartsWith("Reconnected as ", StringComparison.Ordinal)) {
                _log.Info("User session replaced [session=" + Id.ToString("N") + "; call=" + Call + "]: " + message);
            } else {
                _log.Warn("Login/connection admission [session=" + Id.ToString("N") + "; call=" + Call + "]: " + message);
            }
            // The flood flag is set before anything is sent, so input arriving during the notice
            // is ignored.
            Interlocked.Exchange(ref _commandFloodClosed, 1);
            if (Om.UserCmdProcessor != null)
                Om.UserCmdProcessor.Dispatcher.CancelOwner(this);
            if (Io is TcpServerClient tcp) {
                var sent = tcp.DisconnectWithNotice(message + CrLf);
                LogTraffic(message, false, sent);
            } else {
                // Non-TCP I/O sends the notice through Send, and the finally block disconnects
                // even if that send throws.
                try { Send(message); }
                finally { Io.Disconnect(); }
            }
        }

        private void WriteLoginWarnings(string[] messages)
        {
            // One warning line per buffered message. The endpoint passes through SafeText, and a
            // null Io gives a null endpoint.
            foreach (var message in messages) _log.Warn("Login [session=" + Id.ToString("N") + "; endpoint=" + LoginWarningWindow.SafeText(Io == null ? null : Io.EndPoint) + "] " + message);
        }
        /// <summary>
        /// A leading digit selects a station macro. Any text after a space is appended. Example: "3
        /// 20m" becomes macro 3 followed by " 20m".
        /// </summary>
        private string ExpandMacro(string msg) {
            // The leading digit 0-9 indexes the station macros. An empty macro leaves the line
            // unchanged.
            if (msg.Length > 0 && UtilsNumeric.IsNumeric(msg[0])) {
                var idx = Convert.ToInt16(msg.Substring(0, 1), new CultureInfo("en-US"));
                if (!string.IsNullOrEmpty(Cfg.Station.Macros[idx])) {
                    var newMsg = Cfg.Station.Macros[idx];
                    // When the second character isn't a space, only the macro is returned.
                    // Example: "3x" becomes macro 3 alone.
                    if (msg.Length > 1) {
                        if (msg[1] == ' ') {
                            newMsg = newMsg + msg.Substring(1);
                        }
                    }
                    return newMsg;
                }
            }
            return msg;
        }

        private void ValidateSavedDxFilter() {
            var saveCfg = false;
            string repaired, warning;
            // DX filter recovery receives the listener's default filter. When Io is null, null is
            // passed.
            if (FilterPreparation.RecoverSavedDx(Om.Caches.Dx.DataSet.Tables[0], Cfg.Dx.Filter,
                Io == null ? null : Io.IoCfg.DefaultDxFilter, Call, out repaired, out warning))
            {
                _log.Warn("Saved DX filter recovery for " + Call + ": before=" + Cfg.Dx.Filter + "; after=" + repaired + "; " + warning);
                Cfg.Dx.Filter = repaired;
                saveCfg = true;
                _log.Warn("Saved DX filter corrected for " + Call + ": " + warning);
                Send("Your saved DX filter was corrected: " + warning + ". Use SHOW/DX/FILTER to review it.");
            }
            if (FilterPreparation.TryRepairSaved(Om.Caches.Ann.DataSet.Tables[0], Cfg.Ann.Filter,
                SqlFilterType.Announce, out repaired, out warning))
            {
                Cfg.Ann.Filter = repaired;
                saveCfg = true;
                Send("Your saved announce filter operator spelling was corrected.");
            }
            if (FilterPreparation.TryRepairSaved(Om.Caches.Wx.DataSet.Tables[0], Cfg.Wx.Filter,
                SqlFilterType.Announce, out repaired, out warning))
            {
                Cfg.Wx.Filter = repaired;
                saveCfg = true;
                Send("Your saved WX filter operator spelling was corrected.");
            }
            // The user config is saved once if any filter was changed.
            if (saveCfg)
                Om.Caches.User.UpSert(this);
            // The spot filter plan is prepared for the final DX filter, whether or not it was
            // changed.
            Om.Caches.Dx.PrepareSpotFilterPlan(Cfg.Dx.Filter);
        }

        private void CheckCt1bohFilter() {
            // A CT1BOH term clears the whole DX filter when that processing is turned off, and
            // three lines explain why.
            if (!Om.ArcServerCfg.SpotProcessing.EnableCt1bohProcessing
                && UtilsString.DxFilterContainsCt1boh(Cfg.Dx.Filter)) {
                Cfg.Dx.Filter = string.Empty;
                Send("Your DX filter contains a term that is specific to CT1BOH filters.   CT1BOH");
                Send("processing is NOT enabled on this node so your DX filter is cleared.  Contact");
                Send("your sysop for details on CT1BOH processing.");
            }
        }

        private void TelnetUserClientOnRx(string msg) {
            if (!SignedIn) {
                if (UtilsString.IsMsgRequestingLogin(msg)) {
                    Io.Send(Io.IoCfg.ConnectAs + "\r\n");
                    // This outgoing feed counts as signed in as soon as ConnectAs is sent, without
                    // any identity admission.
                    SignedIn = true;
                    if (Om.Ui != null) Om.Ui.AddLocalConnect(new LocalConnect(Call, Id, UiConnectType.SpotSuckerOut));
                }
                else if (msg.Contains("Welcome to the Skimmer Server Telnet cluster port!")) {
                    // This banner strips the SSID from ConnectAs before the login prompt is
                    // answered.
                    Io.IoCfg.ConnectAs = UtilsCallsign.GetNoSsidCall(Io.IoCfg.ConnectAs);
                }
            }
            else {
                // A line containing "password:" is answered with the configured password when one
                // is set. That line isn't processed further.
                if (!string.IsNullOrEmpty(Io.IoCfg.Password) && msg.ToLower().Contains("password:")) {
                    Io.Send(Io.IoCfg.Password + "\r\n");
                }
                else {
                    if (msg.ToLower().StartsWith("dx de ")) {
                        if (ArcEngine.ArcServerConfig.Io.RbnFeedEndpoint.IsFeed(Io.IoCfg as ClientIoCfg)) HealthReceivedSpot();
                        var processor = new NodeCmdProcessor(Om);
                        // Spot lines are prefixed with "AR99 " and executed as node commands.
                        processor.Execute("AR99 " + msg, this);
                    }
                }
            }
        }

        private void CompleteUserLogin()
        {
            // The flag is set before PC16 is sent, so a disconnect during sending still publishes
            // PC17.
            if (ConnectState == ConnectStateType.TelnetUser)
                lock (_connectionLifecycleGate) _telnetPc16PublicationStarted = true;
            PcxxNodeUser.SendPcxxPc16UserConnect(this);
            var logEntry = new LogEntry(Io, Call, "Connected");
            _log.Info(Call + " - Telnet connection from: " + Call);
            Om.Caches.Log.Add(logEntry);
            // Telnet users go through UpdateTelnetUi, which logs UI failures. AGW/BPQ users are
            // added to the UI directly.
            if (ConnectState == ConnectStateType.TelnetUser) UpdateTelnetUi(true);
            else if (Om.Ui != null) Om.Ui.AddLocalConnect(new LocalConnect(Call, Id, UiConnectType.AgwBpqIn));
        }

        private void UpdateTelnetUi(bool connected)
        {
            // UI failures are logged and swallowed, so they can't break a login or disconnect.
            try {
                var ui = Om.Ui;
                if (ui == null) return;
                if (connected) ui.AddLocalConnect(new LocalConnect(Call, Id, UiConnectType.TelnetIn));
                else ui.DeleteLocalConnect(Id);
            }
            catch (Exception ex) {
                _log.Error(Call + " - Telnet UI connection update failed.", ex);
            }
        }

        /// <summary>
        /// The node session is ended first. For incoming links and telnet users, cleanup runs only
        /// once. If telnet login effects are still running, cleanup is put off until they end.
        /// </summary>
        public void OnDisconnect(string msg) {
            // The node session ends under the gate. Any failure is only logged, so the disconnect
            // continues.
            try { lock (_connectionLifecycleGate) {
                _nodeSessionClosed = true;
                if (Om != null) Om.NodeSessions.End(Id, msg);
            } } catch (Exception) {
                _log.Warn("Node session disconnect history unavailable; normal cleanup continues.");
            }
            // Node work queued under the current owner token is cancelled on every call.
            NodeCmdProcessor.CancelOwner(NodeWorkOwner);
            var incomingTransport = _incomingConnection;
            if (incomingTransport || ConnectState == ConnectStateType.TelnetUser) {
                lock (_connectionLifecycleGate) {
                    if (incomingTransport) {
                        _incomingConnectionClosed = true;
                        // A second OnDisconnect for an incoming connection stops here, before any
                        // telnet or general cleanup.
                        if (_incomingDisconnectHandled) return;
                        _incomingDisconnectHandled = true;
                    }
                    if (ConnectState == ConnectStateType.TelnetUser) {
                        _telnetLoginExpired = true;
                        SignedIn = false; IsVisible = false;
                        // The session slot is released on every call, even before the once-only
                        // check below.
                        Om.SecurityAdmission.ReleaseSession(Id);
                        if (_telnetDisconnectHandled) return;
                        _telnetDisconnectHandled = true;
                        Om.UserSessions.End(Id, msg);
                        // Inside the login effects window only the message is stored.
                        // EndTelnetLoginEffects runs CompleteDisconnect later.
                        if (_telnetLoginEffectsActive) {
                            _telnetPendingDisconnect = msg ?? string.Empty;
                            return;
                        }
                    }
                }
            }
            CompleteDisconnect(msg);
        }

        private void CompleteDisconnect(string msg)
        {
            // Queued user commands of a telnet session are cancelled before the warnings are
            // flushed.
            if (ConnectState == ConnectStateType.TelnetUser && Om.UserCmdProcessor != null)
                Om.UserCmdProcessor.Dispatcher.CancelOwner(this);
            WriteLoginWarnings(_loginWarnings.Flush("connection closed"));
            // HealthEvents.Disconnected fires only if OnConnect had marked this connect as
            // connected.
            if (Interlocked.Exchange(ref _healthConnected, 0) != 0) HealthEvents.Disconnected();
            if ((_incomingConnection || ConnectState == ConnectStateType.TelnetUser)) {
                // The nested finally blocks run detaching and identity release even if
                // notification or detaching throws.
                try { NotifyDisconnect(msg); } finally {
                    try { DetachDisconnectedConnection(); }
                    finally { Om.LoginIdentities.Release(Id); }
                }
            }
            else {
                try { NotifyDisconnect(msg); } finally {
                    try { DetachDisconnectedConnection(); }
                    finally { Om.LoginIdentities.Release(Id); }
                }
            }
        }

        private void NotifyDisconnect(string msg)
        {
            // The session is closed before the notification, so PCxx work holding the old version
            // is rejected.
            ChangePcxxSession(true);
            // Logging, UI removal and ConnectDts reset happen only for connects directly under
            // this node.
            if (Parent.Id == Om.ThisNode.Id) {
                _log.Info(Call + "[" + Io.EndPoint + "]");
                if (ConnectState == ConnectStateType.TelnetUser) UpdateTelnetUi(false);
                else if (Om.Ui != null) Om.Ui.DeleteLocalConnect(Id);
                Io.ConnectDts = DateTime.MinValue;
                var logEntry = new LogEntry(Io, Call, msg);
                Om.Caches.Log.Add(logEntry);
            }
            // A PC17 disconnect is sent for a telnet user only if the PC16 connect was started, so
            // peers never see a disconnect without a connect.
            var publishedTelnetPresence = ConnectState != ConnectStateType.TelnetUser;
            if (!publishedTelnetPresence)
                lock (_connectionLifecycleGate) publishedTelnetPresence = _telnetPc16PublicationStarted;
            if (publishedTelnetPresence) {
                // PC17 goes out only for ARX clients, telnet users and AGW/BPQ users. Node
                // connects publish no user disconnect.
                if (ConnectState == ConnectStateType.ArxClient ||
                    ConnectState == ConnectStateType.TelnetUser ||
                    ConnectState == ConnectStateType.AgwBpqUser)
                    PcxxNodeUser.SendPcxxPc17UserDisconnect(this);
            }
        }

        private void DetachDisconnectedConnection()
        {
            switch (Io.IoCfg.Category) {
                case IoCategoryType.Client:
                    // Client connects stay in the parent's collection with their flags cleared.
                    SignedIn = false; IsVisible = false;
                    break;
                case IoCategoryType.Server:
                    // Server connects are removed from the parent, and their handlers are detached
                    // so later socket events no longer reach them.
                    if (Parent != null) {
                        Parent.RemoveConnect(Id);
                        Io.OnRxEvent -= OnRx;
                        Io.OnConnectEvent -= OnConnect;
                        Io.OnDisconnectEvent -= OnDisconnect;
                    }
                    break;
                default: break;
            }
        }

        /// <summary>
        /// Called back upon connection 
        /// </summary>
        /// <param name="msg"></param>
        public void OnConnect(string msg) {
            // Clears every per-session protocol flag and starts a new PCxx session version before
            // any peer checks, so nothing is carried over from an earlier connection.
            NodeCmdProcessor.CancelOwner(Interlocked.Exchange(ref _nodeWorkOwner, new object()));
            _useArcTags = false; _supportsArxWcy = false; _arxPc9xSelected = false;
            _peerArcVersion = null;
            LegacyArc4Protocol = false;
            // The health flag is set only when the socket is actually connected.
            if (Io != null && Io.IsConnected) Interlocked.Exchange(ref _healthConnected, 1);
            ChangePcxxSession(false);
            // Outgoing node links check the configured Call as the peer identity before anything
            // else. A refusal returns with the notice already sent.
            if (Io.IoCfg is ClientIoCfg clientCfg
                    && (clientCfg.Type == ClientIoType.Arc4Passive
                    || clientCfg.Type == ClientIoType.PCxx
                    || clientCfg.Type == ClientIoType.Arc4Active
                    || clientCfg.Type == ClientIoType.Ar6Node)
                    && !TryAdmitPeerIdentity(Call)) return;
            Io.ConnectDts = DateTime.UtcNow;
            RecordNodeConnected();
            switch (Io.IoCfg.Category) {
                case IoCategoryType.Server: {
                        var security = Om.ArcServerCfg.Security;
                        var legacyInboundMatch = security.MatchLegacyInboundIp(Io.EndPoint);
                        // Imported inbound IP rules apply from migration revision 1 on and not in
                        // Off mode. Enforce disconnects, and other modes only log.
                        if (security.LegacyIpMigrationRevision >= 1 && legacyInboundMatch != null
                            && security.LegacyInboundIpMode != ArcEngine.ArcServerConfig.SecurityMode.Off) {
                            _log.WarnFormat("Imported inbound IP admission: mode={0}, remote-ip={1}, rule={2}, action={3}.",
                                security.LegacyInboundIpMode, Io.EndPoint, legacyInboundMatch,
                                security.LegacyInboundIpMode == ArcEngine.ArcServerConfig.SecurityMode.Enforce
                                    ? "disconnect" : "observe");
                            if (security.LegacyInboundIpMode == ArcEngine.ArcServerConfig.SecurityMode.Enforce) {
                                Io.Disconnect(); break;
                            }
                        }
                        // The older IP lockout cache is consulted only before migration revision
                        // 1.
                        if (security.LegacyIpMigrationRevision < 1 && Om.Caches.IpLockout.IsIpLockout(Io.EndPoint))
                        {
                            _log.Warn($"UNKNOWN [remote-ip={Io.EndPoint}] - Connection aborted - IP address in block list.");
                            Io.Disconnect();
                        }
                        else
                        {
                            if (Io.IoCfg.GetType() != typeof(ServerIoCfg)) break;
                            switch (((ServerIoCfg)Io.IoCfg).Type)
                            {
                                case ServerIoType.Telnet:
                                    // A refused telnet socket gets no pre-login messages.
                                    if (!AdmitUserSocketIp()) break;
                                    Login.PreLoginMessages(this, Io.IoCfg);
                                    break;
                                case ServerIoType.AgwBpqTcp:
                                break;
                                case ServerIoType.Arc4Active:
                                case ServerIoType.Arc4Passive:
                                case ServerIoType.PCxx:
                                    // PCxx-style listeners prompt with "login:" and take the
                                    // callsign in OnRxPcxxServer.
                                    Send("login:");
                                    break;
                                case ServerIoType.ArxClient:
                                    ConnectState = ConnectStateType.ArxClient;
                                    // ARX sessions use no line terminator and open with a
                                    // serialized login request.
                                    CrLf = string.Empty;
                                    var tmpArcMsg = new ArcLogInRqst(Om.ThisNode.Call, "Connection Registered", "ArcNode").SerializeNode();
                                    Send(tmpArcMsg);
                                    break;
                                case ServerIoType.ArxNode: {
                                        ConnectState = ConnectStateType.ArxNode;
                                        CrLf = string.Empty;
                                        // The ARX node request also carries the local version and
                                        // the capabilities for this connect, which the peer's
                                        // reply is negotiated against.
                                        var arxLogin = new ArcLogInRqst(Om.ThisNode.Call, "Connection Registered", "ArcNode") {
                                            ArcVersion = ArxProtocol.LocalVersion,
                                            Capabilities = ArxProtocol.CapabilitiesFor(this)
                                        };
                                        Send(arxLogin.SerializeNode());
                                        break;
                                    }
                            }
                        }
                        break;
                    }
                case IoCategoryType.Client: {
                        if (Io.IoCfg.GetType() != typeof(ClientIoCfg)) break;
                        switch (((ClientIoCfg)Io.IoCfg).Type) {
                            case ClientIoType.Arc4Active:
                            case ClientIoType.Arc4Passive:
                                _log.Info("Connected to " + Call + "[" + Io.IoCfg.Description + "]");
                                var logEntry = new LogEntry(Io, Call, msg);
                                IsVisible = true;
                                SignedIn = true;
                                Om.Caches.Log.Add(logEntry);
                                // AR2 and then AR1 go straight through Io.Send, without CrLf,
                                // tagging or traffic logging.
                                var tmpMsg = "AR2^" + Call + "^" + Io.IoCfg.ConnectAs + "^0^";
                                Io.Send(tmpMsg);
                                tmpMsg = "AR1^" + Call + "^" + Io.IoCfg.ConnectAs + "^0^";
                                Io.Send(tmpMsg);
                                if (Om.Ui != null) Om.Ui.AddLocalConnect(new LocalConnect(Call, Id, UiConnectType.Arc4NodeOut));
                                break;
                            case ClientIoType.PCxx:
                            case ClientIoType.Telnet:
                            case ClientIoType.TelnetExtComment:
                            case ClientIoType.Mirc:
                                // These clients wait in PcxxClientOnRx or TelnetUserClientOnRx for
                                // a login prompt before signing in.
                                SignedIn = false;
                                _log.Info("Connected to " + Io.IoCfg.ConnectTo + "[" + Io.IoCfg.Description + "]");
                                var logEntry2 = new LogEntry(Io, msg);
                                Om.Caches.Log.Add(logEntry2);
                                break;
                            case ClientIoType.Ar6Node:
                                ConnectState = ConnectStateType.ArxNode;
                                CrLf = string.Empty;
                                break;
                            default:
                                break;
                        }

                        // Mirc links are added to the UI at connect, separately from the switch
                        // above.
                        if (((ClientIoCfg)Io.IoCfg).Type == ClientIoType.Mirc && Om.Ui != null) {
                            Om.Ui.AddLocalConnect(new LocalConnect(Call, Id, UiConnectType.SpotSuckerOut));
                        }

                        break;
                    }

                default:
                    break;
            }
        }

        private bool IsDirectPeerTransport() {
            // Only connects directly under this node, with a node-type client or server config,
            // count as direct peers.
            if (Om == null || Parent != Om.ThisNode || Io == null || Io.IoCfg == null) return false;
            var client = Io.IoCfg as ClientIoCfg;
            if (client != null)
                return client.Type == ClientIoType.Arc4Active
                    || client.Type == ClientIoType.PCxx
                    || client.Type == ClientIoType.Ar6Node
                    || client.Type == ClientIoType.Arc4Passive;
            var server = Io.IoCfg as ServerIoCfg;
            return server != null && (server.Type == ServerIoType.ArxNode
                || server.Type == ServerIoType.PCxx
                || server.Type == ServerIoType.Arc4Active
                || server.Type == ServerIoType.Arc4Passive);
        }

        /// <summary>
        /// Order matters: PC9X first, then the legacy ARC4 types. Anything that isn't ARX
        /// client-side counts as PCXX.
        /// </summary>
        private string NodeSessionProtocol() {
            if (_arxPc9xSelected) return "PC9X over ARX";
            var client = Io == null ? null : Io.IoCfg as ClientIoCfg;
            var server = Io == null ? null : Io.IoCfg as ServerIoCfg;
            if (LegacyArc4Protocol || (client != null && (client.Type == ClientIoType.Arc4Active
                    || client.Type == ClientIoType.Arc4Passive))
                || (server != null && (server.Type == ServerIoType.Arc4Active
                    || server.Type == ServerIoType.Arc4Passive))) return "ARC4";
            if (!(client != null && client.Type == ClientIoType.Ar6Node)
                && !(server != null && server.Type == ServerIoType.ArxNode)) return "PCXX";
            return "ARX";
        }

        private void RecordNodeConnected() {
            try {
                if (!IsDirectPeerTransport() || !Io.IsConnected) return;
                var incoming = Io as TcpServerClient;
                // Incoming links use the client EndPoint. Outgoing links use the remote IP, cut
                // before any " (" detail text.
                var directionIp = incoming == null ? TcpConnectionAddress.RemoteIp(Io) : incoming.EndPoint;
                if (incoming == null && directionIp != null) {
                    var detailSeparator = directionIp.IndexOf(" (", StringComparison.Ordinal);
                    if (detailSeparator >= 0) directionIp = directionIp.Substring(0, detailSeparator);
                }
                string normalizedDirection;
                // An address that fails to normalize is stored as an empty string.
                directionIp = UserSessionLookup.TryNormalizeIp(directionIp, out normalizedDirection)
                    ? normalizedDirection : "";
                // An incoming node whose session has already closed isn't recorded again.
                lock (_connectionLifecycleGate) {
                    // An incoming link that has already closed, or whose node session ended, isn't
                    // begun again.
                    if (_incomingConnectionClosed || (_incomingConnection && _nodeSessionClosed)) return;
                    _nodeSessionClosed = false;
                Om.NodeSessions.Begin(Id, incoming == null ? Io.IoCfg.ConnectTo : "",
                    incoming == null ? "Outgoing" : "Incoming", directionIp,
                    incoming == null ? Io.IoCfg.Port : incoming.RemotePort,
                    incoming == null ? TcpConnectionAddress.Host(Io.IoCfg.IpAddress, Io.IoCfg.Port) : "",
                    NodeSessionProtocol());
                }
            } catch (Exception) {
                _log.Warn("Node session connection history unavailable; normal processing continues.");
            }
        }

        private void RecordNodeReady() {
            try {
                // Readiness is recorded only for direct peers, and any failure is logged without
                // stopping the login.
                if (IsDirectPeerTransport()) Om.NodeSessions.MarkReady(
                    Id, Call, NodeSessionProtocol());
            } catch (Exception) {
                _log.Warn("Node session login history unavailable; normal processing continues.");
            }
        }

        public void SendId() {
            // The prompt text is built from this connect's Call and the local node's call.
            var arcId = UtilsString.GetArcId(Call, Om.ThisNode.Call);
            Send(arcId);
        }

        internal void SendCommandPrompt() {
            // Only connected, signed-in telnet users receive a command prompt.
            if (ConnectState == ConnectStateType.TelnetUser && SignedIn && Io != null && Io.IsConnected)
                SendId();
        }

        internal List<ArcConnect> GetArcObjList(List<ArcConnect> arcObjList) {
            // Pre-order walk: this connect first, then each child's subtree.
            arcObjList.Add(this);
            foreach (var tmpArcObj in ArcConnects.Values) {
                tmpArcObj.GetArcObjList(arcObjList);
            }
            return arcObjList;
        }

        internal List<ArcConnect> GetNodeList(List<ArcConnect> arcNodeList) {
            // Only ArxNode and PcxxNode connects are added, and the walk doesn't descend below any
            // other connect.
            if (ConnectState == ConnectStateType.ArxNode || ConnectState == ConnectStateType.PcxxNode) {
                arcNodeList.Add(this);
                foreach (var tmpArcObj in ArcConnects.Values) {
                    tmpArcObj.GetNodeList(arcNodeList);
                }
            }
            return arcNodeList;
        }

        internal NodeUserCount GetNodeUserCount() {
            // Example: on a PcxxNode with two telnet users and one PcxxNode child holding one
            // PcxxUser, NodeCnt is 2 and UserCnt is 3.
            var cnt = new NodeUserCount();
            var arcNodeList = new List<ArcConnect>();
            arcNodeList = GetNodeList(arcNodeList);
            foreach (var arcNode in arcNodeList) {
                cnt.NodeCnt++;
                foreach (var arcConnect in arcNode.ArcConnects.Values) {
                    if (arcConnect.ConnectState == ConnectStateType.TelnetUser ||
                        arcConnect.ConnectState == ConnectStateType.ArxClient ||
                        arcConnect.ConnectState == ConnectStateType.PcxxUser ||
                        arcConnect.ConnectState == ConnectStateType.AgwBpqUser) {
                        cnt.UserCnt++;
                    }
                }
            }
            return cnt;
        }

        /// <summary>
        /// One log4net logger is shared by all connects of this class.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
