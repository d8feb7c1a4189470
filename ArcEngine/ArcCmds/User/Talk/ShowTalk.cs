/*
 * Lists stored talk messages addressed to the requester. Exec turns optional arguments into a
 * count, a display mode and a user filter, then joins that filter with a To match on the call
 * without SSID. OutputTalkSpots fetches the rows, rechecks the To field, keeps the last nmbrSpots
 * rows and formats each one. Failures go to OnError, whose help text publishes the error.
 */
using System;
using System.Data;
using System.Globalization;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Talk;

#region SHOW TALK
public sealed class ShowTalk:IArcCmd
{

  #region PRIVATE
  private static void OnError(NodeUserCmd cmd)
  {
    cmd.Tx.Msg.Add("Error processing Set Dx Count command: " + cmd.Rx.Msg);
    var helpCmd = new ShowTalkHelp();
    helpCmd.Exec(cmd);
  }

  public void Exec(NodeUserCmd cmd)
  {
    try
    {
      var displayType = DisplayType.Playback;
      var nmbrSpots = cmd.Requester.Cfg.Talk.NmbrSpots;
      // This clause is always ANDed in, so a user filter can only narrow the result.
      var toSql = "To like '%" + cmd.Requester.NoSsidCall + "%'";
      var userSql = string.Empty;

      if (cmd.Rx.Split.Length >= 3)
      {
        userSql = cmd.Rx.GetMsgEnd(2) ?? string.Empty;
      }

      if (userSql.Length > 0)
      {
        var split = userSql.Split(' ');
        if (split.Length > 0)
        {
          // A leading number overrides the saved count and its text is stripped from the filter.
          // For "20 #", the count becomes 20 and the filter text " #".
          if (UtilsNumeric.IsNumeric(split[0]))
          {
            nmbrSpots = Convert.ToInt32(split[0]);
            userSql = userSql.Replace(split[0], string.Empty);
          }
        }
      }

      // A '#' anywhere switches to route output and is removed from the filter.
      if (userSql.IndexOf("#", StringComparison.Ordinal) > -1)
      {
        displayType = DisplayType.Route;
        userSql = userSql.Replace("#", string.Empty);
      }

      var cmdMsgSql = userSql.Trim().Length > 0 ? "(" + userSql + ") AND " + toSql : toSql;

      OutputTalkSpots(cmd, cmdMsgSql, nmbrSpots, displayType);
      Publisher publisher = new ();
      publisher.Process(cmd);
    }
    catch (Exception)
    {
      OnError(cmd);
    }
  }

  private static void OutputTalkSpots(NodeUserCmd cmd, string cmdMsgSql, int nmbrSpots, DisplayType displayType)
  {
    var j = 0;

    var rows = cmd.Requester.Om.Caches.Talk.GetDataRow(cmdMsgSql, nmbrSpots);
    if (rows != null)
    {
      var call = cmd.Requester.NoSsidCall;
      // After the query, rows whose To field does not contain the call, ignoring case, are
      // dropped.
      rows = Array.FindAll(rows, r => IsAddressedTo(r, call));
    }
    if (rows == null || rows.Length == 0)
    {
      cmd.Tx.Msg.Add("(no talk records found)");
      return;
    }

    // Only the last nmbrSpots rows are shown. With 30 rows and a count of 20, output starts at
    // index 10.
    if (rows.Length > nmbrSpots)
    {
      j = rows.Length - nmbrSpots;
    }

    for (var i = j; i < rows.Length; i++)
    {
      switch (displayType)
      {
        case DisplayType.Playback:
          cmd.Tx.Msg.Add(GetTalkSpot(rows[i]));
          break;
        case DisplayType.Route:
          cmd.Tx.Msg.Add(GetRouteFormat(rows[i]));
          break;
      }
    }
  }

  private static bool IsAddressedTo(DataRow row, string call)
  {
    var to = row["To"]?.ToString() ?? string.Empty;
    return to.IndexOf(call, StringComparison.OrdinalIgnoreCase) > -1;
  }

  private static string GetTalkSpot(DataRow row)
  {
    // The time is padded to 13 columns and the spotter to column 25, so the message columns line
    // up.
    var line = ((DateTime)row["Dts"]).ToString("dd-MMM HHmmZ", CultureInfo.InvariantCulture).PadRight(13);
    line += row["Spotter"];
    line = line.PadRight(25);
    line += row["Msg"];

    return line;
  }

  private static string GetRouteFormat(DataRow row)
  {
    // Dots in Route become '<', so "A.B.C" shows as "A<B<C".
    return ((DateTime)row["Dts"]).ToString("dd-MMM-yyyy HHmmZ", CultureInfo.InvariantCulture) + " de " + row["Spotter"] + " Route: " + row["Route"].ToString()?.Replace(".", "<");
  }


  #endregion PRIVATE

  private enum DisplayType
  {
    Playback,
    Route
  }
}
#endregion
