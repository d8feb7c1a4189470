using System;

namespace ArcShared.ArcUtils
{
    /// <summary>
    /// Offline recovery: a start with the "--offline" argument runs the node with no connections,
    /// maintenance, automatic downloads or outside look-ups (loopback hosts excepted), so its data
    /// can be inspected and repaired.
    /// </summary>
    public static class RecoveryRuntime
    {
        public const string OfflineArgument = "--offline";

        private static readonly Lazy<bool> offline = new Lazy<bool>(
            () => Array.IndexOf(Environment.GetCommandLineArgs(), OfflineArgument) >= 0);

        public static bool IsOffline
        {
            get { return offline.Value; }
        }
    }
}
