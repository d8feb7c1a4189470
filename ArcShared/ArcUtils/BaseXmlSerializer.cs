using System;

namespace ArcShared.ArcUtils
{
    /// <summary>
    /// Base of objects kept as XML. The backup capture of the configuration tree locks
    /// PersistenceGate while it copies the persisted files.
    /// </summary>
    [Serializable]
    public abstract class BaseXmlSerializer
    {
        /// <summary>Process-wide lock around writes and captures of persisted XML files.</summary>
        public static readonly object PersistenceGate = new object();
    }
}
