/*
 * Keeps the set of master callsigns read from Master.scp.dat under the setup data root and answers
 * exact-match lookups. Reload builds a new table and swaps it in only after the whole file is
 * read, so a failed read keeps the previous set; Add and IsInMasterCall work on the live table
 * under the same lock. ProcessNx5MMasterCallCache is separate: it copies the file to
 * MasterOut.scp.dat, appending a state to calls the callbook resolves.
 */
using System;
using System.Collections;
using System.IO;
using ArcInterfaces;
using ArcShared.ArcUtils;
using log4net;
using System.Reflection;

namespace ArcEngine.ArcCaches
{
    //--------------------------------------------------------------
    // MasterCallCache
    //--------------------------------------------------------------
    public sealed class MasterCallCache
    {
        #region Variables
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Static, so every instance shares one lock even though each has its own table.
        /// </summary>
        private static readonly object _locker = new object();
        private Hashtable _hash;
        #endregion


        //--------------------------------------------------------------
        // Constructor
        //--------------------------------------------------------------
        public MasterCallCache()
        {
            _hash = new Hashtable();
            // The constructor goes through Init to Reload, whose failure is logged and returns
            // false, so a missing file leaves an empty table.
            Init();
        }


        #region API
        //--------------------------------------------------------------
        // Init
        //--------------------------------------------------------------
        public void Init()
        {
            Reload();
        }


        //--------------------------------------------------------------
        // Reload
        //--------------------------------------------------------------
        public bool Reload()
        {
            lock (_locker)
            {
                try
                {
                    var timer = new ArcShared.ArcUtils.PrecisionTimer();
                    timer.Start();
                    Hashtable hash = new Hashtable();
                    string filepath = Path.Combine(ServerDataRuntime.SetupDataRoot, "Master.scp.dat") ;
                    using (var stream = new FileStream(filepath, FileMode.Open, FileAccess.Read))
                    {
                        StreamReader file = new StreamReader(stream);
                        string line = file.ReadLine();
                        while (line != null)
                        {
                            if (line.Length > 0)
                            {
                                if (!line.StartsWith("#"))
                                {
                                    // Keys are stored exactly as read, with no lower-casing or
                                    // trimming; a repeated line is kept once.
                                    if (!hash.ContainsKey(line)) hash.Add(line, line);
                                }
                            }
                            line = file.ReadLine();
                        }
                    }
                    _hash = hash;
                    timer.Stop();
                    _log.Info(timer + "Master-Call cache " + _hash.Count + " users loaded");
                    return true;
                }
                catch (Exception ex)
                {
                    // Only the message is logged; the old table stays in place because _hash is
                    // assigned only after a full read.
                    _log.Error(ex.Message);
                    return false;
                }
            }
        }


        //--------------------------------------------------------------
        // IsInMasterCall
        //--------------------------------------------------------------
        internal bool IsInMasterCall(string call)
        {
            lock (_locker)
            {
                // Hashtable compares string keys ordinally and case-sensitively, so a call
                // differing only in letter case does not match.
                return _hash.Contains(call);
            }
        }


        //--------------------------------------------------------------
        // Add
        //--------------------------------------------------------------
        internal void Add(string call)
        {
            lock (_locker)
            {
                // Hashtable.Add throws ArgumentException when the call is already present, so a
                // known call must not be added again.
                _hash.Add(call, call);
            }
        }


        /// <summary>
        /// Reads the master file without taking the lock and appends every line to
        /// MasterOut.scp.dat, so running it twice leaves the lines twice in the output; the
        /// in-memory table is not touched.
        /// </summary>
        internal void ProcessNx5MMasterCallCache(ObjectManager om)
        {
            try
            {
                string filepath = Path.Combine(ServerDataRuntime.SetupDataRoot, "Master.scp.dat") ;
                using (var proc = File.AppendText(Path.Combine(ServerDataRuntime.SetupDataRoot, "MasterOut.scp.dat")))
                using (var stream = new FileStream(filepath, FileMode.Open, FileAccess.Read))
                {
                    StreamReader file = new StreamReader(stream);
                    for (string line = file.ReadLine(); line != null; line = file.ReadLine())
                    {
                        if (!line.StartsWith("#"))
                        {
                            var ctyInfo = om.Caches.Cty.CtyInfoFromCall(line);
                            if (ctyInfo != null)
                            {
                                // Only calls whose country resolves to K or VE are looked up in
                                // the callbook; a hit is written as the call, a slash and the
                                // callbook State, and a miss is written unchanged.
                                if (ctyInfo.Cty == "K" || ctyInfo.Cty == "VE")
                                {
                                    CallbookData data = om.Caches.UsVeCallbook.Search(line, ctyInfo.Cty);
                                    if (data != null)
                                    {
                                        proc.WriteLine(line + "/" + data.State);
                                        continue;
                                    }
                                    proc.WriteLine(line);
                                    continue;
                                }
                            }
                            proc.WriteLine(line);
                            continue;
                        }
                        // Comment lines are copied through unchanged, as are calls with no country
                        // info.
                        proc.WriteLine(line);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including a missing file, ends the copy; the message is captured
                // but not logged, and lines already written stay in the output.
                var msg = e.Message;
            }
        }
        #endregion
   }
}
