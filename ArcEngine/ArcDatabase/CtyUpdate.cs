/*
 * Refreshes the CTY data file in two steps that must run in order. Download fetches the file from
 * a URL into a staging path under the download root. VerifyCopyDelete then copies the staged file
 * beside the active one under the setup data root, validates the copy, and swaps it into the
 * active path. The downloadFailed flag carries the first step's result into the second, so a
 * failed download is never activated and the existing active file stays in place.
 */
using ArcEngine.ArcCaches;
using System;
using System.IO;
using ArcShared;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcDatabase
{
    public sealed class CtyUpdate
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("CtyUpdate");
        private readonly string stagedPath;
        private readonly string activePath;
        private bool downloadFailed;

        public CtyUpdate()
        {
            stagedPath = Path.Combine(ServerDataRuntime.DownloadRoot, "Content", "cty_wt_mod.dat");
            activePath = Path.Combine(ServerDataRuntime.SetupDataRoot, "cty_wt_mod.dat");
        }

        public bool Download(string url)
        {
            // Set before any work so that every exit through the catch leaves activation blocked;
            // only a completed download clears it.
            downloadFailed = true;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(stagedPath));
                if (File.Exists(stagedPath)) File.Delete(stagedPath);
                using (var downloader = new DatasetWebClient()) downloader.DownloadFile(url, stagedPath);
                downloadFailed = false;
                return true;
            }
            catch (Exception ex)
            {
                try { if (File.Exists(stagedPath)) File.Delete(stagedPath); } catch (Exception cleanupEx) { Log.Warn("Cty staging cleanup failed: " + cleanupEx.Message); }
                Log.Error("Cty download failed: " + ex.Message);
                return false;
            }
        }

        // Returns false and keeps the existing active file when the staged
        // candidate is not a complete CTY file.
        public bool VerifyCopyDelete()
        {
            string tempPath = null;
            try
            {
                if (downloadFailed || !File.Exists(stagedPath)) return false;
                Directory.CreateDirectory(Path.GetDirectoryName(activePath));
                // A new GUID name on each call keeps the temporary copy from clashing with an
                // earlier leftover, and CreateNew fails rather than overwrite one.
                tempPath = activePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                using (var source = new FileStream(stagedPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var destination = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) source.CopyTo(destination);
                // Validation runs on the copy, not on the active file; if it throws, the catch
                // returns false and the finally block removes the copy.
                CtyCache.ValidateFile(tempPath);
                if (File.Exists(activePath)) File.Replace(tempPath, activePath, null);
                else File.Move(tempPath, activePath);
                // Cleared after the swap so the finally block does not try to delete the copy,
                // which has now become the active file.
                tempPath = null;
                try { File.Delete(stagedPath); } catch (Exception cleanupEx) { Log.Warn("CTY activated; staging cleanup failed: " + cleanupEx.Message); }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("CTY activation rejected: " + ex.Message);
                return false;
            }
            finally
            {
                if (tempPath != null) try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch (Exception cleanupEx) { Log.Warn("CTY temporary cleanup failed: " + cleanupEx.Message); }
            }
        }
    }
}
