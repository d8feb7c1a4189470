/*
 * Holds a set of blocked callsigns, rebuilt from the combined "CallBlock" policy files by Init and
 * extended from one extra file by LoadConfigFile. Each reload fills a fresh set under the lock and
 * then publishes it through the volatile field, so IsBlocked reads it without locking.
 */
using ArcShared.ArcUtils;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ArcEngine.ArcCaches
{
    public sealed class CallBlockCache
    {
        private readonly object gate = new object();
        private volatile HashSet<string> entries = new HashSet<string>(StringComparer.Ordinal);

        public CallBlockCache()
        {
            // A failed first load is swallowed and leaves the set empty.
            try { Init(); } catch { }
        }

        public void Init()
        {
            lock (gate)
            {
                try
                {
                    entries = new HashSet<string>(
                        LocalPolicyFiles.Combined("CallBlock"),
                        StringComparer.Ordinal);
                }
                catch (Exception e)
                {
                    Log.Warn("CallBlock reload rejected; retaining last good policy.", e);
                    throw;
                }
            }
        }

        public void LoadConfigFile(string path, string name)
        {
            lock (gate)
            {
                var next = new HashSet<string>(entries, StringComparer.Ordinal);
                foreach (var value in LocalPolicyFiles.Parse("CallBlock", File.ReadAllText(path)))
                    next.Add(value);
                entries = next;
            }
        }

        public bool IsBlocked(string call)
        {
            // Lookup is ordinal after lower-casing the call, so a stored "abc" matches "ABC" or
            // "abc", while a stored entry with capitals never matches.
            return entries.Contains(call.ToLower());
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(CallBlockCache));
   }
}
