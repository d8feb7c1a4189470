/*
 * Lists the requester's WX settings (count, display form of the stored filter, mode and output)
 * and publishes them to the requester. Any argument beyond the three command tokens, or any
 * exception while building the lines, produces an error line followed by the options help.
 */
using System;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcCfg;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Wx;

/// <summary>
///     Provider for the Show Count WX command.
/// </summary>
public sealed class ShowWxOptions : IArcCmd
{
    /// <summary>
    ///     Reports a command error and shows the help text.
    /// </summary>
    /// <param name="cmd">Command and user object.</param>
    private static void OnError(NodeUserCmd cmd)
    {
        cmd.Tx.Msg.Add("Error processing Show WX Options command: " + cmd.Rx.Msg);
        var replyObj = new ShowWxOptionsHelp();
        replyObj.Exec(cmd);
    }

    /// <summary>
    ///     This is the interface method for all commands.
    /// </summary>
    /// <param name="cmd">Command and user object.</param>
    public void Exec(NodeUserCmd cmd)
    {
        try
        {
            // Three tokens is the bare SHOW/WX/OPTIONS form; extra text is treated as an error.
            if (cmd.Rx.Split.Length == 3)
            {
                cmd.Tx.DistroType = DistroType.ToRequester;
                cmd.Tx.Msg.Add("WX configuration options: ");
                cmd.Tx.Msg.Add("   Count: " + cmd.Requester.Cfg.Wx.NmbrSpots);
                // The stored filter is shown through UtilsSql.DisplaySqlFilter rather than as raw
                // text.
                cmd.Tx.Msg.Add("   Filter: " + UtilsSql.DisplaySqlFilter(cmd.Requester.Cfg.Wx.Filter));
                ShowMode(cmd);
                ShowWxOutput(cmd);

                var publisher = new Publisher();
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

    /// <summary>
    /// A value other than Off or On leaves the label with nothing after it.
    /// </summary>
    private static void ShowWxOutput(NodeUserCmd cmd)
    {
        var strOutput = "   Output: ";
        switch (cmd.Requester.Cfg.Wx.Output)
        {
            case OutputType.Off:
                strOutput += "OFF";
                break;
            case OutputType.On:
                strOutput += "ON";
                break;
        }

        cmd.Tx.Msg.Add(strOutput);
    }

    /// <summary>
    /// Mode names mirror the words SET/WX/MODE accepts; an unmatched mode prints a bare label.
    /// </summary>
    private static void ShowMode(NodeUserCmd cmd)
    {
        var str = "   Mode: ";
        switch (cmd.Requester.Cfg.Wx.Mode)
        {
            case ModeType.Open:
                str += "OPEN";
                break;
            case ModeType.Filter:
                str += "FILTER";
                break;
            case ModeType.Debug:
                str += "DEBUG";
                break;
        }

        cmd.Tx.Msg.Add(str);
    }
}
