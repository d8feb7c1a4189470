/*
 * Watches the setup and login data directories and refreshes in-memory caches when files in them
 * change. The constructor starts both monitors. If either fails to start, it disposes whatever was
 * created and rethrows. A login file change evicts that file's cached message. A setup file change
 * reloads the cache whose data file name matches.
 */
using System;
using System.IO;

using ArcShared;
using ArcShared.ArcUtils;
using ArcShared.MaintenanceUpdates;

namespace ArcEngine.ArcObjs {
    internal sealed class FileWatchers : IDisposable {
        ObjectManager _om;
        internal DirectoryMonitor SetupFileWatch { get; set; }
        internal DirectoryMonitor LoginFileWatch  { get; set; }

        internal FileWatchers(ObjectManager om) {
            _om = om;
            // On any failure, Dispose releases a monitor that is already running before the
            // exception propagates.
            try {
                SetupFileWatch = new DirectoryMonitor(
                        ServerDataRuntime.SetupDataRoot);
                SetupFileWatch.Change += SetupFileWatch_OnChange;
                SetupFileWatch.Start();

                LoginFileWatch = new DirectoryMonitor(
                       ServerDataRuntime.LoginDataRoot);
                LoginFileWatch.Change += LoginFileWatch_OnChange;
                LoginFileWatch.Start();
            } catch { Dispose(); throw; }
        }

        /// <summary>
        /// Null checks cover a constructor that failed before both monitors existed.
        /// </summary>
        public void Dispose() {
            if (SetupFileWatch != null) SetupFileWatch.Dispose();
            if (LoginFileWatch != null) LoginFileWatch.Dispose();
        }

        private void LoginFileWatch_OnChange(string filePath) {
            // The file name is lowercased so cache keys match regardless of case on disk.
            var file = UtilsString.FileFromFilePath(filePath).ToLower();
            _om.Caches.LoginMsg.RemoveFile(file);
        }

        private void SetupFileWatch_OnChange(string filePath) {
            var file = UtilsString.FileFromFilePath(filePath).ToLower();

            // Names are matched in lower case; files not listed here cause no reload.
            switch (file) {
                // The base list and its "my" variant feed the same cache, so either change
                // triggers the same Init.
                case "badword.dat": _om.Caches.BadWord.Init(); break;
                case "mybadword.dat": _om.Caches.BadWord.Init(); break;
                // When Reload or Init reports false, an IOException is thrown out of the change
                // handler to the monitor.
                case "bandmode.dat": if (!_om.Caches.BandMode.Reload()) throw new IOException("BandMode reload deferred."); break;
                case "chatroompub.dat": if (!_om.Caches.ChatRoomPub.Init()) throw new IOException("ChatRoomPub reload deferred."); break;
                case "chatroompvt.dat": if (!_om.Caches.ChatRoomPvt.Init()) throw new IOException("ChatRoomPvt reload deferred."); break;
                case "dxcluster.dat": if (!_om.Caches.DxCluster.Init()) throw new IOException("DxCluster reload deferred."); break;
                case "dxspotblock.dat": _om.Caches.DxSpotBlock.Init(); break;
                case "mydxspotblock.dat": _om.Caches.DxSpotBlock.Init(); break;
                case "dxpubtop100.dat": if (!_om.Caches.Top100.Init()) throw new IOException("Top100 reload deferred."); break;
                case "focmembers.dat": if (!_om.Caches.Foc.Init()) throw new IOException("Foc reload deferred."); break;
                case "lotwusers.dat": if (!_om.Caches.Lotw.Init()) throw new IOException("Lotw reload deferred."); break;
                case "master.scp.dat": if (!_om.Caches.MasterCall.Reload()) throw new IOException("MasterCall reload deferred."); break;
                case "callblock.dat": _om.Caches.CallBlock.Init(); break;
                case "mycallblock.dat": _om.Caches.CallBlock.Init(); break;
                case "connectblock.dat": _om.Caches.ConnectBlock.Init(); break;
                case "myconnectblock.dat": _om.Caches.ConnectBlock.Init(); break;
                case "cty_wt_mod.dat": if (!_om.Caches.Cty.Reload()) throw new IOException("Cty reload deferred."); break;
                // IP lockout files reload only while the legacy migration revision is below 1 and
                // auto reload is on; otherwise the change is ignored.
                case "iplockout.dat": if (_om.ArcServerCfg.Security.LegacyIpMigrationRevision < 1 && _om.ArcServerCfg.Caches.IpLockout.AutoReload) _om.Caches.IpLockout.Init(); break;
                case "myiplockout.dat": if (_om.ArcServerCfg.Security.LegacyIpMigrationRevision < 1 && _om.ArcServerCfg.Caches.IpLockout.AutoReload) _om.Caches.IpLockout.Init(); break;
            }
        }
    }
}
