/*
 * Keeps a bad-word list and a BadWordPolicy built from it, and IsOk asks the current policy
 * whether a message is allowed. Init rebuilds both from the combined "BadWord" policy files, while
 * LoadConfigFile adds one more file's entries to the current list; each swaps the two volatile
 * fields under one lock, so reloads never interleave.
 */
using ArcShared.ArcUtils;
using ArcShared.MaintenanceUpdates;
using log4net;
using System;
using System.IO;
using System.Linq;

namespace ArcEngine.ArcCaches
{
    public sealed class BadWordCache
    {
        private readonly object gate = new object();
        private volatile string[] words = new string[0];
        private volatile BadWordPolicy policy = new BadWordPolicy(new string[0]);

        public BadWordCache()
        {
            // Construction never throws; if the first load fails, the empty list and empty policy
            // stay in use.
            try { Init(); } catch { }
        }

        public void Init()
        {
            lock (gate)
            {
                try
                {
                    string[] loaded = LocalPolicyFiles.Combined("BadWord");
                    // The policy is built before either field is assigned, so a failing build
                    // leaves the old list and old policy both in place.
                    var next = new BadWordPolicy(loaded);
                    words = loaded;
                    policy = next;
                }
                catch (Exception e)
                {
                    Log.Warn("BadWord reload rejected; retaining last good policy.", e);
                    throw;
                }
            }
        }

        public void LoadConfigFile(string path, string name)
        {
            lock (gate)
            {
                string[] combined = words.Concat(LocalPolicyFiles.Parse("BadWord", File.ReadAllText(path))).ToArray();
                var next = new BadWordPolicy(combined);
                words = combined;
                policy = next;
            }
        }

        internal bool IsOk(string msg)
        {
            return policy.IsAllowed(msg);
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(BadWordCache));
    }
}
