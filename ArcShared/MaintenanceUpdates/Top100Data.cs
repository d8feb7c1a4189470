using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace ArcShared.MaintenanceUpdates
{
    /// <summary>
    /// Reads the most-wanted country list (DxPubTop100.dat), ranked best first, at most 100
    /// entries. The file is either a JSON object of rank to country prefix, as the most-wanted
    /// download gives it, or a text list with one prefix per line, optionally after its rank
    /// ("1 P5", "1. P5", "1,P5"); blank lines and lines starting with '#' are skipped.
    /// </summary>
    public static class Top100Data
    {
        public const int MaxCountries = 100;

        /// <summary>Throws when the file is missing or unreadable.</summary>
        public static List<string> ReadCountries(string path)
        {
            var text = File.ReadAllText(path);
            return text.TrimStart().StartsWith("{", StringComparison.Ordinal) ? FromJson(text) : FromText(text);
        }

        private static List<string> FromJson(string text)
        {
            var root = new JavaScriptSerializer().DeserializeObject(text) as IDictionary<string, object>;
            if (root == null) throw new InvalidDataException("The most-wanted list is not a JSON object.");
            var ranked = new List<KeyValuePair<int, string>>();
            foreach (var item in root)
            {
                int rank;
                var value = Convert.ToString(item.Value, CultureInfo.InvariantCulture);
                if (int.TryParse(item.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out rank)
                    && !string.IsNullOrWhiteSpace(value))
                    ranked.Add(new KeyValuePair<int, string>(rank, value.Trim()));
            }
            return ranked.OrderBy(r => r.Key).Select(r => r.Value).Distinct(StringComparer.Ordinal).Take(MaxCountries).ToList();
        }

        private static List<string> FromText(string text)
        {
            var countries = new List<string>();
            foreach (var raw in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                var parts = line.Split(new[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                int rank;
                var country = parts.Length > 1 && int.TryParse(parts[0].TrimEnd('.'), NumberStyles.Integer, CultureInfo.InvariantCulture, out rank)
                    ? parts[1] : parts[0];
                if (!countries.Contains(country)) countries.Add(country);
                if (countries.Count == MaxCountries) break;
            }
            return countries;
        }
    }
}
