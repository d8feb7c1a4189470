/*
 * Loads the public chat-room names from ChatRoomPub.dat under the setup data root and answers
 * whether a name is one of them. Init reads the file line by line into a fresh lower-cased list
 * and, on any failure, puts the previous list back; IsChatRoom checks membership under the same
 * lock.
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
    // ChatRoomPubCache
    //--------------------------------------------------------------
    public sealed class ChatRoomPubCache
    {
        #region Variables
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The lock is static, so every instance shares it, while each instance has its own list.
        /// </summary>
        private static readonly object _locker = new object();
        private List<string> _list;
        #endregion


        //--------------------------------------------------------------
        // Constructor
        //--------------------------------------------------------------
        public ChatRoomPubCache()
        {
            _list = new List<string>();
            // Init reports failure by returning false rather than throwing, so a missing file
            // leaves the cache empty.
            Init();
        }


        #region API
        public bool Init()
        {
            lock (_locker)
            {
                // Kept so a failed read can restore the old list; readers take the lock, so they
                // never see the half-filled one.
                var snapshot = _list;
                try
                {
                    var timer = new ArcShared.ArcUtils.PrecisionTimer();
                    timer.Start();
                    _list = new List<string>();
                    using (var stream = new FileStream(Path.Combine(ServerDataRuntime.SetupDataRoot, "ChatRoomPub.dat"),
                                        FileMode.Open, FileAccess.Read))
                    {
                        StreamReader file = new StreamReader(stream);
                        string line = file.ReadLine();
                        while (line != null)
                        {
                            // Empty lines and lines starting with '#' are skipped; a line holding
                            // only spaces is still kept as an entry.
                            if (line.Length > 0)
                            {
                                if (!line.StartsWith("#"))
                                {
                                    _list.Add(line.ToLower());
                                }
                            }
                            line = file.ReadLine();
                        }
                    }
                    timer.Stop();
                    _log.Info(timer + "Chat-room public cache " + _list.Count + " records loaded.");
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
        internal bool IsChatRoom(string name)
        {
            lock (_locker)
            {
                // Matching ignores case only because both sides are lower-cased; Contains scans
                // the list linearly.
                return _list.Contains(name.ToLower());
            }
        }
        #endregion
    }
}
