/*
 * Pulls the signal report, speed and mode out of a skimmer comment, and for FT4/FT8 also the grid,
 * CQ or DE, and the transmit offset. It returns null when the text fits none of the expected
 * shapes. FT comments must match one of two anchored patterns as a whole. Other comments need a dB
 * report and, unless they start with RTTY, a WPM speed.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ArcEngine.ArcCmds.Dx
{
    /// <summary>
    /// Decode fields derived from skimmer spot comments.
    /// </summary>
    internal sealed class SkimmerCommentDat
    {
        /// <summary>
        /// The number must follow the start or whitespace and be followed by whitespace and then dB
        /// as a word; it has up to three digits and an optional sign.
        /// </summary>
        static readonly Regex Snr = new Regex(@"(?<!\S)([+-]?\d{1,3})\s+dB\b",
            RegexOptions.CultureInvariant);
        static readonly Regex Speed = new Regex(@"(?<!\S)(\d{1,3})\s+WPM\b",
            RegexOptions.CultureInvariant);
        static readonly Regex Ft = new Regex(
            @"^(?<mode>FT[48])\s+(?<db>[+-]?\d{1,3})\s+dB(?:\s+(?<grid>\S+))?\s+" +
            @"(?<kind>CQ|DE)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// This is the offset form, such as FT8 -12 dB 1234Hz CQ FN42, where the grid follows CQ or
        /// DE and must be two A-R letters and two digits.
        /// </summary>
        static readonly Regex FtOffset = new Regex(
            @"^(?<mode>FT[48])\s+(?<db>[+-]?\d{1,3})\s+dB\s+(?<offset>\d+)Hz\s+" +
            @"(?<kind>CQ|DE)(?:\s+(?<grid>[A-R]{2}\d{2}))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        internal int? TXOffset { get; set; }
        internal string Grid {get;set;}
        internal bool Cq { get; set; }
        /// <summary>
        /// Mode is stored uppercased, so this exact comparison matches input in any case.
        /// </summary>
        internal bool IsFt {get { return Mode=="FT4" || Mode=="FT8"; }}
        internal int Db { get; set; }
        internal int Wpm { get; set; }
        internal string Mode { get; set; }

        internal SkimmerCommentDat(int db, int wpm)
        {
            Db = db;
            Wpm = wpm;
            Mode = "CW";
        }

        /// <summary>
        /// Derives dB and optional WPM from comment text (word boundaries only, no arbitrary substring).
        /// </summary>
        internal static SkimmerCommentDat GetSkimmerData(string comment)
        {
            if (string.IsNullOrEmpty(comment))
            {
                return null;
            }
            var trimmed = comment.TrimStart();
            if (Regex.IsMatch(trimmed, @"^FT[48]\b",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                var offsetMatch = FtOffset.Match(trimmed);
                int? txOffset = null;
                if (offsetMatch.Success)
                {
                    int parsedOffset;
                    // NumberStyles.None accepts digits only, and an offset too large for int gives
                    // null.
                    if (!int.TryParse(offsetMatch.Groups["offset"].Value, NumberStyles.None,
                            CultureInfo.InvariantCulture, out parsedOffset))
                    {
                        return null;
                    }
                    txOffset = parsedOffset;
                }
                else if (Regex.IsMatch(trimmed, @"\bHz\b|\S+Hz\b",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                {
                    // A Hz token that did not fit the offset form means a malformed comment, so it
                    // is rejected instead of falling back to the plain pattern.
                    return null;
                }
                var ft = (offsetMatch.Success ? offsetMatch : Ft.Match(trimmed));
                if (!ft.Success)
                {
                    return null;
                }
                var grid = ft.Groups["grid"].Value.ToUpperInvariant();
                // The plain pattern accepts any word as the grid, as in FT8 -5 dB xyz CQ; anything
                // that is not two A-R letters and two digits becomes empty.
                if (!Regex.IsMatch(grid, @"^[A-R]{2}\d{2}$", RegexOptions.CultureInvariant))
                {
                    grid = string.Empty;
                }
                return new SkimmerCommentDat(int.Parse(ft.Groups["db"].Value,
                    CultureInfo.InvariantCulture), 0) {
                    Mode = ft.Groups["mode"].Value.ToUpperInvariant(), Grid = grid,
                    Cq = ft.Groups["kind"].Value.Equals("CQ", StringComparison.OrdinalIgnoreCase),
                    TXOffset = txOffset
                };
            }
            // RTTY is matched case-sensitively at the start, while Snr and Speed scan the
            // untrimmed comment.
            var isRtty = Regex.IsMatch(trimmed, @"^RTTY\b", RegexOptions.CultureInvariant);
            var snrMatch = Snr.Match(comment);
            var speedMatch = Speed.Match(comment);
            if (!snrMatch.Success || (!isRtty && !speedMatch.Success))
            {
                return null;
            }
            var snr = int.Parse(snrMatch.Groups[1].Value);
            var wpm = !isRtty && speedMatch.Success ? int.Parse(speedMatch.Groups[1].Value) : 0;
            // Three digits allow values up to 999, so this keeps dB within -255..255 and WPM at
            // most 255. For example, CW 23 dB 28 WPM gives Db 23 and Wpm 28, and RTTY 15 dB gives
            // Wpm 0.
            if (snr < -255 || snr > 255 || wpm > 255)
            {
                return null;
            }
            return new SkimmerCommentDat(snr, wpm) { Mode = isRtty ? "RTTY" : "CW" };
        }
    }
}
