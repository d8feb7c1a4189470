using System;

namespace ArcShared.ArcUtils
{
    /// <summary>
    /// The identity this process runs as, set once the start-up checks have resolved it.
    /// </summary>
    public static class ServerIdentityRuntime
    {
        private static volatile ServerIdentity current;

        /// <summary>A copy of the configured identity, or null before Configure.</summary>
        public static ServerIdentity Current
        {
            get
            {
                var value = current;
                return value == null ? null : value.Copy();
            }
        }

        public static void Configure(ServerIdentity identity)
        {
            if (identity == null)
                throw new ArgumentNullException("identity");
            identity.Validate();
            current = identity.Copy();
        }
    }
}
