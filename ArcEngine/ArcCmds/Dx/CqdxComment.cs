using System;
using System.Globalization;

namespace ArcEngine.ArcCmds.Dx
{
    /// <summary>
    /// A #CQDX comment that holds only an HHmmZ UTC time is normalized to an empty
    /// comment; every other channel/comment is unchanged.
    /// </summary>
    internal static class CqdxComment
    {
        internal static string Normalize(string channel, string comment, string utc)
        {
            // Only a five-character "HHmmZ" on #CQDX is a candidate; utc is not used.
            if (!string.Equals(channel, "#CQDX", StringComparison.OrdinalIgnoreCase) || comment == null || comment.Length != 5 || comment[4] != 'Z')
            {
                return comment;
            }
            DateTime parsed;
            // Example: "1437Z" becomes empty; "2560Z" fails HHmm parsing and is kept as is.
            return DateTime.TryParseExact(comment.Substring(0, 4), "HHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) ? string.Empty : comment;
        }
    }
}
