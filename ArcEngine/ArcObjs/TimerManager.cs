using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ArcEngine.ArcDatabase.Sqlite;
using ArcShared.ArcUtils;
using log4net;
using Timer = System.Threading.Timer;

namespace ArcEngine.ArcObjs
{
    /// <summary>
    /// The engine's periodic work. Every 10 seconds: unsigned Telnet logins older than a minute
    /// are dropped and idle links get their keep-alive. Every minute: the DX rate window moves
    /// on, the skimmer tables age, managed IP feeds are refreshed when due and the daily maintenance is queued at the
    /// configured UTC time. Every 10 minutes the history caches are written and trimmed; between
    /// those, the history write-behind saves admitted rows every 10 seconds.
    /// Offline recovery runs no downloads and no maintenance. Maintenance jobs run one at a time
    /// through QueueExclusiveMaintenance.
    /// </summary>
    internal sealed class TimerManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TimerManager));
        private readonly ObjectManager om;
        private readonly Stopwatch uptime = Stopwatch.StartNew();
        private readonly object timerGate = new object();
        private Timer fastTimer;
        private Timer minuteTimer;
        private HistoryFlushCoordinator historyFlush;
        private int fastRunning;
        private int minuteRunning;
        private int maintenanceBusy;
        private volatile bool stopped;
        private DateTime lastScheduledDay;
        private DateTime nextCacheMaintenance;
        private double lastTickFailureLog = double.NegativeInfinity;

        internal TimerManager(ObjectManager om)
        {
            this.om = om;
            IpFeeds = new ManagedIpFeeds(Path.Combine(ServerDataRuntime.Paths.InstanceRoot, "Security", "Feeds"));
            IpFeeds.LoadStored(om.ArcServerCfg.Security);
            var now = DateTime.UtcNow;
            // A start after today's maintenance time waits for tomorrow's run.
            lastScheduledDay = now >= ScheduledTime(now) ? now.Date : now.Date.AddDays(-1);
            nextCacheMaintenance = now.AddMinutes(10);
            historyFlush = new HistoryFlushCoordinator(FlushHistory);
            fastTimer = new Timer(FastTick, null, 10000, 10000);
            minuteTimer = new Timer(MinuteTick, null, 60000, 60000);
        }

        internal TimeSpan GetUptime
        {
            get { return uptime.Elapsed; }
        }

        internal ManagedIpFeeds IpFeeds { get; private set; }

        internal bool MaintenanceBusy
        {
            get { return Volatile.Read(ref maintenanceBusy) != 0; }
        }

        /// <summary>
        /// Runs callback(state) on a worker unless another maintenance job is running or the
        /// timers are stopped; returns whether it was queued.
        /// </summary>
        internal bool QueueExclusiveMaintenance(WaitCallback callback, object state)
        {
            if (callback == null || stopped || Interlocked.CompareExchange(ref maintenanceBusy, 1, 0) != 0)
            {
                return false;
            }
            try
            {
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        callback(state);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Maintenance job failed.", ex);
                    }
                    finally
                    {
                        Interlocked.Exchange(ref maintenanceBusy, 0);
                    }
                });
                return true;
            }
            catch
            {
                Interlocked.Exchange(ref maintenanceBusy, 0);
                throw;
            }
        }

        /// <summary>
        /// Stops both timers and waits for running ticks. A maintenance job already running is
        /// given up to 30 seconds to finish, so it does not meet closed caches.
        /// </summary>
        internal void ShutDown()
        {
            stopped = true;
            lock (timerGate)
            {
                foreach (var timer in new[] { fastTimer, minuteTimer }.Where(t => t != null))
                {
                    using (var done = new ManualResetEvent(false))
                    {
                        if (timer.Dispose(done))
                        {
                            done.WaitOne(TimeSpan.FromSeconds(10));
                        }
                    }
                }
                fastTimer = null;
                minuteTimer = null;
            }
            Interlocked.Exchange(ref historyFlush, null)?.Dispose();
            var wait = Stopwatch.StartNew();
            while (MaintenanceBusy && wait.Elapsed < TimeSpan.FromSeconds(30))
            {
                Thread.Sleep(100);
            }
            if (MaintenanceBusy)
            {
                Log.Warn("Shutdown continues while a maintenance job is still running.");
            }
        }

        private DateTime ScheduledTime(DateTime utcNow)
        {
            var cfg = om.ArcServerCfg.Configuration;
            var hour = Math.Max(0, Math.Min(23, cfg.ScheduledMaintenanceHour));
            var minute = Math.Max(0, Math.Min(59, cfg.ScheduledMaintenanceMinute));
            return utcNow.Date.AddHours(hour).AddMinutes(minute);
        }

        private void FastTick(object unused)
        {
            if (stopped || Interlocked.Exchange(ref fastRunning, 1) != 0)
            {
                return;
            }
            try
            {
                ExpireTelnetLogins(DateTime.UtcNow);
                if (om.IoDevices != null)
                {
                    KeepAlive.Process(om);
                }
            }
            catch (Exception ex)
            {
                LogTickFailure("10-second", ex);
            }
            finally
            {
                Interlocked.Exchange(ref fastRunning, 0);
            }
        }

        /// <summary>Drops unsigned Telnet users whose one-minute login time has run out.</summary>
        private void ExpireTelnetLogins(DateTime now)
        {
            var node = om.ThisNode;
            if (node == null)
            {
                return;
            }
            foreach (var connect in node.ArcConnects.Values.ToArray())
            {
                try
                {
                    if (connect.Io != null && connect.TryExpireTelnetLogin(now))
                    {
                        Log.Info("Login time expired [session=" + connect.Id.ToString("N") + "; endpoint=" + LoginWarningWindow.SafeText(connect.Io.EndPoint) + "]; disconnecting.");
                        connect.Io.Disconnect();
                    }
                }
                catch (Exception ex)
                {
                    LogTickFailure("login expiry", ex);
                }
            }
        }

        private void MinuteTick(object unused)
        {
            if (stopped || Interlocked.Exchange(ref minuteRunning, 1) != 0)
            {
                return;
            }
            try
            {
                var now = DateTime.UtcNow;
                om.Caches.Dx.SpotRate.MinuteMaintenance();
                om.Caches.SkimmerCt1boh.OneMinMaint();
                // Each connection's last slot counts the current minute; the older minutes move down one.
                foreach (var rate in om.ThisNode.ArcConnects.Values.Select(c => c.Io == null ? null : c.Io.DxSpotRate).Where(r => r != null && r.Length > 0))
                {
                    Array.Copy(rate, 1, rate, 0, rate.Length - 1);
                    rate[rate.Length - 1] = 0;
                }
                if (!RecoveryRuntime.IsOffline)
                {
                    var security = om.ArcServerCfg.Security;
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        try { IpFeeds.Refresh(security, DateTime.UtcNow); }
                        catch (Exception ex) { Log.Warn("IP feed refresh failed: " + ex.Message); }
                    });
                    var scheduled = ScheduledTime(now);
                    if (now >= scheduled && lastScheduledDay < now.Date)
                    {
                        // The callbook refresh is weekly (Sundays) and only when enabled.
                        var callbook = om.ArcServerCfg.Configuration.AutoFccVeCallsignDB && now.DayOfWeek == DayOfWeek.Sunday;
                        if (new ArcNodeMaintenance(om) { WeeklyDatasets = now.DayOfWeek == DayOfWeek.Sunday }.QueueNow(callbook))
                        {
                            lastScheduledDay = now.Date;
                            Log.Info("Scheduled daily maintenance queued" + (callbook ? " with FCC/VE callbook refresh." : "."));
                        }
                    }
                }
                if (now >= nextCacheMaintenance)
                {
                    nextCacheMaintenance = now.AddMinutes(10);
                    CacheMaintenance();
                }
            }
            catch (Exception ex)
            {
                LogTickFailure("1-minute", ex);
            }
            finally
            {
                Interlocked.Exchange(ref minuteRunning, 0);
            }
        }

        /// <summary>The write-behind: saves the rows the history caches have admitted.</summary>
        private void FlushHistory()
        {
            om.Caches.Dx.SaveToDb();
            om.Caches.Ann.SaveToDb();
            om.Caches.Wx.SaveToDb();
            om.Caches.Wwv.SaveToDb();
            om.Caches.Wcy.SaveToDb();
            om.Caches.Log.SaveToDb();
            if (om.Caches.User.HasUnsavedChanges) om.Caches.User.SaveToDb();
        }

        /// <summary>Writes pending history rows and trims the in-memory caches.</summary>
        private void CacheMaintenance()
        {
            Action[] jobs =
            {
                () => om.Caches.Dx.Maintenance(),
                () => om.Caches.DxSpotUnique.Maintenance(),
                () => om.Caches.Ann.Maintenance(),
                () => om.Caches.Wx.Maintenance(),
                () => om.Caches.Wcy.Maintenance(),
                () => om.Caches.Wwv.Maintenance(),
                () => om.Caches.Talk.Maintenance(),
                () => om.Caches.Log.Maintenance()
            };
            foreach (var job in jobs)
            {
                try { job(); }
                catch (Exception ex) { Log.Warn("Cache maintenance step failed: " + ex.Message); }
            }
        }

        /// <summary>At most one failure line a minute, so a broken tick cannot flood the log.</summary>
        private void LogTickFailure(string tick, Exception ex)
        {
            var now = uptime.Elapsed.TotalSeconds;
            if (now - lastTickFailureLog < 60)
            {
                return;
            }
            lastTickFailureLog = now;
            Log.Warn("Timer " + tick + " work failed; it runs again on the next tick.", ex);
        }
    }
}
