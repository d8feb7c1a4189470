/*
 * Reads PC11 and PC61 node spot frames into the shared Dx spot. Exec and IsAcceptedDuplicate both
 * go through ReadSpot, which uses the Pc11SpotData already attached to the command when present
 * and otherwise splits the raw message itself. Pc11SpotData parses both frame kinds into an
 * immutable record and rewrites PC61 as an equivalent PC11 wire string. It builds an event key
 * from frequency, call, time, spotter and origin only when a frame passes the stricter checks.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ArcEngine.ArcCmds.Node.Pc;
using ArcEngine.ArcCmds.Publish;
using ArcInterfaces.Io;
using ArcShared;
using ArcShared.ArcUtils;
using ArcShared.ExtensionMethods;
using log4net;

namespace ArcEngine.ArcCmds.Dx
{
	public sealed class DxSpotPc11 : DxSpotBase, IArcCmd
	{
		private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Reads into a fresh instance, so no running command's Dx state is involved, then asks the
		/// base whether the spot counts as an accepted duplicate. Any exception answers false.
		/// </summary>
		internal static bool IsAcceptedDuplicate(NodeUserCmd cmd)
		{
			try
			{
				DxSpotPc11 spot = new DxSpotPc11();
				spot.ReadSpot(cmd);
				return spot.HasAcceptedDuplicate(cmd);
			}
			catch (Exception)
			{
				return false;
			}
		}

		private void ReadSpot(NodeUserCmd cmd)
		{
			// A pre-parsed frame wins; Date and Time are copied here because Populate fills only
			// the spot.
			var parsed = cmd.Pc11SpotData;
			if (parsed != null)
			{
				parsed.Populate(Dx, cmd);
				Date = parsed.Date;
				Time = parsed.Time;
				return;
			}

			// Fallback field order is 1 frequency, 2 call, 3 date, 4 time, 5 comment, 6 spotter, 7
			// origin node; a time of 1432Z becomes 14:32 for parsing.
			var msgArray = cmd.Rx.Msg.Split('^');
			Dx.Freq = Convert.ToSingle(msgArray[1], CultureInfo.InvariantCulture);
			Dx.Call = msgArray[2];
			Date = msgArray[3].Trim();
			Time = msgArray[4].Replace("Z", string.Empty);
			Dx.Dts = DateTime.Parse(Date + " " + Time.Substring(0, 2) + ":" + Time.Substring(2), CultureInfo.InvariantCulture);
			Dx.Comment = msgArray[5];
			Dx.Spotter = msgArray[6];
			if (cmd.Requester.Io.IoCfg.Port == 23659)
				Dx.Spotter += "-#"; // it is computer ... punch up the call
			Dx.SpotterNode = msgArray[7];
			Dx.Route = cmd.Requester.Call;
		}

		public void Exec(NodeUserCmd cmd)
		{
			try
			{
				var sw = new PrecisionTimer();
				sw.Start();

				if (System.Threading.Thread.CurrentThread.Name == null)
					System.Threading.Thread.CurrentThread.Name = "DxSpotPc11";

				ReadSpot(cmd);

				cmd.Tx.MsgType = MsgType.Dx;
				var result = ProcessSpot(cmd);
				sw.Stop();

				if (result)
				{
					_log.Info(sw + cmd.Requester.Call + "->" + cmd.Tx.Msg[0]);
					var pub = new Publisher();
					pub.Process(cmd);
				}
				else if (!Dx.IsDupe || cmd.Requester.Om.ArcServerCfg.AppLog.LogDxDupes)
				{
					_log.Warn(sw + cmd.Requester.Call + "->" + cmd.Tx.Msg[0]);
				}
			}
			catch (Exception e)
			{
				_log.Warn("Parsing exception - " + cmd.Rx.Msg + " - Culture - " +
						CultureInfo.CurrentCulture.Name + " - " + e.Message);
			}
		}
	}

	/// <summary>
	/// Immutable result of one parsed PC11 or PC61 frame. For PC11, SpotterIp and LegacyWire are
	/// always null. EventKey is null whenever the stricter checks fail.
	/// </summary>
	internal sealed class Pc11SpotData
	{
		internal readonly float Frequency;
		internal readonly string Call;
		internal readonly string Date;
		internal readonly string Time;
		internal readonly DateTime Timestamp;
		internal readonly string Comment;
		internal readonly string Spotter;
		internal readonly string Origin;
		internal readonly string EventKey;
		internal readonly string SpotterIp;
		internal readonly string LegacyWire;

		private Pc11SpotData(float frequency, string call, string date, string time, DateTime timestamp,
			string comment, string spotter, string origin, string eventKey, string spotterIp, string legacyWire)
		{
			Frequency = frequency;
			Call = call;
			Date = date;
			Time = time;
			Timestamp = timestamp;
			Comment = comment;
			Spotter = spotter;
			Origin = origin;
			EventKey = eventKey;
			SpotterIp = spotterIp;
			LegacyWire = legacyWire;
		}

		/// <summary>
		/// Copies the parsed fields into the spot and takes Route from the requester, adding -# for
		/// the same single port that ReadSpot checks; Date and Time are left to the caller.
		/// </summary>
		internal void Populate(global::ArcInterfaces.Spots.DxSpot spot, NodeUserCmd cmd)
		{
			spot.Freq = Frequency;
			spot.Call = Call;
			spot.Dts = Timestamp;
			spot.Comment = Comment;
			spot.Spotter = Spotter;
			if (cmd.Requester.Io.IoCfg.Port == 23659)
				spot.Spotter += "-#";
			spot.SpotterNode = Origin;
			spot.Route = cmd.Requester.Call;
		}

		internal static bool TryPc11(string wire, out Pc11SpotData parsed)
			=> TryPc11(wire, true, out parsed);

		internal static bool TryPc11(string wire, bool includeEventKey, out Pc11SpotData parsed)
		{
			parsed = null;
			if (wire == null)
				return false;

			try
			{
				var msgArray = wire.TrimEnd('~', '^').Split('^');
				if (msgArray.Length < 8 || msgArray[0] != "PC11")
					return false;

				DateTime exceptionalDate = default(DateTime);
				// The exact timestamp path applies only to 9-field frames whose date and time
				// match dd-MMM-yyyy HHmmZ. Other frames fall back to a looser DateTime.Parse of
				// the date plus HH:mm.
				var exceptionalTime = msgArray.Length == 9 &&
					DateTime.TryParseExact(msgArray[3] + " " + msgArray[4],
						"dd-MMM-yyyy HHmm'Z'",
						CultureInfo.InvariantCulture,
						DateTimeStyles.None,
						out exceptionalDate);

				var frequency = Convert.ToSingle(msgArray[1], CultureInfo.InvariantCulture);
				var date = msgArray[3].Trim();
				var time = msgArray[4].Replace("Z", string.Empty);
				var timestamp = exceptionalTime
					? exceptionalDate
					: DateTime.Parse(date + " " + time.Substring(0, 2) + ":" + time.Substring(2), CultureInfo.InvariantCulture);
				// An event key is attempted only for exact-time frames of at most 2048 characters,
				// and only when the caller asks; the one-argument overload always asks.
				parsed = new Pc11SpotData(frequency,
					msgArray[2],
					date,
					time,
					timestamp,
					msgArray[5],
					msgArray[6],
					msgArray[7],
					includeEventKey && wire.Length <= 2048 && exceptionalTime
						? EventKeyFor(msgArray, exceptionalDate)
						: null,
					null,
					null);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		internal static bool TryPc61(string wire, out Pc11SpotData parsed)
		{
			parsed = null;
			// Anything over 2048 characters, or holding a character outside printable ASCII from
			// space to tilde, is rejected before splitting.
			if (wire == null || wire.Length > 2048 || wire.Any(c => c < ' ' || c > '~'))
				return false;

			var fields = wire.TrimEnd('~', '^').Split('^');
			if (fields.Length != 10 || fields[0] != "PC61" || fields[8].Length > 64)
				return false;

			// Frequency must be digits with an optional point, positive and at most 100,000,000.
			// Call, spotter (with any -# removed) and origin must pass Pc92Frame.IsCall. The hop
			// field must be H plus one or two digits, such as H27.
			if (!double.TryParse(fields[1],
					NumberStyles.AllowDecimalPoint,
					CultureInfo.InvariantCulture,
					out var frequency) ||
				double.IsNaN(frequency) || double.IsInfinity(frequency) ||
				frequency <= 0 || frequency > 100_000_000 ||
				!Pc92Frame.IsCall(fields[2]) ||
				!Pc92Frame.IsCall(fields[6].EndsWith("-#", StringComparison.Ordinal) ? fields[6].Substring(0, fields[6].Length - 2) : fields[6]) ||
				!Pc92Frame.IsCall(fields[7]) ||
				!DateTime.TryParseExact(fields[3] + " " + fields[4],
					"dd-MMM-yyyy HHmm'Z'",
					CultureInfo.InvariantCulture,
					DateTimeStyles.None,
					out var timestamp) ||
				fields[9].Length < 2 || fields[9][0] != 'H' || fields[9].Length > 3 ||
				fields[9].Skip(1).Any(c => c < '0' || c > '9') ||
				!int.TryParse(fields[9].Substring(1), out _))
			{
				return false;
			}

			try
			{
				var frequencyFloat = Convert.ToSingle(fields[1], CultureInfo.InvariantCulture);
				var date = fields[3].Trim();
				var time = fields[4].Replace("Z", string.Empty);
				var wireHopCounter = fields[9];
				// Rewrites the frame as PC11 with the same fields 1 to 7, then the hop counter,
				// ending in ^~. Field 8 is left out.
				var legacyWire = "PC11" + "^" + string.Join("^", fields.Skip(1).Take(7)) +
					"^" + wireHopCounter + "^" + "~";
				var legacyFields = new[]
				{
					"PC11",
					fields[1],
					fields[2],
					fields[3],
					fields[4],
					fields[5],
					fields[6],
					fields[7],
					wireHopCounter
				};
				// Field 8 is kept as SpotterIp only if Pc9xMessage accepts it, and only then is an
				// event key built.
				var spotterIp = ArcEngine.ArcCmds.Node.Pc.Pc9xMessage.IsSpotterIp(fields[8]) ? fields[8] : null;
				parsed = new Pc11SpotData(frequencyFloat,
					fields[2],
					date,
					time,
					timestamp,
					fields[5],
					fields[6],
					fields[7],
					spotterIp == null ? null : EventKeyFor(legacyFields, timestamp),
					spotterIp,
					legacyWire);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Returns null unless the fields form a 9-field PC11 frame; otherwise it joins frequency,
		/// call, timestamp ticks, spotter and origin with '|'.
		/// </summary>
		private static string EventKeyFor(string[] fields, DateTime time)
		{
			if (fields.Length != 9 || fields[0] != "PC11")
				return null;

			var spotter = fields[6];
			if (spotter.EndsWith("-#", StringComparison.OrdinalIgnoreCase))
				return null;

			// A trailing numeric suffix is dropped, so N0CALL-2 and N0CALL give the same key; a
			// non-numeric suffix such as -P is kept.
			var hyphen = spotter.LastIndexOf('-');
			if (hyphen > 0 && hyphen < spotter.Length - 1 && spotter.Substring(hyphen + 1).All(char.IsDigit))
				spotter = spotter.Substring(0, hyphen);

			if (!decimal.TryParse(fields[1], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var frequency)
				|| frequency <= 0m || !Pc92Frame.IsCall(fields[2]) || !Pc92Frame.IsCall(spotter) || !Pc92Frame.IsCall(fields[7]))
			{
				return null;
			}

			// Decimal keeps the written scale, so 14025.0 stays 14025.0 in the key rather than
			// becoming 14025.
			return frequency.ToString(CultureInfo.InvariantCulture)
				+ '|' + fields[2] + '|' + time.Ticks.ToString(CultureInfo.InvariantCulture)
				+ '|' + spotter + '|' + fields[7];
		}
	}
}
