using System;

namespace ArcInterfaces
{
    /// <summary>
    /// Reference data for one US postal code: ARRL section, county, grid square and centre
    /// position. Lat and Lon stay 0 when the tables hold no position.
    /// </summary>
    [Serializable]
    public class CallbookExtensionDat
    {
        public CallbookExtensionDat()
        {
            ArrlSection = string.Empty;
            County = string.Empty;
            GridSquare = string.Empty;
        }

        public string ArrlSection { get; set; }

        public string County { get; set; }

        public string GridSquare { get; set; }

        public float Lat { get; set; }

        public float Lon { get; set; }
    }
}
