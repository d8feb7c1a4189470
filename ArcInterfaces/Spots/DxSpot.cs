using System;

namespace ArcInterfaces.Spots
{
    /// <summary>
    /// One DX spot as it moves through the node: the reported fields (call, frequency, time,
    /// comment, spotter, origin node and route) and what this node derives from them (band,
    /// mode, country data, look-up flags and skimmer quality). Text fields start empty rather
    /// than null.
    /// </summary>
    [Serializable]
    public class DxSpot
    {
        public DxSpot()
        {
            Call = string.Empty;
            Comment = string.Empty;
            Spotter = string.Empty;
            SpotterNode = string.Empty;
            Route = string.Empty;
            DupeKey = string.Empty;
            Mode = string.Empty;
            Cty = string.Empty;
            Cont = string.Empty;
            State = string.Empty;
            County = string.Empty;
            ArrlSec = string.Empty;
            ArrlSection = string.Empty;
            Name = string.Empty;
            Grid = string.Empty;
            SpotterCty = string.Empty;
            SpotterCont = string.Empty;
            SpotterState = string.Empty;
            SkimQualityFlag = string.Empty;
        }

        /// <summary>Node-local sequence number of an accepted spot.</summary>
        public int Id { get; set; }

        /// <summary>Spotted callsign.</summary>
        public string Call { get; set; }

        /// <summary>Frequency in kHz.</summary>
        public float Freq { get; set; }

        /// <summary>Band in metres, derived from the frequency.</summary>
        public float Band { get; set; }

        public string Mode { get; set; }

        public string Comment { get; set; }

        /// <summary>Spot time (UTC) as reported by the spotter's node.</summary>
        public DateTime Dts { get; set; }

        /// <summary>Time (UTC) this node received and accepted the spot.</summary>
        public DateTime DtsRx { get; set; }

        public string Spotter { get; set; }

        /// <summary>Node where the spot was entered.</summary>
        public string SpotterNode { get; set; }

        /// <summary>Path of the spot through the network.</summary>
        public string Route { get; set; }

        public string DupeKey { get; set; }

        public bool IsDupe { get; set; }

        // Spotted station, derived from country, callbook and reference lists.
        public string Cty { get; set; }
        public string Cont { get; set; }
        public string State { get; set; }
        public string County { get; set; }
        public string ArrlSec { get; set; }
        public string ArrlSection { get; set; }
        public string Name { get; set; }
        public string Grid { get; set; }
        public byte CqZone { get; set; }
        public byte ItuZone { get; set; }
        public bool Lotw { get; set; }
        public bool Foc { get; set; }
        public bool Master { get; set; }
        public bool InCb { get; set; }
        public bool Top100 { get; set; }
        public bool Ham { get; set; }

        /// <summary>Bottom-of-band spot.</summary>
        public bool Bob { get; set; }

        /// <summary>The comment says the station is calling CQ.</summary>
        public bool Cq { get; set; }

        /// <summary>Number of distinct spotters of this call on this band.</summary>
        public int Unique { get; set; }

        // Spotter, derived from country data.
        public string SpotterCty { get; set; }
        public string SpotterCont { get; set; }
        public string SpotterState { get; set; }
        public byte SpotterCqZone { get; set; }
        public byte SpotterItuZone { get; set; }

        // Skimmer reports (spotter ending in "-#").
        public bool Skimmer { get; set; }
        public short? SkimDb { get; set; }
        public byte SkimWpm { get; set; }
        public bool SkimCq { get; set; }
        public bool SkimDupe { get; set; }
        public int? TXOffset { get; set; }
        public string SkimQualityFlag { get; set; }
        public bool IsSkimValid { get; set; }
        public bool IsSkimUnknown { get; set; }
        public bool IsSkimQsy { get; set; }
        public bool IsSkimBusted { get; set; }
        public double SkimFreqQsyPercent { get; set; }
        public int SkimCtyCnt { get; set; }
    }
}
