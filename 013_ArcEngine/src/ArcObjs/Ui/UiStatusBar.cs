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
            data.AlertDxRate = om.ArcServerCfg.HealthMonitor.MinimumDxPerMinute > 0 &&
                om.Timers.GetUptime.TotalMinutes >= 10 &&
                System.Linq.Enumerable.Sum(om.Caches.Dx.HealthRates.Rates(HealthRateWindow.Minute(DateTime.UtcNow))) <
                om.ArcServerCfg.HealthMonitor.MinimumDxPerMinute;
            data.AlertUserCnt = data.UserCnt < om.ArcServerCfg.HealthMonitor.UserCntThreshold;
            // Only enabled peer-type clients count toward the effective minimum. RBN and other
            // clients are excluded.
            int enabledPeers = System.Linq.Enumerable.Count(om.ArcServerCfg.IoDevices.Client.List,
                cfg => cfg.Enabled && (cfg.Type == ClientIoType.Pcxx ||
                cfg.Type == ClientIoType.Arx || cfg.Type == ClientIoType.Ann ||
                cfg.Type == ClientIoType.ArcCluster));
            data.AlertNodeCnt = data.NodeCnt < om.ArcServerCfg.HealthMonitor.EffectivePeerMinimum(enabledPeers);
            return data;
        }

        /// <summary>
        /// Users and nodes are counted from the connection states of this
        /// node's connections.
        /// </summary>
        static int GetUsers(ObjectManager om){
            int count = 0;
            // Counts connections in login or active states as users.
            foreach(var arcpair in om.ThisNode.ArcConnects)                 // ConcurrentDictionary<Guid, ArcConnect>
                if(arcpair.Value.ConnectState==ConnectStateType.Active ||
                   arcpair.Value.ConnectState==ConnectStateType.LoginOK ||
                   arcpair.Value.ConnectState==ConnectStateType.VarAmpFound ||
                   arcpair.Value.ConnectState==ConnectStateType.Reconnect||
		           arcpair.Value.ConnectState==ConnectStateType.Login)
					count++;
			return count;
		}
        static int GetNodes(ObjectManager om){
            int count = 0;
            // Counts connections in None, Reinit or Logoff states as nodes.
            foreach(var arcpair in om.ThisNode.ArcConnects)                 // ConcurrentDictionary<Guid, ArcConnect>
                if(arcpair.Value.ConnectState==ConnectStateType.None ||
                   arcpair.Value.ConnectState==ConnectStateType.Reinit||
                   arcpair.Value.ConnectState==ConnectStateType.Logoff)
                    count++;
			return count;
		}
	}
}
