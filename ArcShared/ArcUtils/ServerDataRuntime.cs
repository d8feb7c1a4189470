/*
 * Holds one ServerDataPaths set by Configure. Every folder property reads it through Paths at each
 * call, so a later Configure changes what subsequent reads return.
 */
using System;

namespace ArcShared.ArcUtils
{
    /// <summary>
    /// The data folders of the running instance (see ServerDataPaths). Reading any of them before
    /// Configure throws InvalidOperationException.
    /// </summary>
    public static class ServerDataRuntime
    {
        /// <summary>
        /// Marked volatile so that a reference published by Configure on one thread is seen by
        /// readers on other threads.
        /// </summary>
        private static volatile ServerDataPaths paths;

        public static void Configure(ServerDataPaths value)
        {
            if (value == null)
                throw new ArgumentNullException("value");
            paths = value;
        }

        public static ServerDataPaths Paths
        {
            get
            {
                // Reads the field once, so the null check and the returned value refer to the same
                // object.
                var value = paths;
                if (value == null)
                    throw new InvalidOperationException("Server data paths have not been configured.");
                return value;
            }
        }

        /// <summary>
        /// Each of these goes through Paths and throws the same way when nothing has been
        /// configured.
        /// </summary>
        public static string InstallRoot { get { return Paths.InstallRoot; } }
        public static string InstanceRoot { get { return Paths.InstanceRoot; } }
        public static string ConfigRoot { get { return Paths.ConfigRoot; } }
        public static string DatabaseRoot { get { return Paths.DatabaseRoot; } }
        public static string LogRoot { get { return Paths.LogRoot; } }
        public static string LogPolicyPath { get { return Paths.LogPolicyPath; } }
        public static string SetupDataRoot { get { return Paths.SetupDataRoot; } }
        public static string LoginDataRoot { get { return Paths.LoginDataRoot; } }
        public static string DownloadRoot { get { return Paths.DownloadRoot; } }
        public static string UpgradeHistoryRoot { get { return Paths.UpgradeHistoryRoot; } }
    }
}
