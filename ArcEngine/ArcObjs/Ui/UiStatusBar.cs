/*
 * Builds the status-bar snapshot of uptime, user count, node count and DX rate, and sets an alert
 * flag for each count against the health monitor settings, using the same peer minimum and
 * ten-minute DX rates as the health policy.
 */
using System;
using System.Collections.Concurrent;
using ArcEngine.ArcServerConfig;
using ArcInterfaces;
using ArcInterfaces.Io;
using ArcInterfaces.Ui;

namespace ArcEngine.ArcObjs.Ui {
    /// <summary>
    /// ArcServer status-bar sample provider.
    /// </summary>
    internal static class UiStatusBar {
        internal static StatusBarData GetData(ObjectManager om){
            var data = new StatusBarData{
                Uptime = om.Timers.GetUptime,
                UserCnt = GetUsers(om),NodeCnt = GetNodes(om),DxRate = om.Caches.Dx.SpotRate.Rate
            };
            // The shown DxRate comes from SpotRate, but the alert uses the sum of the four
            // HealthRates categories; it stays off with no minimum set or in the first 10 minutes
            // of uptime.
            data.AlertDxRate = om.ArcServerCfg.HealthMonitor.MinimumDxPerMinute > 0 &&
                om.Timers.GetUptime.TotalMinutes >= 10 &&
                System.Linq.Enumerable.Sum(om.Caches.Dx.HealthRates.Rates(HealthRateWindow.Minute(DateTime.UtcNow))) <
                om.ArcServerCfg.HealthMonitor.MinimumDxPerMinute;
            // With a threshold of 0 this never alerts, since a count can't be negative.
            data.AlertUserCnt = data.UserCnt < om.ArcServerCfg.HealthMonitor.UserCntThreshold;
            // Only enabled clients of the four peer types count toward the effective peer minimum.
            int enabledPeers = System.Linq.Enumerable.Count(om.ArcServerCfg.IoDevices.Client.List,
                cfg => cfg.Enabled && (cfg.Type == ClientIoType.PCxx ||
                cfg.Type == ClientIoType.Ar6Node || cfg.Type == ClientIoType.Arc4Active ||
                cfg.Type == ClientIoType.Arc4Passive));
            data.AlertNodeCnt = data.NodeCnt < om.ArcServerCfg.HealthMonitor.EffectivePeerMinimum(enabledPeers);
            return data;
        }

        /// <summary>
        /// Users and nodes are counted from the connection states of this
        /// node's connections.
        /// </summary>
        static int GetUsers(ObjectManager om){
            // Five connection states count as users, whether or not their Io is connected.
            int count = 0;
            // Counts user connections as users.
            foreach(var arcpair in om.ThisNode.ArcConnects)                 // ConcurrentDictionary<Guid, ArcConnect>
                if(arcpair.Value.ConnectState==ConnectStateType.TelnetUser ||
                   arcpair.Value.ConnectState==ConnectStateType.ArxClient ||
                   arcpair.Value.ConnectState==ConnectStateType.AgwBpqUser ||
                   arcpair.Value.ConnectState==ConnectStateType.PcxxUser||
		           arcpair.Value.ConnectState==ConnectStateType.Pc92User)
					count++;
			return count;
		}
        static int GetNodes(ObjectManager om){
            // A connection with no Io object is counted; one with Io counts only while connected.
            int count = 0;
            // Counts connected ARX, PCxx and PC92 node connections as nodes; an outgoing peer's
            // connection stays listed while it waits to reconnect.
            foreach(var arcpair in om.ThisNode.ArcConnects)                 // ConcurrentDictionary<Guid, ArcConnect>
                if((arcpair.Value.ConnectState==ConnectStateType.ArxNode ||
                   arcpair.Value.ConnectState==ConnectStateType.PcxxNode||
                   arcpair.Value.ConnectState==ConnectStateType.Pc92Node) &&
                   (arcpair.Value.Io == null || arcpair.Value.Io.IsConnected))
                    count++;
			return count;
		}
	}
}
