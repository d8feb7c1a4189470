/*
 * Loads a list of country identifiers from DxPubTop100.dat in the setup data root and answers
 * whether a country is in it. Init runs from the constructor and can run again, replacing the list
 * contents under a static lock that IsTop100 also takes.
 */
namespace ArcEngine.ArcCaches
{
    #region Directives and Namespace

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using ArcShared;
    using ArcShared.ArcUtils;
    using log4net;
    using Path = System.IO.Path;

    #endregion

    public sealed class Top100Cache
    {
        #region Locals

        private static readonly ILog _log
            = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly object _locker = new object();
        private readonly List<string> _list;
        #endregion

        #region Constructors

        public Top100Cache()
        {
            _list = new List<string>();
            Init();
        }
        #endregion

        #region Methods

        public bool Init()
        {
            lock (_locker)
            {
                try
                {
                    var pt = new PrecisionTimer();
                    pt.Start();
                    // The list is cleared only after ReadCountries returns, so a failed read keeps
                    // the previous contents and returns false.
                    var tmp = ArcShared.MaintenanceUpdates.Top100Data.ReadCountries(
                        Path.Combine(ServerDataRuntime.SetupDataRoot, "DxPubTop100.dat"));
                    _list.Clear();
                    _list.AddRange(tmp);
                    _list.TrimExcess();
                    pt.Stop();
                    _log.Info(pt + "Top 100 cache " + _list.Count + " countries loaded.");
                    return true;
                }
                catch (Exception error)
                {
                    _log.Error(error.Message);
                    return false;
                }
            }
        }

        #endregion

        #region Queries

        internal bool IsTop100(string cty)
        {
            lock (_locker)
            {
                // Linear scan with case-sensitive ordinal comparison against each entry.
                return _list.Contains(cty);
            }
        }
        #endregion
    }
}
