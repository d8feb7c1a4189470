using System;

namespace ArcInterfaces.Spots
{
    /// <summary>
    /// One WWV propagation report (PC23). The values are kept as the text received. Text fields
    /// start empty rather than null.
    /// </summary>
    [Serializable]
    public class WwvSpot
    {
        public WwvSpot()
        {
            Sfi = string.Empty;
            A = string.Empty;
            K = string.Empty;
            Forecast = string.Empty;
            Spotter = string.Empty;
            SpotterNode = string.Empty;
            Route = string.Empty;
            DupeKey = string.Empty;
        }

        /// <summary>Solar flux index.</summary>
        public string Sfi { get; set; }

        public string A { get; set; }

        public string K { get; set; }

        public string Forecast { get; set; }

        public string Spotter { get; set; }

        public string SpotterNode { get; set; }

        public string Route { get; set; }

        public string DupeKey { get; set; }

        /// <summary>Report time (UTC).</summary>
        public DateTime Dts { get; set; }
    }
}
