using System;
using System.ComponentModel;

namespace ArcEngine.ArcServerConfig
{
    /// <summary>
    /// Activity minimums for the Health monitor and the status bar alerts. Zero turns a check off.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class HealthMonitorCfg
    {
        [DisplayName("Minimum logged-in peers")]
        [Description("Peer nodes expected to be logged in. The effective minimum never exceeds the number of enabled peer connections. 0 turns the check off.")]
        public Int32 NodeCntThreshold { get; set; }

        [DisplayName("Minimum connected users")]
        [Description("Connected users expected during normal operation. 0 turns the check off.")]
        public Int32 UserCntThreshold { get; set; }

        [DisplayName("Minimum DX spots per minute")]
        [Description("Accepted DX spots per minute expected over the last ten minutes. Checked only after ten minutes of uptime. 0 turns the check off.")]
        public Int32 MinimumDxPerMinute { get; set; }

        public HealthMonitorCfg()
        {
            NodeCntThreshold = 1;
            UserCntThreshold = 0;
            MinimumDxPerMinute = 0;
        }

        /// <summary>
        /// The configured peer minimum, capped at the number of enabled peer connections so a
        /// node with fewer peers than the setting is not reported as degraded. Negative settings
        /// count as zero.
        /// </summary>
        public int EffectivePeerMinimum(int enabledPeers)
        {
            return Math.Max(0, Math.Min(NodeCntThreshold, enabledPeers));
        }

        public override string ToString()
        {
            return "Health monitor activity minimums";
        }
    }
}
