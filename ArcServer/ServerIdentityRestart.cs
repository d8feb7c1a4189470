using System;
using System.IO;
using ArcShared.ArcUtils;
using log4net;

namespace ArcServer
{
    /// <summary>
    /// Saves a requested server callsign into the configuration after the old identity's engine
    /// has stopped, so the relaunched process starts under the new callsign. The installation id
    /// stays the same.
    /// </summary>
    internal static class ServerIdentityRestart
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ServerIdentityRestart));

        /// <summary>
        /// Returns true when the new identity is stored and a relaunch should follow; false when
        /// the engine did not shut down cleanly, so nothing is changed. Throws when the stored
        /// identity is no longer the one this process ran with.
        /// </summary>
        internal static bool Commit(string configPath, ServerIdentity current, string call, bool shutdownComplete)
        {
            if (current == null)
                throw new ArgumentNullException(nameof(current));
            if (!shutdownComplete)
            {
                Log.Warn("Identity change to " + call + " not saved: the server did not complete its shutdown.");
                return false;
            }
            var requested = ServerIdentity.ValidateCall(call);
            var stored = ServerIdentityStore.Read(configPath);
            if (stored == null || stored.Id != current.Id || !string.Equals(stored.Call, current.Call, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The stored server identity changed while the server was running; the new callsign was not saved.");
            if (!string.Equals(requested, current.Call, StringComparison.OrdinalIgnoreCase))
            {
                ServerIdentityStore.Write(configPath, new ServerIdentity { Call = requested, Id = current.Id });
                Log.Info("Server identity changed from " + current.Call + " to " + requested + "; restarting.");
            }
            return true;
        }
    }
}
