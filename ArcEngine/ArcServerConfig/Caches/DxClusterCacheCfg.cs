/*
 * Settings for the cluster node connection directory: download and reload switches, a source
 * address, a hidden revision counter and a constant naming a hosted copy of the data. The
 * constructor points Url at a public directory page rather than at HostedUrl. It leaves
 * EndpointRevision at its default of zero.
 */
using System;
using System.ComponentModel;

namespace ArcEngine.ArcServerConfig.Caches
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class DxClusterCacheCfg
    {
        /// <summary>
        /// Because this is a const, its value is embedded at compile time in any assembly that
        /// references it.
        /// </summary>
        public const string HostedUrl = "https://cluster-data.example/arc6.6/datasets/DxCluster.dat";
        //--------------------------------------------------------------------------
        // ACTUAL MEMBERS
        [Browsable(false)]
        public Int32 EndpointRevision { get; set; }

        [Description("Download updated reference data weekly during scheduled maintenance. Requires Internet access. Disabling this retains existing local data.")]
        [DisplayName("Automatic Downloads")]
        public bool AutoDownload { get; set; }

        [Description("Reload this memory cache when its source text file changes, so updated local data can take effect without restarting the server.")]
        [DisplayName("Reload Changed Files")]
        [Browsable(false)]
        public bool AutoReload { get; set; }

        /// <summary>
        /// The default assigned below is not HostedUrl, so the constant and this property can name
        /// different sources. No check is made when the property is set.
        /// </summary>
        [Description("DXCluster.info Telnet directory HTML or a legacy four-field quoted CSV list. HTML is converted during weekly maintenance; invalid entries are reported, and an invalid or incomplete replacement preserves the last good directory. Custom URLs and download opt-outs are preserved.")]
        [DisplayName("Download URL")]
        public string Url { get; set; }

        //--------------------------------------------------------------------------
        // CONSTRUCTORS
        public DxClusterCacheCfg()
        {
            AutoDownload = true;
            AutoReload = true;
            Url = "https://www.dxcluster.info/telnet/index.php";
        }
        public override string ToString()
        {
            return "Cluster node connection directory";
        }

    }
}
