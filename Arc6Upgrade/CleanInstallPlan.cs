/*
 * Holds the answers gathered for a fresh installation and turns them into an initial server
 * configuration draft, and declares a small record of a payload file's path and SHA256 string.
 * Draft creates the draft from Call and Id, then applies Peers and the CwRtty and FtModes flags to
 * it, passing false for two further options.
 */
using System;
using ArcEngine.ArcServerConfig;
using ArcEngine.ArcServerConfig.Io;
using ArcShared.ArcUtils;
namespace Arc6Upgrade
{
    internal sealed class CleanInstallPlan
    {
        public string Installation { get; set; }
        public string Call { get; set; }
        public Guid Id { get; set; }
        public string[] Peers { get; set; }
        public bool CwRtty { get; set; }
        public bool FtModes { get; set; }
        public string OperatorAccount { get; set; }
        public string CallbookCacheDirectory { get; set; }
        internal ArcServerCfg Draft()
        {
            ArcServerCfg cfg = ArcServerCfg.CreateInitialDraft(new ServerIdentity { Call = Call, Id = Id });
            CleanInstallConnections.Apply(cfg, Call, Peers, CwRtty, FtModes, false, false);
            return cfg;
        }
    }
    internal sealed class CleanPayloadFile { public string Path { get; set; } public string SHA256 { get; set; } }
}
