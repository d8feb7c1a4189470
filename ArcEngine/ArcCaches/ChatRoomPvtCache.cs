/*
 * Loads private chat-room definitions from ChatRoomPvt.dat under the setup data root into a list
 * of PvtChatRoomDat records, passing each non-comment line to ProcessLine for parsing. Init builds
 * a fresh list under a lock that all instances share. If the file cannot be opened or any line
 * fails to parse, Init puts back the previous list and returns false. The constructor runs Init
 * once, and lookups take the same lock.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using ArcShared;
using ArcShared.ArcUtils;
using log4net;

namespace ArcEngine.ArcCaches
{
    //--------------------------------------------------------------
    // ChatRoomPvtCache
    //--------------------------------------------------------------
    public sealed class ChatRoomPvtCache
    {
        #region Variables
        /// <summary>
        /// Static lock shared by all instances.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Because this lock is static while _list belongs to each instance, a reload in one
        /// instance also blocks lookups in every other instance.
        /// </summary>
        private static readonly object _locker = new object();
        private List<PvtChatRoomDat> _list;
        #endregion


        //--------------------------------------------------------------
        // Constructor
        //--------------------------------------------------------------
        public ChatRoomPvtCache()
        {
            _list = new List<PvtChatRoomDat>();
            // A bad file at construction leaves the list empty and logs a warning. The caller gets
            // no exception.
            Init();
        }


        #region API
        public bool Init()
        {
            lock (_locker)
            {
                // Snapshot for rollback. One malformed line rejects the whole reload, not just
                // that line.
                var snapshot = _list;
                try
                {
                    var timer = new ArcShared.ArcUtils.PrecisionTimer();
                    timer.Start();
                    // The fresh list is assigned before the file is opened, so a failure to open
                    // still ends in the catch that restores the snapshot. Readers never see a
                    // partial list, because they wait on the same lock.
                    _list = new List<PvtChatRoomDat>();
                    using (var stream = new FileStream(Path.Combine(ServerDataRuntime.SetupDataRoot, "ChatRoomPvt.dat"), 
                                        FileMode.Open, FileAccess.Read))
                    {
                        StreamReader file = new StreamReader(stream);
                        string line = file.ReadLine();
                        while (line != null)
                        {
                            // The blank and '#' checks run before trimming. A line of only spaces
                            // therefore reaches ProcessLine as an empty string, and a '#' after
                            // leading spaces is not treated as a comment.
                            if (line.Length > 0)
                            {
                                if (!line.StartsWith("#"))
                                {
                                    // Trimmed and upper-cased before parsing, so names and routes
                                    // are stored upper-case.
                                    line = line.Trim().ToUpper();
                                    // Throwing here, rather than skipping the line, sends control
                                    // to the catch, which discards every record added so far in
                                    // this reload.
                                    if (!ProcessLine(line))
                                        throw new InvalidDataException("Malformed private chat definition.");
                                }
                            }
                            line = file.ReadLine();
                        }
                    }
                    timer.Stop();
                    // The count is logged only after the whole file has been read, so it always
                    // reports the complete new list.
                    _log.Info(timer + "Chat-room private cache " + _list.Count + " records loaded.");
                    return true;
                }
                catch (Exception e)
                {
                    _list = snapshot;
                    _log.Warn("Chat reload rejected; previous snapshot retained.", e);
                    return false;
                }
            }
        }
        #endregion


        #region Internal API
        /// <summary>
        /// Must be called only under _locker, during a reload.
        /// </summary>
        private bool ProcessLine(string line)
        {
            PvtChatRoomDat dat = new PvtChatRoomDat();
            if (dat.ParseLine(line))
            {
                // The record goes straight into _list, which during a reload is the fresh list
                // created by Init and not the snapshot.
                _list.Add(dat);
                return true;
            }
            return false;
        }


        internal bool IsChatRoom(string name)
        {
            lock (_locker)
            {
                return true;
            }
        }


        internal string GetRoute(string name)
        {
            lock (_locker)
            {
                return string.Empty;
            }
        }
        #endregion
    }
}
