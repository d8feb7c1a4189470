using System;

namespace ArcInterfaces.Spots
{
    /// <summary>
    /// One announcement or WX report. WxFlag "1" marks WX; SysopFlag carries the PC12/AR19
    /// sysop field (" " for ordinary users). Text fields start empty rather than null.
    /// </summary>
    [Serializable]
    public class AnnWxSpot
    {
        public AnnWxSpot()
        {
            To = string.Empty;
            Msg = string.Empty;
            Spotter = string.Empty;
            SpotterNode = string.Empty;
            SpotterCty = string.Empty;
            SpotterState = string.Empty;
            SpotterCont = string.Empty;
            SysopFlag = " ";
            WxFlag = "0";
            Route = string.Empty;
            DupeKey = string.Empty;
        }

        /// <summary>Node-local sequence number of an accepted announcement.</summary>
        public int Id { get; set; }

        /// <summary>Addressee: "All", "Local", "SYSOP" or a chat room.</summary>
        public string To { get; set; }

        public string Msg { get; set; }

        public string Spotter { get; set; }

        public string SpotterNode { get; set; }

        public string SpotterCty { get; set; }

        public string SpotterState { get; set; }

        public string SpotterCont { get; set; }

        public DateTime Dts { get; set; }

        public string SysopFlag { get; set; }

        public string WxFlag { get; set; }

        public string Route { get; set; }

        public string DupeKey { get; set; }

        public bool IsDupe { get; set; }
    }
}
