/*
 * Holds one callbook record and turns it into display lines. Every text field starts empty because
 * both other constructors chain to the parameterless one. Fields a constructor does not take stay
 * empty, such as the middle initial and licence fields of a Canadian record, and null arguments
 * also become empty. County, ARRL section, grid and position are set afterwards through their
 * properties. GetFullDescription builds the lines and uses the private Join helper to drop blank
 * parts, so no stray separators appear.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;

namespace ArcInterfaces
{
    /// <summary>
    /// One US or Canadian callbook record. The licence fields are filled for US records only;
    /// county, ARRL section, grid and position come from the postal-code reference data. Text
    /// fields start empty rather than null.
    /// </summary>
    [Serializable]
    public class CallbookData
    {
        /// <summary>
        /// Runs first for every constructor, so construction never leaves a text field null; Lat
        /// and Lon start at 0.
        /// </summary>
        public CallbookData()
        {
            Call = string.Empty;
            FirstName = string.Empty;
            MiddleInitial = string.Empty;
            LastName = string.Empty;
            Address = string.Empty;
            City = string.Empty;
            State = string.Empty;
            Zip = string.Empty;
            LicenseClass = string.Empty;
            LicenseGrantDate = string.Empty;
            LicenseExpirationDate = string.Empty;
            County = string.Empty;
            ArrlSection = string.Empty;
            Grid = string.Empty;
        }

        /// <summary>A US (FCC) record.</summary>
        public CallbookData(string call, string firstName, string middleInitial, string lastName, string address,
            string city, string state, string zip, string licenseClass, string licenseGrantDate,
            string licenseExpirationDate)
            : this()
        {
            Call = call ?? string.Empty;
            FirstName = firstName ?? string.Empty;
            MiddleInitial = middleInitial ?? string.Empty;
            LastName = lastName ?? string.Empty;
            Address = address ?? string.Empty;
            City = city ?? string.Empty;
            State = state ?? string.Empty;
            Zip = zip ?? string.Empty;
            LicenseClass = licenseClass ?? string.Empty;
            LicenseGrantDate = licenseGrantDate ?? string.Empty;
            LicenseExpirationDate = licenseExpirationDate ?? string.Empty;
        }

        /// <summary>A Canadian record; the state is the province code.</summary>
        public CallbookData(string call, string firstName, string lastName, string address, string city,
            string state, string zip)
            : this()
        {
            Call = call ?? string.Empty;
            FirstName = firstName ?? string.Empty;
            LastName = lastName ?? string.Empty;
            Address = address ?? string.Empty;
            City = city ?? string.Empty;
            State = state ?? string.Empty;
            Zip = zip ?? string.Empty;
        }

        public string Call { get; set; }
        public string FirstName { get; set; }
        public string MiddleInitial { get; set; }
        public string LastName { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string LicenseClass { get; set; }
        public string LicenseGrantDate { get; set; }
        public string LicenseExpirationDate { get; set; }
        public string County { get; set; }
        public string ArrlSection { get; set; }
        public string Grid { get; set; }
        public float Lat { get; set; }
        public float Lon { get; set; }

        /// <summary>
        /// The record as text lines for SH/HAM: call and name, address, then the details that
        /// are present. Empty fields are left out.
        /// </summary>
        public Collection<string> GetFullDescription()
        {
            // Reads Length on each text field, so it relies on none having been set to null after
            // construction.
            var lines = new Collection<string>();
            // Blank name parts are skipped: first "ANN", empty initial and last "LEE" give "ANN
            // LEE". When all three are empty the result is "", and the first line is then the call
            // alone.
            string name = Join(" ", FirstName, MiddleInitial, LastName);
            lines.Add(name.Length == 0 ? Call : Call + " - " + name);
            if (Address.Length > 0) lines.Add(Address);
            // The comma goes after the city only when a state follows: "Boston", "MA", "02101"
            // gives "Boston, MA 02101", while an empty state gives "Boston 02101".
            string place = Join(" ", City.Length > 0 && State.Length > 0 ? City + "," : City, State, Zip);
            if (place.Length > 0) lines.Add(place);
            if (County.Length > 0) lines.Add("County: " + County);
            if (ArrlSection.Length > 0) lines.Add("ARRL Section: " + ArrlSection);
            if (Grid.Length > 0) lines.Add("Grid: " + Grid);
            // A position of exactly 0,0 counts as absent, which matches the default of fields
            // never filled. Values print with two decimals and a dot in any culture, for example
            // "42.36 -71.06".
            if (Lat != 0 || Lon != 0)
                lines.Add("Lat/Lon: " + Lat.ToString("0.00", CultureInfo.InvariantCulture) + " "
                    + Lon.ToString("0.00", CultureInfo.InvariantCulture));
            if (LicenseClass.Length > 0) lines.Add("License class: " + LicenseClass);
            if (LicenseGrantDate.Length > 0) lines.Add("Granted: " + LicenseGrantDate);
            if (LicenseExpirationDate.Length > 0) lines.Add("Expires: " + LicenseExpirationDate);
            return lines;
        }

        /// <summary>
        /// Joins the non-empty parts with the separator; null and empty parts add nothing, and when
        /// all are blank the result is the empty string rather than null.
        /// </summary>
        private static string Join(string separator, params string[] parts)
        {
            string text = string.Empty;
            foreach (string part in parts)
            {
                if (string.IsNullOrEmpty(part)) continue;
                text = text.Length == 0 ? part : text + separator + part;
            }
            return text;
        }
    }
}
