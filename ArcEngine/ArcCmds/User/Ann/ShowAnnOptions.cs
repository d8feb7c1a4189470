/*
 * Reports the requester's announce settings back to that requester alone. When the received
 * command splits into exactly three words, Exec appends a header and the count, filter, mode,
 * output and wrap lines to the reply and hands it to a Publisher. Any other word count, or any
 * exception while building or publishing, instead appends an error line that echoes the received
 * text and runs the announce-options help on the same command object.
 */
using System;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Ann;

public sealed class ShowAnnOptions : IArcCmd
{
    static void OnError(NodeUserCmd cmd)
    {
        cmd.Tx.Msg.Add("Error processing Show Announce Options command: " + cmd.Rx.Msg);
        var showAnnOptionsHelp = new ShowAnnOptionsHelp();
        showAnnOptionsHelp.Exec(cmd);
    }

    public void Exec(NodeUserCmd cmd)
    {
        try
        {
            if (cmd.Rx.Split.Length == 3)
            {
                cmd.Tx.DistroType = DistroType.ToRequester;
                cmd.Tx.Msg.Add("Announce configuration options: ");
                cmd.Tx.Msg.Add("   Count: " + cmd.Requester.Cfg.Ann.NmbrSpots);
                cmd.Tx.Msg.Add("   Filter: " + UtilsSql.DisplaySqlFilter(cmd.Requester.Cfg.Ann.Filter));
                ShowMode(cmd);
                ShowOutput(cmd);
                ShowWrap(cmd);

                var publisher = new Publish.Publisher();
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

    static void ShowOutput(NodeUserCmd cmd)
    {
        // The switch has no default, so an output value other than Off or On adds no line at all;
        // ShowMode behaves the same way for values other than Open, Filter and Debug.
        switch (cmd.Requester.Cfg.Ann.Output)
        {
            case ArcShared.ArcCfg.OutputType.Off:
                cmd.Tx.Msg.Add("   Output: OFF");
                break;
            case ArcShared.ArcCfg.OutputType.On:
                cmd.Tx.Msg.Add("   Output: ON");
                break;
        }
    }

    static void ShowMode(NodeUserCmd cmd)
    {
        switch (cmd.Requester.Cfg.Ann.Mode)
        {
            case ArcShared.ArcCfg.ModeType.Open:
                cmd.Tx.Msg.Add("   Mode OPEN");
                break;
            case ArcShared.ArcCfg.ModeType.Filter:
                cmd.Tx.Msg.Add("   Mode FILTER");
                break;
            case ArcShared.ArcCfg.ModeType.Debug:
                cmd.Tx.Msg.Add("   Mode DEBUG");
                break;
        }
    }

    static void ShowWrap(NodeUserCmd cmd)
    {
        if (cmd.Requester.Cfg.Ann.Wrap)
            cmd.Tx.Msg.Add("   Wrap: ON");
        else
            cmd.Tx.Msg.Add("   Wrap: OFF");
    }
}
