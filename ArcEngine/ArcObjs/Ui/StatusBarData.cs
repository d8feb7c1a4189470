using System;

namespace ArcEngine.ArcObjs.Ui
{
    /// <summary>
    /// One status-bar sample: uptime, local users and nodes, DX rate and the three alert flags
    /// worked out from the health-monitor thresholds.
    /// </summary>
    public sealed class StatusBarData
    {
        public TimeSpan Uptime { get; set; }

        public int UserCnt { get; set; }

        public int NodeCnt { get; set; }

        public int DxRate { get; set; }

        public bool AlertDxRate { get; set; }

        public bool AlertUserCnt { get; set; }

        public bool AlertNodeCnt { get; set; }
    }
}
