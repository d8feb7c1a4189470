/*
 * Cleans the log folder in two passes. ScrubLogs deletes rotated application and traffic log
 * backups whose last write is older than their retention in days. TrimBudget then deletes the
 * oldest remaining backups of each group until that group fits its size budget in megabytes. Names
 * ending in .log, the active logs, are excluded from both passes. A file that cannot be deleted is
 * skipped with a warning, and any other exception is caught and logged inside ScrubLogs.
 */
using ArcEngine.ArcServerConfig;
using ArcShared;
using ArcShared.ArcUtils;
using log4net;
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Linq;

namespace ArcEngine.ArcDatabase
{
    public sealed class LogFileMaintenance
    {
        private static readonly ILog _log =
                      LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void ScrubLogs(ArcServerCfg arcServerCfg)
        {
            try
            {
                var timer = new PrecisionTimer();
                timer.Start();

                var dirInfo = new DirectoryInfo(ServerDataRuntime.LogRoot);

                // Matches rotated names such as ArcServer.log.2 or IoTraffic.log with an
                // eight-digit suffix, ignoring case; the .log check below excludes the plain
                // active file, which this pattern also matches.
                var logFilePattern = new Regex(@"^(ArcServer|ArcClient|ProtocolTraffic|IoTraffic)\.log(?:\d{8})?(?:\.\d+)?$",
                    RegexOptions.IgnoreCase);
                // A missing LogFile section falls back to a default LogFileCfg, so the settings
                // read below have an object to come from.
                var logFileCfg = arcServerCfg.LogFile ?? new LogFileCfg();

                foreach (var fi in dirInfo.GetFiles())
                {
                    if (logFilePattern.IsMatch(fi.Name) &&
                        !fi.Name.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            var protocolLog = fi.Name.StartsWith("ProtocolTraffic.", StringComparison.OrdinalIgnoreCase) ||
                                              fi.Name.StartsWith("IoTraffic.", StringComparison.OrdinalIgnoreCase);
                            // Retention is clamped to 1 through 3650 days, so a configured 0 keeps
                            // backups one day and 5000 keeps them 3650; traffic logs use their own
                            // setting.
                            var retainDays = Math.Max(1, Math.Min(3650,
                                protocolLog ? logFileCfg.ProtocolDaysToKeep : logFileCfg.DaysToKeep));
                            if (DateTime.Compare(fi.LastWriteTime + TimeSpan.FromDays(retainDays), DateTime.Now) < 0)
                                fi.Delete();
                        }
                        catch (IOException ioEx)
                        {
                            _log.Warn("Unable to scrub log file " + fi.FullName + ": " + ioEx.Message);
                        }
                        catch (UnauthorizedAccessException accessEx)
                        {
                            _log.Warn("Unable to scrub log file " + fi.FullName + ": " + accessEx.Message);
                        }
                    }
                }

                TrimBudget(dirInfo, false, logFileCfg.ApplicationBackupMegabytes);
                TrimBudget(dirInfo, true, logFileCfg.ProtocolBackupMegabytes);

                timer.Stop();

                _log.Info(timer + " Log backup maintenance complete; application days=" +
                          logFileCfg.DaysToKeep + ", protocol days=" + logFileCfg.ProtocolDaysToKeep);
            }
            catch (Exception e)
            {
                _log.Error("Exception scrubbing log files " + e.Message);
            }
        }

        private static void TrimBudget(DirectoryInfo directory, bool protocol, int megabytes)
        {
            string pattern = protocol ? @"^(ProtocolTraffic|IoTraffic)\.log(?:\d{8})?(?:\.\d+)?$"
                                      : @"^(ArcServer|ArcClient)\.log(?:\d{8})?(?:\.\d+)?$";
            FileInfo[] backups = directory.GetFiles()
                .Where(f => !f.Name.EndsWith(".log", StringComparison.OrdinalIgnoreCase) &&
                            Regex.IsMatch(f.Name, pattern, RegexOptions.IgnoreCase))
                .OrderBy(f => f.LastWriteTimeUtc)
                .ToArray();
            long total = backups.Sum(f => f.Length);
            // The budget is clamped to 1 through 102400 megabytes before being converted to bytes;
            // 50 gives 50 * 1024 * 1024 = 52,428,800 bytes.
            long maximum = Math.Max(1, Math.Min(102400, megabytes)) * 1024L * 1024L;
            // Backups are sorted oldest first, so the loop removes the oldest until the total
            // fits; a file that cannot be deleted keeps its size counted and the next one is
            // tried.
            foreach (FileInfo backup in backups)
            {
                if (total <= maximum) break;
                try { long size = backup.Length; backup.Delete(); total -= size; }
                catch (IOException ex) { _log.Warn("Log budget cleanup skipped " + backup.Name + ": " + ex.Message); }
                catch (UnauthorizedAccessException ex) { _log.Warn("Log budget cleanup skipped " + backup.Name + ": " + ex.Message); }
            }
        }
    }
}
