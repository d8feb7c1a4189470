/*
 * Plain data holder for one callsign lookup reply: every field is kept as text, including Latitude
 * and Longitude, which nothing here parses into numbers. The Deserialize extension in this
 * namespace copies matching XML element values into it.
 */
namespace ArcEngine.ArcCmds.User.Operating
{
    /// <summary>
    /// Holds one HamMELMELIO callsign record as plain strings. It is filled by
    /// HamMelmelioDotComLookupExt.Deserialize.
    /// </summary>
    public class HamMelmelioDotComLookup
    {
        public string Callsign { get; set; }
        public string Nick { get; set; }
        public string Melmelio { get; set; }
        public string Country { get; set; }
        public string Adif { get; set; }
        public string Itu { get; set; }
        public string Cq { get; set; }
        public string Grid { get; set; }
        public string AdrName { get; set; }
        public string AdrCity { get; set; }
        public string AdrZip { get; set; }
        public string AdrCountry { get; set; }
        public string AdrAdif { get; set; }
        public string UsState { get; set; }
        public string UsCounty { get; set; }
        public string Lotw { get; set; }
        public string Qsl { get; set; }
        public string Eqsl { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        public string Continent { get; set; }
        public string UtcOffset { get; set; }
        public string Lookups { get; set; }

        /// <summary>
        /// All 23 properties start as empty strings. Any field the reply lacks therefore reads as
        /// "" rather than null, and Deserialize's closing callsign check sees an empty value when
        /// no callsign element arrived.
        /// </summary>
        public HamMelmelioDotComLookup()
        {
            Callsign = Nick = Melmelio = Country = Adif = Itu = Cq = string.Empty;
            Grid = AdrName = AdrCity = AdrZip = AdrCountry = AdrAdif = UsState = UsCounty = string.Empty;
            Lotw = Qsl = Eqsl = Latitude = Longitude = Continent = UtcOffset = Lookups = string.Empty;
        }
    }
}
