/*
 * Turns one telnet or RBN-style 'DX de' line into a DxSpot. Header splits it into spotter,
 * frequency, call and remainder, and Tail cuts the HHmmZ time off the end, leaving the comment.
 * Spotter length, skimmer base call, skimmer FT8/FT4 comments, frequency and time are then
 * checked, and the time is anchored to the receive date.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using ArcEngine.ArcCmds.Node.Pc;
using ArcInterfaces.Spots;

namespace ArcEngine.ArcCmds.Dx
{
	/// <summary>
	/// Parser for telnet/RBN DX lines; tolerates a leading "AR99 " prefix.
	/// </summary>
	public static class TelnetSpotParser
	{
		public const int MaxSpotterLength = 33;

		private static readonly Regex Header = new Regex(
			@"^DX de (?<spotter>[^:\s]+):\s*(?<freq>\d+(?:\.\d+)?)\s+(?<call>\S+)\s+(?<rest>.*)$",
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

		/// <summary>
		/// Matches a 4-digit time plus Z at the end, optionally followed by one token that is not
		/// itself a time, so 'CQ 1432Z JO01' yields 1432.
		/// </summary>
		private static readonly Regex Tail = new Regex(
			@"(?<!\S)(?<time>\d{4})Z(?:\s+(?!\d{4}Z(?:\s|$))\S+)?\s*$",
			RegexOptions.CultureInvariant);

		private static readonly Regex UnsupportedMode = new Regex(
			@"^(?:FT8|FT4)\b",
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

		/// <summary>
		/// Spotters ending in -# may be up to 33 characters and others up to 28; a null or empty
		/// spotter fails.
		/// </summary>
		public static bool IsSpotterLengthAllowed(string spotter)
		{
			return !string.IsNullOrEmpty(spotter) &&
				spotter.Length <= (spotter.EndsWith("-#", StringComparison.Ordinal)
					? MaxSpotterLength : 28);
		}

		/// <summary>
		/// Parses a telnet line into a DxSpot. The line may have its literal "AR99 " prefix already stripped
		/// (or may still carry it -- this parser tolerates either form).
		/// Returns false and populates a null spot for anything that is not a valid spot line.
		/// </summary>
		public static bool TryParse(string line, DateTime receivedUtc, out DxSpot spot, out string time)
			=> TryParse(line, receivedUtc, out spot, out time, out _, out _);

		internal static bool TryParse(string line, DateTime receivedUtc, out DxSpot spot, out string time,
			out SkimmerCommentDat skimmerData, out string normalizedSpotter)
		{
			spot = null;
			time = null;
			skimmerData = null;
			normalizedSpotter = null;

			if (line == null)
				return false;

			if (line.StartsWith("AR99 ", StringComparison.OrdinalIgnoreCase))
				line = line.Substring(5);

			var headerMatch = Header.Match(line);
			if (!headerMatch.Success)
				return false;

			var spotter = headerMatch.Groups["spotter"].Value;
			if (!IsSpotterLengthAllowed(spotter))
				return false;
			string normalized = null;
			// A spotter containing # must reduce to a skimmer base call or the line is rejected;
			// that base call is returned as normalizedSpotter.
			if (spotter.IndexOf('#') >= 0 &&
				!ArcShared.ArcUtils.UtilsCallsign.TryGetSkimmerBaseCall(spotter, out normalized))
				return false;
			if (spotter.IndexOf('#') >= 0)
				normalizedSpotter = normalized;

			var rest = headerMatch.Groups["rest"].Value;
			var tailMatch = Tail.Match(rest);
			if (!tailMatch.Success)
				return false;

			var comment = rest.Substring(0, tailMatch.Index).TrimEnd();
			var skimmer = spotter.EndsWith("-#", StringComparison.Ordinal);
			if (skimmer)
				skimmerData = SkimmerCommentDat.GetSkimmerData(comment);
			// Skimmer comments starting with FT8 or FT4 are dropped unless skimmer data could be
			// read from them.
			if (skimmer && UnsupportedMode.IsMatch(comment.TrimStart()) && skimmerData == null)
				return false;

			if (!float.TryParse(headerMatch.Groups["freq"].Value, NumberStyles.Float,
					CultureInfo.InvariantCulture, out var freq) || freq <= 0 || float.IsInfinity(freq))
				return false;

			var timeText = tailMatch.Groups["time"].Value;
			if (!DateTime.TryParseExact(timeText, "HHmm", CultureInfo.InvariantCulture,
					DateTimeStyles.None, out var utcTime))
				return false;

			// The HHmm is placed on the receive date and moved back a day if it lands more than 5
			// minutes ahead, so 2359Z received at 00:02 becomes the previous day's 23:59.
			var timestamp = receivedUtc.Date
				.AddHours(utcTime.Hour)
				.AddMinutes(utcTime.Minute);
			if (timestamp > receivedUtc.AddMinutes(5))
				timestamp = timestamp.AddDays(-1);

			spot = new DxSpot
			{
				Spotter = spotter,
				Freq = freq,
				Call = headerMatch.Groups["call"].Value,
				Comment = comment,
				Dts = timestamp,
				Skimmer = skimmer,
			};
			time = timeText;
			return true;
		}
	}
}
