namespace ArcInterfaces.Spots
{
    public sealed class DxSpotRate
    {
        /// <summary>Normal callsign used as the rate feed identity.</summary>
        public string Call { get; set; }

        /// <summary>Current node or upstream session identity.</summary>
        public string ConnectionId { get; set; }

        /// <summary>Configured human-readable node description.</summary>
        public string Description { get; set; }

        /// <summary>Configured address and service for an active outbound upstream connection.</summary>
        public string Endpoint { get; set; }

        /// <summary>Whether this rate is for a normal user/logger connection.</summary>
        public bool IsUser { get; set; }

        /// <summary>Circular accepted packet counts.</summary>
        public double[] DxRate { get; set; }

        /// <summary>
        /// Projects the average of eleven recent samples to an hourly count.
        /// </summary>
        public static double RecentPerHour(double[] samples)
        {
            // A null array or one shorter than 60 returns 0 instead of reading past the end.
            // Elements after index 59 are never read.
            if (samples == null || samples.Length < 60) return 0;
            double sum = 0;
            // Sums eleven fixed positions, 48 to 58; index 59 is left out. The slots are read by
            // position, so the caller's layout decides which samples count as recent.
            for (int index = 48; index < 59; index++) sum += samples[index];
            // The eleven-slot average times 60 is an hourly rate only if each slot holds one
            // minute. Example: every slot holds 2, so the sum is 22, and 22 * 60 / 11 = 120.
            return sum * 60 / 11;
        }

        public DxSpotRate(string call, double[] dxRate)
        {
            Call = call;
            // Keeps the caller's array reference, so later changes to that array show up in
            // DxRate.
            DxRate = dxRate;
        }
    }

    [System.Serializable]
    public sealed class WcySpot
    {
        /// <summary>
        /// Text fields start empty rather than null. Hops starts at 99, not 0.
        /// </summary>
        public WcySpot()
        {
            SolarActivity = string.Empty;
            GeomagneticField = string.Empty;
            Aurora = string.Empty;
            Spotter = string.Empty;
            SpotterNode = string.Empty;
            Route = string.Empty;
            Hops = 99;
        }

        /// <summary>Solar Flux Index, rounded to an integer as received from the WCY feed.</summary>
        public int Sfi { get; set; }

        /// <summary>Latest daily A index reported by the WCY source.</summary>
        public int A { get; set; }

        /// <summary>Current three hour K index reported by the WCY source.</summary>
        public int K { get; set; }

        /// <summary>Expected K index for the report time, as published by WCY.</summary>
        public int ExpectedK { get; set; }

        /// <summary>Published solar activity level used without reinterpretation.</summary>
        public string SolarActivity { get; set; }

        /// <summary>Published geomagnetic field level used without reinterpretation.</summary>
        public string GeomagneticField { get; set; }

        /// <summary>Published aurora level used without reinterpretation.</summary>
        public string Aurora { get; set; }

        /// <summary>Published solar flare index (R).</summary>
        public int R { get; set; }

        /// <summary>Node that supplied the WCY report.</summary>
        public string Spotter { get; set; }

        /// <summary>Node identity of the spotter.</summary>
        public string SpotterNode { get; set; }

        /// <summary>WCY path; empty by default.</summary>
        public string Route { get; set; }

        /// <summary>Original WCY report date/time.</summary>
        public System.DateTime ReportDts { get; set; }

        /// <summary>Receipt time.</summary>
        public System.DateTime ReceivedDts { get; set; }

        public bool IsDupe { get; set; }

        public int Hops { get; set; }
    }
}
