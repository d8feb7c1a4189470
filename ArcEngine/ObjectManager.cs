/*
 * Holds the engine as a process-wide singleton that is built the first time the type is used. The
 * constructor resolves the server identity, loads configuration, makes sure the databases and
 * schemas exist, and creates the caches, the local node record, the command processor and the
 * timers. Unless the node is in offline recovery, it also starts file watchers, the web service
 * and background public-address discovery. Security persistence, IO devices and the read-only API
 * start later, in InitIoDevices. ShutDown stops the components in a fixed phase order. The apiGate
 * lock keeps API rebuilds and API shutdown from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using log4net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using ArcEngine.ArcCaches;
using ArcEngine.ArcCmds;
using ArcEngine.ArcCmds.Node.Pc;
using ArcEngine.ArcCmds.UserProcessor;
using ArcEngine.ArcDatabase;
using ArcEngine.ArcDatabase.Sqlite;
using ArcEngine.ArcIo;
using ArcEngine.ArcIo.Arc4;
using ArcEngine.ArcObjs;
using ArcEngine.ArcObjs.ArcUtils;
using ArcEngine.ArcObjs.Log;
using ArcEngine.ArcObjs.Ui;
using ArcEngine.ArcServerConfig;
using ArcEngine.ArcServerConfig.Caches;
using ArcEngine.Api;
using ArcInterfaces;
using ArcInterfaces.Io;
using ArcInterfaces.Spots;
using ArcInterfaces.Ui;
using ArcShared;
using ArcShared.ArcUtils;
using Cfg = ArcEngine.ArcServerConfig.Configuration;
using Timer = System.Threading.Timer;

#pragma warning disable SA1649, SA1117, SA1116, SA1401, SA1627, SA1414

namespace ArcEngine
{
    public sealed class ObjectManager
    {
        /// <summary>
        /// Guards readOnlyApi, readOnlyApiData and apiShuttingDown, so ApplyReadOnlyApi and the API
        /// shutdown phase never run at the same time.
        /// </summary>
        private readonly object apiGate = new object();
        /// <summary>
        /// Captured when the singleton is built; reported as the API start time, handed to
        /// diagnostics and used as the starting point for recent-spot warmup.
        /// </summary>
        private readonly DateTime apiStartedUtc = DateTime.UtcNow;
        internal readonly UserSessionHistory UserSessions = new UserSessionHistory();
        internal readonly NodeSessionHistory NodeSessions = new NodeSessionHistory();
        internal readonly LoginIdentityAdmission LoginIdentities = new LoginIdentityAdmission();
        /// <summary>
        /// Assigned from the persistence object in InitIoDevices, or created on demand by the
        /// SecurityAdmission property if that has not happened yet.
        /// </summary>
        private ArcObjs.SecurityAdmission securityAdmission;
        private ArcObjs.SecurityStatePersistence securityPersistence;
        private ReadOnlyApiRuntime readOnlyApi;
        private ApiSqliteData readOnlyApiData;
        /// <summary>
        /// Set once, under apiGate, by ShutDown; after that ApplyReadOnlyApi returns a stopped
        /// message instead of building or reapplying the API.
        /// </summary>
        private bool apiShuttingDown;

        /// <summary>
        /// Lazy creation that holds across threads: CompareExchange installs a new instance only
        /// while the field is still null. It returns the earlier value, which is null when this
        /// thread wins, so the trailing ?? rereads the field and concurrent first callers get the
        /// same object.
        /// </summary>
        internal ArcObjs.SecurityAdmission SecurityAdmission =>
            securityAdmission ?? Interlocked.CompareExchange(ref securityAdmission, new ArcObjs.SecurityAdmission(), null) ?? securityAdmission;

        internal Factory Factory { get; private set; }

        internal ArcServerCfg ArcServerCfg { get; set; }

        internal ArcConnect ThisNode { get; set; }

        internal CacheManager Caches { get; private set; }

        internal TimerManager Timers { get; set; }

        internal HealthMonitor Health { get; private set; }

        internal IoDevices IoDevices { get; set; }

        internal FileWatchers FileWatchers { get; set; }

        /// <summary>
        /// Depends on ThisNode being set and reads the full callsign, so a call such as
        /// "WELVONEX-2" also counts.
        /// </summary>
        internal bool IsWelvonex => ThisNode.Call.StartsWith("WELVONEX");

        internal string Alias { get; set; }

        internal IUi Ui { get; set; }

        internal UserCmdProcessor UserCmdProcessor { get; set; }

        internal Pc9xService Pc9x { get; private set; }
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Eager static initialization: the constructor runs on the first use of the type, and an
        /// exception it rethrows surfaces as a TypeInitializationException that leaves the type
        /// unusable.
        /// </summary>
        private static readonly ObjectManager instance = new ObjectManager();

        private ObjectManager()
        {
            try
            {
                // The default login and local block files are ensured before identity,
                // configuration or databases are touched.
                LoginFileDefaults.EnsureCreated();
                LocalBlockFileDefaults.EnsureCreated();
                // An identity already held by the runtime is preferred; otherwise one is resolved
                // from the application directory and the config root. Null means no callsign is
                // configured, so startup stops here.
                var identity = ServerIdentityRuntime.Current
                    ?? ServerIdentityBootstrap.Resolve(AppDomain.CurrentDomain.BaseDirectory, ServerDataRuntime.ConfigRoot);
                if (identity == null)
                {
                    throw new InvalidDataException("Server identity is missing. Configure the server callsign before starting ARC6.");
                }
                Factory = new Factory();
                // Configuration is loaded for the identity's callsign, then the identity is stored
                // on it through Copy().
                ArcServerCfg = ArcServerCfg.Init(identity.Call);
                ArcServerCfg.ServerIdentity = identity.Copy();
                // Creates any missing SQL CE database files for both connection strings and
                // returns how many it made; a nonzero count is only logged and startup continues.
                var created = FreshDatabaseCreation.EnsureMissing(
                    ArcServerCfg.Configuration.DbConnect,
                    ArcServerCfg.Configuration.LocalDbConnect,
                    ServerDataRuntime.Paths.InstanceRoot);
                if (created != 0)
                {
                    _log.Warn("Created " + created + " missing SQL CE database(s) as empty current-schema files.");
                }
                UserProfileSchema.Ensure(ArcServerCfg.Configuration.LocalDbConnect);
                UserIdentityStorageSchema.Ensure(ArcServerCfg.Configuration.DbConnect);

                // The caches must exist before ThisNode and RefreshNodeGeography, because
                // geography lookups query the Cty and UsVeCallbook caches.
                Caches = new CacheManager(this);

                ThisNode = new ArcConnect(this, identity.Call, string.Empty, string.Empty, string.Empty);

                // ThisNode must already be constructed because RefreshNodeGeography reads its
                // callsign and writes its continent, country and state.
                RefreshNodeGeography();
                ThisNode.ConnectState = ConnectStateType.ArxNode;
                ThisNode.IsVisible = true;
                ThisNode.Id = identity.Id;
                Pc9x = new Pc9xService(this);
                UserCmdProcessor = new UserCmdProcessor(this);
                Timers = new TimerManager(this);
                // With LazyLoad off, every cache and the callbook are loaded now, which lengthens
                // startup.
                if (!ArcServerCfg.Configuration.LazyLoad)
                {
                    PreLoadObjects();
                }
                if (!RecoveryRuntime.IsOffline)
                {
                    FileWatchers = new FileWatchers(this);
                    new ArcWebService(this).Process();
                }
                SetupAlias();
                Health = new HealthMonitor(this);
                if (!RecoveryRuntime.IsOffline)
                {
                    // Address discovery runs as a background task so network lookups do not hold
                    // up construction; ThisNode.IpAddress is set later by that task.
                    Task.Factory.StartNew(_ => GetIpAddress(), TaskCreationOptions.None);
                }
                else
                {
                    _log.Info("Offline recovery: connections, maintenance and automatic downloads are disabled.");
                }
            }
            catch (Exception ex)
            {
                // Logged as fatal, then rethrown so that construction of the singleton fails.
                _log.Fatal("Engine initialization failed; startup stopped.", ex);
                throw;
            }
        }

        /// <summary>
        /// Tries the configured PC9X address first, passing the current node address and a host
        /// lookup to ResolvePublicAddress. The log labels the source configured-hostname when
        /// PublicAddress returns null for the configured text, and configured-ip otherwise. If
        /// nothing resolves, it falls back to automatic discovery filtered through PublicIpv4,
        /// storing an empty string when that yields null.
        /// </summary>
        private void GetIpAddress()
        {
            var configuredAddress = ArcServerCfg.PcxxCfg.Pc9xPublicIpv4Address;
            var publicAddress = Pc9xService.ResolvePublicAddress(configuredAddress, ThisNode.IpAddress, Pc9xService.LookupHostAddresses);
            if (publicAddress != null)
            {
                ThisNode.IpAddress = publicAddress;
                _log.Info("PC9X public address source=" +
                          (Pc9xService.PublicAddress(configuredAddress) == null ? "configured-hostname" : "configured-ip") +
                          " address=" + publicAddress);
                return;
            }
            if (!string.IsNullOrWhiteSpace(configuredAddress))
            {
                _log.Warn("Configured PC9X public address did not resolve to a publicly routable address; attempting automatic discovery.");
            }
            ThisNode.IpAddress = Pc9xService.PublicIpv4(UtilsWeb.GetMyIpAddress()) ?? string.Empty;
            if (ThisNode.IpAddress.Length > 0)
            {
                _log.Info("PC9X public address source=automatic address=" + ThisNode.IpAddress);
            }
            else
            {
                _log.Warn("PC9X public address is unavailable; K records will omit the optional address and local C is deferred.");
            }
        }

        /// <summary>
        /// Called after the singleton exists. Security persistence is created only once and never
        /// offline; its Admission replaces the lazily created field, and Start begins its work. The
        /// IO devices are then built and the API applied, and an API error is only logged as a
        /// warning.
        /// </summary>
        internal void InitIoDevices()
        {
            if (!RecoveryRuntime.IsOffline && securityPersistence == null)
            {
                securityPersistence = new ArcObjs.SecurityStatePersistence(
                    Path.Combine(ServerDataRuntime.Paths.InstanceRoot, "Security", "SecurityState.sqlite"),
                    ArcServerCfg.ServerIdentity.Id,
                    () => ArcServerCfg.Security);
                securityAdmission = securityPersistence.Admission;
                securityPersistence.Start();
            }
            IoDevices = new IoDevices(this);
            var apiError = ApplyReadOnlyApi();
            if (apiError != null)
            {
                _log.Warn(apiError);
            }
        }

        /// <summary>
        /// Returns null when no persistence exists (offline, or before InitIoDevices). Otherwise it
        /// forces a save and returns the same file path used when persistence was created.
        /// </summary>
        internal string SaveSecurityCheckpointForBackup()
        {
            if (securityPersistence == null)
            {
                return null;
            }
            securityPersistence.SaveRequired();
            return Path.Combine(ServerDataRuntime.Paths.InstanceRoot, "Security", "SecurityState.sqlite");
        }

        /// <summary>
        /// Returns null on success or when offline, and otherwise returns a message. The first
        /// successful pass builds the data source and runtime; later calls only reapply the current
        /// ReadOnlyApi settings. Any exception is turned into a generic message so node processing
        /// is not interrupted.
        /// </summary>
        internal string ApplyReadOnlyApi()
        {
            lock (apiGate)
            {
                if (RecoveryRuntime.IsOffline)
                {
                    return null;
                }
                if (apiShuttingDown)
                {
                    return "API is stopped for node shutdown.";
                }
                try
                {
                    if (readOnlyApi == null)
                    {
                        // Resolves a receiver location from the saved station grid, a country from
                        // the cty prefix, or a callbook grid for the entity. Entity "K" is
                        // labelled as an FCC ZIP-area estimate, and any other entity as a Canadian
                        // callbook grid.
                        var receivers = new ApiReceiverLocations(ServerDataRuntime.ConfigRoot,
                            call => ApiReceiverLocations.FromGrid(Caches.User.GetStationGrid(call), "Saved station grid", false),
                            call => Caches.Cty.CtyInfoFromCall(call, false)?.Cty,
                            (call, entity) =>
                            {
                                var value = Caches.UsVeCallbook.Search(call, entity);
                                return value == null ? null : ApiReceiverLocations.FromGrid(value.Grid, entity == "K" ? "FCC ZIP-area estimate" : "Canadian callbook grid", true);
                            });
                        // The status delegate builds a new ApiStatus on each call, so CapturedUtc
                        // is current. The spot delegates read the live Dx cache table each time
                        // they are invoked.
                        readOnlyApiData = new ApiSqliteData(ArcServerCfg.Configuration.DbConnect, () => new ApiStatus
                        {
                            Callsign = ThisNode.Call,
                            InstanceId = ThisNode.Id.ToString("D"),
                            SoftwareVersion = UtilsVersion.LongVersion,
                            StartedUtc = ApiTime.Utc(apiStartedUtc),
                            CapturedUtc = ApiTime.Utc(DateTime.UtcNow)
                        }, query => ApiRecentSpots.Copy(Caches.Dx.DataSet.Tables[0], query), () => ApiSpotterDirectory.Copy(Caches.Dx.DataSet.Tables[0]), receivers.Resolve,
                        (query, cursor) => ApiRecentSpots.ReadObservations(Caches.Dx.DataSet.Tables[0], Caches.Dx.ObservationEpoch, () => Caches.Dx.ObservationSequence, query, cursor));
                        // Diagnostics use Health?., so a null monitor yields a null result instead
                        // of throwing.
                        readOnlyApi = new ReadOnlyApiRuntime(settings => new ReadOnlyApiHost(settings, readOnlyApiData,
                            route => Health?.ReadDiagnostics(route, apiStartedUtc)));
                    }
                    var message = readOnlyApi.Apply(ArcServerCfg.ReadOnlyApi);
                    // Warmup starts only when Apply returned no error and Enabled is true; a null
                    // ReadOnlyApi section compares as not enabled.
                    if (message == null && ArcServerCfg.ReadOnlyApi?.Enabled == true)
                    {
                        readOnlyApiData.StartRecentWarmup(apiStartedUtc, () => ArcServerCfg.Caches.Dx.CacheMinutes,
                            progress => _log.Info(progress), error => _log.Warn(error));
                    }
                    return message;
                }
                catch
                {
                    return "API apply unavailable; existing node processing continues.";
                }
            }
        }

        /// <summary>
        /// Continent and country come from the cty entry for the callsign without SSID. State is
        /// looked up only for countries "K" and "VE", using the full callsign; a lookup failure is
        /// logged and leaves state empty, and an unknown prefix gives empty strings. The
        /// configuration is saved only when one of the three values changed; for example, a stored
        /// empty state with a looked-up "CT" triggers a save.
        /// </summary>
        internal void RefreshNodeGeography()
        {
            var configuration = ArcServerCfg.Configuration;
            var cty = Caches.Cty.CtyInfoFromCall(ThisNode.NoSsidCall);
            var state = string.Empty;
            if (cty != null && (cty.Cty == "K" || cty.Cty == "VE"))
            {
                try
                {
                    var record = Caches.UsVeCallbook.Search(ThisNode.Call, cty.Cty);
                    if (record != null)
                    {
                        state = record.State;
                    }
                }
                catch (Exception ex)
                {
                    _log.Warn("Node state/province lookup unavailable", ex);
                }
            }
            ThisNode.Cont = cty == null ? string.Empty : cty.Continent;
            ThisNode.Cty = cty == null ? string.Empty : cty.Cty;
            ThisNode.State = state;
            if (configuration.Cont == ThisNode.Cont &&
                configuration.Cty == ThisNode.Cty &&
                configuration.State == state)
            {
                return;
            }
            configuration.Cont = ThisNode.Cont;
            configuration.Cty = ThisNode.Cty;
            configuration.State = state;
            ArcServerCfg.Save(false);
        }

        /// <summary>
        /// A null or empty configured alias falls back to the node callsign.
        /// </summary>
        private void SetupAlias()
        {
            if (String.IsNullOrEmpty(ArcServerCfg.Configuration.Alias))
            {
                Alias = ThisNode.Call;
            }
            else
            {
                Alias = ArcServerCfg.Configuration.Alias;
            }
        }

        public static ObjectManager Instance
        {
            get { return instance; }
        }


        /// <summary>
        /// Stops accepting TCP connections first, so no new sessions arrive while later phases run.
        /// The API phase sets apiShuttingDown under apiGate, so a concurrent ApplyReadOnlyApi
        /// cannot bring it back. The configuration is saved before sessions and peers are
        /// disconnected, security state is disposed after that, and the caches close last. Because
        /// each phase rethrows, a failing phase skips every phase after it and the completion
        /// message.
        /// </summary>
        internal void ShutDown()
        {
            var stopwatch = Stopwatch.StartNew();
            _log.Info("Shutdown started.");
            ShutdownPhase("stop accepting TCP connections", stopwatch, () =>
            {
                if (IoDevices != null)
                {
                    IoDevices.StopAccepting();
                }
            });
            ShutdownPhase("stop read-only API", stopwatch, () =>
            {
                lock (apiGate)
                {
                    apiShuttingDown = true;
                    readOnlyApiData?.StopRecentWarmup();
                    readOnlyApi?.Dispose();
                }
            });
            ShutdownPhase("stop history writes", stopwatch, () => HistoryWriteRuntime.BeginShutdown());
            ShutdownPhase("stop command dispatcher", stopwatch, () =>
            {
                if (UserCmdProcessor != null)
                {
                    UserCmdProcessor.Dispatcher.Stop();
                }
            });
            ShutdownPhase("stop health monitor", stopwatch, () =>
            {
                if (Health != null)
                {
                    Health.Dispose();
                }
            });
            ShutdownPhase("stop periodic security checkpoint", stopwatch, () =>
            {
                if (securityPersistence != null)
                {
                    securityPersistence.StopPeriodic();
                }
            });
            ShutdownPhase("stop timers", stopwatch, () =>
            {
                if (Timers != null)
                {
                    Timers.ShutDown();
                }
            });
            ShutdownPhase("stop file watchers", stopwatch, () =>
            {
                if (FileWatchers != null)
                {
                    FileWatchers.Dispose();
                }
            });
            ShutdownPhase("save configuration", stopwatch, () => ArcServerCfg.Save(false));
            ShutdownPhase("disconnect sessions and peers", stopwatch, () =>
            {
                if (IoDevices != null)
                {
                    IoDevices.ShutDown();
                }
            });
            ShutdownPhase("save security state", stopwatch, () =>
            {
                if (securityPersistence != null)
                {
                    securityPersistence.Dispose();
                }
            });
            ShutdownPhase("close caches", stopwatch, () =>
            {
                if (Caches != null)
                {
                    Caches.ShutDown();
                }
            });
            _log.InfoFormat("Shutdown completed; elapsedMs={0}.", stopwatch.ElapsedMilliseconds);
        }

        /// <summary>
        /// Logs the start of each phase, then its own elapsed time and the running total; an
        /// exception is logged with both timings and rethrown to ShutDown.
        /// </summary>
        private static void ShutdownPhase(string name, Stopwatch total, Action action)
        {
            var phase = Stopwatch.StartNew();
            _log.Info("Shutdown phase started: " + name + ".");
            try
            {
                action();
                _log.InfoFormat("Shutdown phase completed: {0}; elapsedMs={1}; totalMs={2}.",
                    name, phase.ElapsedMilliseconds, total.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                _log.Error("Shutdown phase failed: " + name + "; elapsedMs=" + phase.ElapsedMilliseconds +
                    "; totalMs=" + total.ElapsedMilliseconds + ".", ex);
                throw;
            }
        }

        /// <summary>
        /// Feeds the command text to the connection with that callsign as if it had been received;
        /// an unknown callsign does nothing, and any exception is swallowed.
        /// </summary>
        public void CmdTest(string call, string cmd)
        {
            try
            {
                var client = ThisNode.GetConnectByCall(call);
                client?.OnRx(cmd);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Returns null when ArcServerCfg has not been set.
        /// </summary>
        public List<string> GetTelnetServerPorts()
        {
            return ArcServerCfg != null ? ArcServerCfg.GetTelnetServerPorts() : null;
        }

        public List<string> GetTelnetClients()
        {
            return ArcServerCfg != null ? ArcServerCfg.GetTelnetClients() : null;
        }
        #region Testing Code

        /// <summary>
        /// Constructs node maintenance and calls Process directly, unlike StartNodeMaintenance,
        /// which goes through QueueNow.
        /// </summary>
        public void Test1()
        {
            var nm = new ArcNodeMaintenance(this);
            nm.Process();
        }

        public void Test2()
        {
        }

        #endregion

        #region Query External

        /// <summary>
        /// The callsign is normalized through GetTelnetUserCallbookCall, trimmed and upper-cased;
        /// an empty result returns null. The cty lookup may yield null, and that null is passed on
        /// to SearchLicense as the country.
        /// </summary>
        internal CallbookData CallbookSearch(string call)
        {
            var telnetCall = UtilsCallsign.GetTelnetUserCallbookCall(call).Trim().ToUpperInvariant();
            if (telnetCall.Length == 0)
            {
                return null;
            }
            var cty = Caches.Cty.CtyInfoFromCall(telnetCall, false)?.Cty;
            return Caches.UsVeCallbook.SearchLicense(telnetCall, cty);
        }

        #endregion

        /// <summary>
        /// Loads the general caches first and then the US/VE callbook.
        /// </summary>
        private void PreLoadObjects()
        {
            _log.Info("LazyLoad disabled - Preloading objects:");
            Caches.PreLoad();
            Caches.UsVeCallbook.PreLoad();
            _log.Info("LazyLoad preload complete");
        }

        /// <summary>
        /// Same as TryStartFccVeCallsignUpdate, with its result discarded.
        /// </summary>
        public void StartFccVeCallsignUpdate()
        {
            TryStartFccVeCallsignUpdate();
        }

        /// <summary>
        /// Returns false offline, before Timers exists, or when the timer manager does not queue
        /// the job. The manager itself is passed as the state object that the static callback casts
        /// back.
        /// </summary>
        public bool TryStartFccVeCallsignUpdate()
        {
            if (RecoveryRuntime.IsOffline)
            {
                return false;
            }
            WaitCallback callback = CallbookUpdateTask;
            return Timers != null && Timers.QueueExclusiveMaintenance(callback, this);
        }

        /// <summary>
        /// Runs on the queued thread and reads the FCC URL, VE URL and build flag from the
        /// configuration at run time, so later edits apply. The outcome is only logged.
        /// </summary>
        private static void CallbookUpdateTask(object om)
        {
            _log.Info("Manual FCC/VE callbook refresh started");
            var up = new UsVeCallbookUpdate();
            var completed = up.Process(((ObjectManager)om).ArcServerCfg.Caches.Callbook.FccUrl,
                                ((ObjectManager)om).ArcServerCfg.Caches.Callbook.VeUrl,
                                ((ObjectManager)om).ArcServerCfg.Caches.Callbook.BuildArc4Callbook);
            _log.Info(completed ? "Manual FCC/VE callbook refresh completed" : "Manual FCC/VE callbook refresh failed; review earlier errors");
        }

        /// <summary>
        /// Returns false offline; otherwise returns whether QueueNow accepted the job, passing
        /// along whether the callbook should be refreshed.
        /// </summary>
        public bool StartNodeMaintenance(bool refreshCallbook)
        {
            return !RecoveryRuntime.IsOffline && new ArcNodeMaintenance(this).QueueNow(refreshCallbook);
        }

        /// <summary>
        /// False until Timers exists.
        /// </summary>
        public bool MaintenanceBusy
        {
            get { return Timers != null && Timers.MaintenanceBusy; }
        }

        /// <summary>
        /// The fixed callbook searches and the cty lookup discard their results, so only their side
        /// effects on the caches remain. The node is created as a visible, signed-in PCXX child of
        /// ThisNode with fixed here, conference and version values. It is given a passive Arc4
        /// client on port 3606 and then added to ThisNode.
        /// </summary>
        internal void AddPcxxNode(string nodeCall)
        {
            CallbookSearch("WELVONEX");
            CallbookSearch("K0CALL");
            CallbookSearch("N0CALL");
            CallbookSearch("W0CALL");
            CallbookSearch("VE0CALL");
            Caches.Cty.CtyInfoFromCall("WELVONEX");
            var node = new ArcConnect(this, nodeCall)
            {
                Here = "1",
                Conference = "0",
                SwVersion = "5000",
                Parent = ThisNode,
                ConnectState = ConnectStateType.PcxxNode,
                IsVisible = true,
                SignedIn = true
            };

            IIoDeviceCfg icfg = new ClientIoCfg(ClientIoType.Arc4Passive, "Arc4 Passive to WELVONEX Cluster", false, "welvonex.example", 3606, "WELVONEX", nodeCall, String.Empty);
            node.Io = new Arc4Client(icfg);
            ThisNode.AddConnect(node);
        }
    }
}
