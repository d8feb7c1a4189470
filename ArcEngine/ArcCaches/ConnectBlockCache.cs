/*
 * Keeps a set of blocked callsigns that is rebuilt or extended under a lock and then swapped in
 * whole, so IsBlocked can read the current set without locking. Init replaces the set from the
 * combined ConnectBlock policy. LoadConfigFile merges one more file into it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using log4net;

namespace ArcEngine.ArcCaches
{
    public sealed class ConnectBlockCache
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly object gate = new object();
        private volatile HashSet<string> entries = new HashSet<string>(StringComparer.Ordinal);

        public ConnectBlockCache()
        {
            // A failed first load is swallowed here, which leaves the empty set from the field
            // initializer in place.
            try { Init(); } catch { }
        }

        public void Init()
        {
            lock (gate)
            {
                // The field is assigned only after the new set is fully built, so a throw leaves
                // the previous set untouched.
                try { entries = new HashSet<string>(LocalPolicyFiles.Combined("ConnectBlock"), StringComparer.Ordinal); }
                catch (Exception ex) { Log.Warn("ConnectBlock reload rejected; retaining last good policy.", ex); throw; }
            }
        }

        public void LoadConfigFile(string path, string name)
        {
            lock (gate)
            {
                // Copying and then swapping means readers never see a half-merged set. Entries
                // that already exist are absorbed by the HashSet.
                var next = new HashSet<string>(entries, StringComparer.Ordinal);
                foreach (var entry in LocalPolicyFiles.Parse("ConnectBlock", File.ReadAllText(path))) next.Add(entry);
                entries = next;
            }
        }

        /// <summary>
        /// The call is lowercased before an ordinal lookup, so only entries stored in lowercase can
        /// ever match.
        /// </summary>
        public bool IsBlocked(string call) { return entries.Contains(call.ToLower()); }
    }
}
