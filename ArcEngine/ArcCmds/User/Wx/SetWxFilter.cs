/*
 * Handles SET WX FILTER. With no filter text it clears the requester's WX filter. Otherwise the
 * raw text must pass FilterPreparation.TryPrepareCommand against the WX table's columns and then
 * the WX cache's IsValidFilter before it is saved as Wx.Filter and shown back. A rejection at
 * either step leaves the stored filter as it was.
 */
using System;
using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.User.Wx;

#region SET WX FILTER
public sealed class SetWxFilter:IArcCmd
{
  #region PRIVATE
  private static void OnError(NodeUserCmd cmd)
  {
    cmd.Tx.Msg.Add("Error processing Set Wx Filter command: " + cmd.Rx.Msg);
    var helpCmd = new SetWxFilterHelp();
    helpCmd.Exec(cmd);
  }
  #endregion

  public void Exec(NodeUserCmd cmd)
  {
    cmd.Tx.DistroType = DistroType.ToRequester;
    Publisher publisher = new ();
    try
    {
      // Exactly three tokens, "Set Wx Filter", means clear, and the empty filter is saved.
      if (cmd.Rx.Split.Length == 3)
      {
        cmd.Requester.Cfg.Wx.Filter = string.Empty;
        cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
        cmd.Tx.Msg.Add("WX filter cleared.");
        publisher.Process(cmd);
      }
      else if (cmd.Rx.Split.Length >= 3)
      {
        // Takes the raw text from token 3 on. On success, cmdMsgSql holds the prepared where
        // clause and operatorNormalized tells whether operators such as && were rewritten.
        if (!ArcEngine.ArcCaches.FilterPreparation.TryPrepareCommand(
                cmd.Requester.Om.Caches.Wx.DataSet.Tables[0],
                cmd.Rx.GetRawMsgEnd(3),
                cmd.Requester.Call,
                ArcShared.ArcUtils.SqlFilterType.WhereClause,
                out var cmdMsgSql,
                out var filterError,
                out var operatorNormalized))
        {
          cmd.Tx.Msg.Add("WX filter rejected: " + filterError);
          cmd.Tx.Msg.Add("Your previous WX filter is unchanged. Example: SpotterCont=NA.");
          publisher.Process(cmd);
          return;
        }
        if (cmd.Requester.Om.Caches.Wx.IsValidFilter(cmdMsgSql))
        {
          cmd.Requester.Cfg.Wx.Filter = cmdMsgSql;
          cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
          cmd.Tx.Msg.Add("WX filter set to: " + ArcShared.ArcUtils.UtilsSql.DisplaySqlFilter(cmdMsgSql));
          if (operatorNormalized) { cmd.Tx.Msg.Add("Operator spelling corrected and saved (&&/||/==/!= -> AND/OR/=/<>)."); }
        }
        else
        {
          cmd.Tx.Msg.Add("WX filter rejected - did not pass filter validation test. Rejected filter: " + cmdMsgSql);
        }
        publisher.Process(cmd);
      }
      else
      {
        OnError(cmd);
      }
    }
    catch (Exception)
    {
      OnError(cmd);
    }
  }
}
#endregion
