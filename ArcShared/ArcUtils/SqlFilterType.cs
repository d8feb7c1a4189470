namespace ArcShared.ArcUtils
{
    /// <summary>
    /// The kind of user filter being prepared. Dx filters get the DX-only rewrites (frequency
    /// ranges, field aliases, macros, value lists, SKIMFIRSTVALID); the others are plain
    /// row-filter expressions over their cache table.
    /// </summary>
    public enum SqlFilterType
    {
        /// <summary>DX spot filter (live spots and history).</summary>
        Dx,
        /// <summary>Announcement or WX filter evaluated against spot rows.</summary>
        Announce,
        /// <summary>A stored row-filter expression checked as written.</summary>
        WhereClause,
        /// <summary>A filter typed for immediate evaluation.</summary>
        Evaluation
    }
}
