/*
 * Deletes old Wx rows: Purge opens a connection from the configured string, times the delete and
 * logs the number of days kept.
 */
using System;
using System.Reflection;
using ArcEngine.ArcDatabase.Sqlite;
using ArcEngine.ArcServerConfig;
using ArcShared.ArcUtils;
using log4net;

namespace ArcEngine.ArcDatabase {
	public sealed class WxMaintenance {
		private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		internal static void Purge(ArcServerCfg arcServerCfg) {
			try {
				using (var connection = SqliteStore.Open(arcServerCfg.Configuration.DbConnect)) {
					var timing = new PrecisionTimer();
					timing.Start();
					// The cutoff is UtcNow minus DbDaysToKeep days, checked against Dts; with 7 it
					// falls seven days before now.
					SqliteRetention.DeleteBefore(connection, "Wx", DateTime.UtcNow.AddDays(-arcServerCfg.Caches.Wx.DbDaysToKeep), "Dts");
					timing.Stop();
					_log.Info(timing + "WX database trimmed to " + arcServerCfg.Caches.Wx.DbDaysToKeep + " days(s)");
				}
			} catch (Exception exception) {
				_log.Warn("Purge exception - " + exception.Message);
			}
		}
	}
}
