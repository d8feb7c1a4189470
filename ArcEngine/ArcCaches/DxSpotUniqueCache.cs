/*
 * Counts the distinct spotters that recently reported a call on a band. DxSpotUniqueCache sends
 * bands 160, 80, 40, 20, 15 and 10 to their own worker keyed by call, and every other band to a
 * shared worker keyed by call plus band text. Each worker keeps the spotters seen per key with
 * their last report time, drops those idle 11 minutes or more, and returns the count capped at
 * 255. Maintenance removes whole keys idle that long, so stale keys persist until it is called.
 * All workers share one static lock.
 */
using System;
using System.Collections.Generic;
using log4net;
using System.Reflection;

namespace ArcEngine.ArcCaches
{
    /// <summary>
    ///     Memory cache of unique spotters per call/band
    /// </summary>
    public sealed class DxSpotUniqueCache
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        readonly DxSpotUniqueCacheWorker _uniqueSpotters160;
        readonly DxSpotUniqueCacheWorker _uniqueSpotters80;
        readonly DxSpotUniqueCacheWorker _uniqueSpotters40;
        readonly DxSpotUniqueCacheWorker _uniqueSpotters20;
        readonly DxSpotUniqueCacheWorker _uniqueSpotters15;
        readonly DxSpotUniqueCacheWorker _uniqueSpotters10;
        readonly DxSpotUniqueCacheWorker _uniqueSpottersRest;
        internal DxSpotUniqueCache()
        {
            _uniqueSpotters160 = new DxSpotUniqueCacheWorker();
            _uniqueSpotters80 = new DxSpotUniqueCacheWorker();
            _uniqueSpotters40 = new DxSpotUniqueCacheWorker();
            _uniqueSpotters20 = new DxSpotUniqueCacheWorker();
            _uniqueSpotters15 = new DxSpotUniqueCacheWorker();
            _uniqueSpotters10 = new DxSpotUniqueCacheWorker();
            _uniqueSpottersRest = new DxSpotUniqueCacheWorker();
        }
        /// <summary>
        /// Convert.ToInt32 rounds, so 20.0 selects the 20 m worker. A band such as 60.3 falls to
        /// the default branch with key call + "60.3", formatted by double.ToString.
        /// </summary>
        internal byte GetUniqueCnt(string call, double band, string spotter)
        {
            var intBand = Convert.ToInt32(band);
            // Overwritten by every branch of the switch.
            byte byteCnt = 1;
            switch (intBand)
            {
                case 160:
                    byteCnt = _uniqueSpotters160.GetUniqueCnt(call, spotter);
                    break;
                case 80:
                    byteCnt = _uniqueSpotters80.GetUniqueCnt(call, spotter);
                    break;
                case 40:
                    byteCnt = _uniqueSpotters40.GetUniqueCnt(call, spotter);
                    break;
                case 20:
                    byteCnt = _uniqueSpotters20.GetUniqueCnt(call, spotter);
                    break;
                case 15:
                    byteCnt = _uniqueSpotters15.GetUniqueCnt(call, spotter);
                    break;
                case 10:
                    byteCnt = _uniqueSpotters10.GetUniqueCnt(call, spotter);
                    break;
                default:
                    var key = call + band;
                    byteCnt = _uniqueSpottersRest.GetUniqueCnt(key, spotter);
                    break;
            }

            return byteCnt;
            
        }
        /// <summary>
        /// Sweeps each of the seven workers in turn, each under the shared lock.
        /// </summary>
        internal void Maintenance()
        {
            _uniqueSpotters160.Maintenance();
            _uniqueSpotters80.Maintenance();
            _uniqueSpotters40.Maintenance();
            _uniqueSpotters20.Maintenance();
            _uniqueSpotters15.Maintenance();
            _uniqueSpotters10.Maintenance();
            _uniqueSpottersRest.Maintenance();
        }
    }
    /// <summary>
    /// Per-key entry; LastUpdateDts is refreshed on every lookup and read by Maintenance.
    /// </summary>
    internal class SpotterInfo
    {
        internal DateTime LastUpdateDts { get; set; }
        internal List<UniqueSpotterDat> Spotters { get; set; }
        internal SpotterInfo()
        {
            LastUpdateDts = DateTime.UtcNow;
            Spotters = new List<UniqueSpotterDat>();
        }
        internal SpotterInfo(string spotter)
            : this()
        {
            var uniqueInfo = new UniqueSpotterDat(spotter);
            Spotters.Add(uniqueInfo);
        }
    }
    /// <summary>
    /// DtsRx holds the last time this spotter reported the key.
    /// </summary>
    internal class UniqueSpotterDat
    {
        internal string Spotter { get; set; }
        internal DateTime DtsRx { get; set; }
        internal UniqueSpotterDat(string spotter)
        {
            Spotter = spotter;
            DtsRx = DateTime.UtcNow;
        }
    }

    public sealed class DxSpotUniqueCacheWorker
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly Dictionary<string, SpotterInfo> _uniqueSpotters;
        /// <summary>
        /// Static, so lookups on different bands and different workers serialize against each
        /// other.
        /// </summary>
        private static readonly object _dsLocker = new object();

        internal DxSpotUniqueCacheWorker()
        {
            _uniqueSpotters = new Dictionary<string, SpotterInfo>();
        }
        /// <summary>
        /// A new key returns 1. Spotters are matched with case-sensitive ordinal equality. Example:
        /// A reports at minute 0 and B at minute 5; when A reports at minute 12, A is refreshed and
        /// B (age 7) is kept, giving 2.
        /// </summary>
        internal byte GetUniqueCnt(string key, string spotter)
        {
            lock (_dsLocker)
            {
                if (!_uniqueSpotters.ContainsKey(key))
                {
                    var spotterInfo = new SpotterInfo(spotter);
                    _uniqueSpotters.Add(key, spotterInfo);
                    return 1;
                }
                var info = _uniqueSpotters[key];
                info.LastUpdateDts = DateTime.UtcNow;
                var found = false;
                //check if spotter is in list
                foreach (var spottedDat in info.Spotters)
                {
                    if (spottedDat.Spotter != spotter)
                        continue;
                    spottedDat.DtsRx = DateTime.UtcNow;
                    found = true;
                    break;
                }
                if (!found)
                {
                    var uniqueInfo = new UniqueSpotterDat(spotter);
                    info.Spotters.Add(uniqueInfo);
                }
                //purge out expired
                info.Spotters.RemoveAll(ExpiredDts);
                // The purge runs after the add, so the current spotter always counts. Counts above
                // 255 clamp so the byte cast cannot wrap.
                if (info.Spotters.Count > 255) return 255;

                return (byte)info.Spotters.Count;
            }
        }
        private bool ExpiredDts(UniqueSpotterDat uniqueSpotterDat)
        {
            var timeDiff = DateTime.UtcNow - uniqueSpotterDat.DtsRx;
            // A spotter expires once 11 or more minutes have passed since its last report.
            return (timeDiff.TotalMinutes >= 11); //just set this a little over expected retention of 10 minutes.
        }
        internal void Maintenance()
        {
            lock (_dsLocker)
            {
                // Keys are queued first because removing from a Dictionary while enumerating it
                // throws.
                var killQueue = new List<string>();
                foreach (var item in _uniqueSpotters)
                {
                    var timeDiff = DateTime.UtcNow - item.Value.LastUpdateDts;
                    if (timeDiff.TotalMinutes >= 11)
                        killQueue.Add(item.Key);
                }
                foreach (var item in killQueue)
                {
                    _uniqueSpotters.Remove(item);
                }
            }
        }
    }
}
