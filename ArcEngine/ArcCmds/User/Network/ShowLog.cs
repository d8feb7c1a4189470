/*
 * Answers SHOW LOG with up to 25 log records. With no argument it filters on the requester's own
 * call, and "*" means no filter. A bare callsign becomes call=CALL, and any other text goes
 * through the log cache's FormatSqlFilter. A filter that names the ipaddress column outside quoted
 * text is refused before it reaches the cache. ProcessLogData fetches the rows, formats each one
 * through FormatUserEntry and, for non-ARX clients, adds an id line before publishing. Any
 * exception goes to OnError, which adds an error line and the help text.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.User.Network
{
  [ArcReqInfo(0, ArcReqInfoAttribute.ArcDevice.Any, false, false, "ShowLogHelp")]
  public sealed class ShowLogHelp : IArcCmd
  {
    public void Exec(NodeUserCmd cmd)
    {
      cmd.Tx.DistroType = DistroType.ToRequester;
      cmd.Tx.Msg.Add("Help Show Log - Display the log");
      cmd.Tx.Msg.Add("    SHow LOg");
      cmd.Tx.Msg.Add("    SHow LOg N0CALL");
      cmd.Tx.Msg.Add("    (Type HElp/NETwork for more options)");

      var p = new Publisher();
      p.Process(cmd);
    }
  }

  [ArcReqInfo(0, ArcReqInfoAttribute.ArcDevice.Any, false, true, "ShowLog")]
  public sealed class ShowLog : IArcCmd
  {
    private static void OnError(NodeUserCmd cmd)
    {
      cmd.Tx.Msg.Add("Error processing Show Log command: " + cmd.Rx.Msg);
      var h = new ShowLogHelp();
      h.Exec(cmd);
    }
    public void Exec(NodeUserCmd cmd)
    {
      cmd.Tx.DistroType = DistroType.ToRequester;
      try
      {
        if (cmd.Rx.Split.Length == 2)
        {
          // Single quotes in the call are doubled so the value stays inside the SQL string
          // literal; for example, O'X becomes 'O''X'.
          ProcessLogData(cmd, "call='" + (cmd.Requester.Call ?? string.Empty).Replace("'", "''") + "'");
        }
        else
        {
          var data = cmd.Rx.GetMsgEnd(2);
          // The address check runs on the raw text before the callsign shortcut and
          // FormatSqlFilter, so no later path receives an ipaddress reference.
          if (ReferencesAddress(data))
          {
            cmd.Tx.Msg.Add("Connection addresses are available only in the local sysop UI. SHOW LOG supports callsign and event summaries.");
            new Publisher().Process(cmd);
            return;
          }
          // Only a lone "*", with optional surrounding spaces, means unfiltered.
          if (data.Trim() == "*")
          {
            ProcessLogData(cmd, string.Empty);
          }
          else
          {
            if (ArcShared.ArcUtils.UtilsCallsign.IsValidCallOrTelnetUserCall(data.ToUpper()))
            {
              // assume user typed a call instead of call=CALL
              data = "call=" + data;
            }
            var filt = cmd.Requester.Om.Caches.Log.FormatSqlFilter(data, true);
            // An empty filter is turned into an exception, so OnError reports it instead of the
            // query running unfiltered as it does for "*".
            if (string.IsNullOrWhiteSpace(filt))
            {
              throw new FormatException("Empty log filter.");
            }
            ProcessLogData(cmd, filt);
          }
        }
      }
      catch (Exception)
      {
        OnError(cmd);
      }
    }

    /// <summary>
    /// Write the log data out to the user parsing the returned log records...
    /// </summary>
    /// <param name="cmd"></param>
    /// <param name="sql"></param>
    private static void ProcessLogData(NodeUserCmd cmd, string sql)
    {
      // only issue <= 25 lines of log
      var rows = cmd.Requester.Om.Caches.Log.GetDataRow(sql,25);
      // There is no early return: with zero rows, this message is still followed by the id line
      // and published.
      if (rows.Length == 0)
      {
        cmd.Tx.Msg.Add("(no records found)");
      }
      var startRec = 0;
      // If the cache returns more than 25 rows, only the last 25 are shown; for example, with 30
      // rows the loop starts at index 5.
      if (rows.Length > 25)
      {
        startRec = rows.Length - 25;
      }
      for (var i = startRec; i < rows.Length; ++i)
      {
        // Each column cast throws if the value is DBNull or of another type, and the catch in Exec
        // then sends the command to OnError.
        var date = (DateTime)rows[i]["Dts"];
        var call = (string)rows[i]["Call"];
        var entry = (string)rows[i]["Event"];
        var device = (string)rows[i]["IoDevice"];

        cmd.Tx.Msg.Add(FormatUserEntry(date, call, entry, device));
      }

      // ARX clients are skipped; every other connect state gets the id line built from the
      // requester's call and this node's call.
      if (cmd.Requester.ConnectState != ArcInterfaces.ConnectStateType.ArxClient)
      {
        cmd.Tx.Msg.Add(ArcShared.ArcUtils.UtilsString.GetArcId(cmd.Requester.Call,
          cmd.Requester.Om.ThisNode.Call));
      }

      var p = new Publisher();
      p.Process(cmd);
    }


    internal static string FormatUserEntry(DateTime date, string call, string entry, string device)
    {
      // The invariant culture keeps English month abbreviations; the Z is a literal character, and
      // the value is not converted to UTC here.
      var strTime = date.ToString("dd-MMM-yyyy HHmmZ: ", CultureInfo.InvariantCulture);
      // The call is padded to 11 columns and the event to 14, followed by the device.
      return "   " + (strTime) + call.PadRight(11) + entry.PadRight(14) + device;
    }

    // True when the filter names the ipaddress column outside string literals.
    internal static bool ReferencesAddress(string filter)
    {
      // Builds a copy with quoted text removed; each quote becomes a space, so words on either
      // side stay separate.
      var unquoted = new StringBuilder();
      bool quoted = false;
      for (var i = 0; i < filter.Length; i++)
      {
        var ch = filter[i];
        if (ch == '\'')
        {
          // Inside a literal, a doubled quote is an escaped quote and is skipped, so 'a''b' stays
          // one literal.
          if (quoted && i + 1 < filter.Length && filter[i + 1] == '\'')
          {
            i++;
          }
          else
          {
            quoted = !quoted;
            unquoted.Append(' ');
          }
        }
        else if (!quoted)
        {
          unquoted.Append(ch);
        }
      }
      // Word boundaries match ipaddress as a whole word in any case, for example IpAddress=x, but
      // not ipaddress2 or call='ipaddress'.
      return Regex.IsMatch(unquoted.ToString(), @"\bipaddress\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
  }
}
