/*
 * Rebuilds the US and VE callbook data from two downloaded archives and publishes the result to
 * the running caches. Process holds a static lock, so only one rebuild runs at a time across all
 * instances. ProcessCore empties the working folder, then downloads and unzips the FCC archive and
 * writes its indexes. It does the same for the VE archive, records the index format, removes
 * intermediate files and publishes the folder. A failure in either stage returns false before
 * anything is published; only the optional ARC4 export may fail without failing the refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using System.Reflection;
using ArcEngine.ArcCaches;
using ArcEngine.Callbook;
using ArcShared;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcDatabase
{
    public sealed class UsVeCallbookUpdate
    {
        private static readonly ILog _log =
                      LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly object UpdateGate = new object();

        internal bool Process(string fccUrl, string veUrl, bool processArc4Db)
        {
            lock (UpdateGate)
            {
                return ProcessCore(fccUrl, veUrl, processArc4Db);
            }
        }

        private bool ProcessCore(string fccUrl, string veUrl, bool processArc4Db)
        {
            string downloadPath = Path.Combine(ServerDataRuntime.DownloadRoot, "UsVeCallbook") +
                          Path.DirectorySeparatorChar;

            try
            {
                Directory.CreateDirectory(downloadPath);
                // Every file left from an earlier run is deleted first, so the build sees only the
                // archives fetched now.
                new List<String>(Directory.GetFiles(downloadPath)).ForEach(File.Delete);

                DateTime start = DateTime.Now;
                _log.Info("Downloading FCC file l_amat.zip");
                string fccZip = downloadPath + "l_amat.zip";
                DownloadUrl.DownloadToFile(fccUrl, fccZip, string.Empty);

                _log.Info(@"UnZipping FCC file to \Downloads\UsVeCallbook ");
                UnZipFiles.UnZip(downloadPath + "l_amat.zip", downloadPath);

                // The FCC build takes this extension cache as well as the unzipped folder; the VE
                // build below is given only the folder.
                var bkCache = new CallBookExtCache();
                _log.Info("Processing FCC files to callbook database ");
                var usCallbook = new UsCallbook(bkCache, downloadPath);
                usCallbook.BuildIndexes();
                usCallbook.WriteIndexFiles();
                TimeSpan diff = (DateTime.Now - start);
                _log.Info("US/FCC callbook downloaded and updated in " + diff.Minutes + " minutes");
            }
            catch (Exception e)
            {
                _log.Error(e.Message);
                // Returning here skips the VE stage entirely, so nothing from this run is
                // published.
                return false;
            }

            try
            {
                DateTime start = DateTime.Now;
                _log.Info("Downloading VE file amateur.zip");
                string veZip = downloadPath + "amateur.zip";
                DownloadUrl.DownloadToFile(veUrl, veZip, string.Empty);

                _log.Info(@"UnZipping VE file to \Cfg\Downloads\UsVeCallbook");
                UnZipFiles.UnZip(downloadPath + "amateur.zip", downloadPath);

                _log.Info("Processing VE files to callbook database");
                var veCallbook = new VeCallbook(downloadPath);
                veCallbook.BuildIndex();
                veCallbook.WriteIndexFile();
                // The format marker and the cleanup come before Publish, so the intermediate files
                // named in RemoveFilesThatAreNotNeeded are gone by the time the folder is
                // published.
                CallbookFileActivation.WriteCurrentIndexFormat(downloadPath);
                RemoveFilesThatAreNotNeeded(downloadPath);

                _log.Info("Publishing prepared US/VE callbook generation");
                ObjectManager.Instance.Caches.UsVeCallbook.Publish(downloadPath);
                // Runs only after publishing has succeeded, since any earlier exception jumps to
                // the catch below.
                ObjectManager.Instance.RefreshNodeGeography();
                TimeSpan diff = (DateTime.Now - start);
                _log.Info("VE callbook downloaded and updated in " + diff.Minutes + " minute(s)");

                if (processArc4Db)
                {
                    try { ObjectManager.Instance.Caches.UsVeCallbook.Arc4CallbookBuild(); }
                    catch (Exception ex)
                    {
                        // The callbook and runtime caches are already published.
                        // A failure of the optional export must not turn that
                        // refresh into a failed refresh.
                        _log.Warn("US/VE callbook refresh succeeded; optional ARC4 export failed (" +
                                  ex.GetType().Name + "). Existing ARC4 output retained. " +
                                  "Review the legacy export configuration.");
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error(e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes the extraction leftovers and both archives by fixed name; a name that is absent
        /// is simply skipped.
        /// </summary>
        static void RemoveFilesThatAreNotNeeded(string basePath)
        {
            DeleteFile(basePath + "CO.dat");
            DeleteFile(basePath + "counts");
            DeleteFile(basePath + "HS.dat");
            DeleteFile(basePath + "l_amat.zip");
            DeleteFile(basePath + "LA.dat");
            DeleteFile(basePath + "SC.dat");
            DeleteFile(basePath + "SF.dat");
            DeleteFile(basePath + "amateur.zip");
            DeleteFile(basePath + "lisezmoi.txt");
            DeleteFile(basePath + "readme.txt");
        }

        /// <summary>
        /// A failed delete is logged and ignored, so one stuck file neither stops the remaining
        /// deletions nor fails the refresh.
        /// </summary>
        static void DeleteFile(string filePath)
        {
            try
            {
                if (File.Exists(filePath)) File.Delete(filePath);
            }
            catch (Exception e)
            {
                _log.Error("Error deleting " + filePath + " - " + e.Message);
            }
        }
    }
}
