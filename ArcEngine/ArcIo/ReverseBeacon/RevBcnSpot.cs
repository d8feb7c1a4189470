namespace ArcEngine.ArcIo.ReverseBeacon
{
    /// <summary>
    /// One skimmer spot from the reverse-beacon web feed, fields as the feed gives them.
    /// </summary>
    public sealed class RevBcnSpot
    {
        /// <summary>Feed sequence number of the spot.</summary>
        public string Id { get; set; }

        /// <summary>Skimmer that heard the station.</summary>
        public string Spotter { get; set; }

        /// <summary>Frequency in kHz.</summary>
        public string Freq { get; set; }

        /// <summary>Station heard.</summary>
        public string Call { get; set; }

        public string Snr { get; set; }

        public string Wpm { get; set; }

        /// <summary>Kind of transmission, e.g. "CQ".</summary>
        public string T { get; set; }

        /// <summary>Time and date, "HHmmz dd MMM", e.g. "1234z 14 Dec".</summary>
        public string Utc { get; set; }
    }
}
