/*
 * Answers a user's request to see their DX settings by building a multi-line text reply from the
 * requester's Dx configuration and passing it to a Publisher. Exec checks the word count, then
 * appends count, filter, mode, output, beacon state and comment options in that fixed order,
 * because each helper adds its own line to the shared cmd.Tx.Msg list. A wrong word count or any
 * thrown exception goes to OnError instead, which adds an error line and runs the help command on
 * the same cmd.
 */
using ArcEngine.ArcCmds.Publish;
using ArcEngine.ArcObjs;
using ArcShared.ArcCfg;
using ArcShared.ArcUtils;
using System;

namespace ArcEngine.ArcCmds.User.Dx
{
    public sealed class ShowDxOptions : IArcCmd
    {
        /// <summary>
        /// Adds help text; ShowDxOptionsHelp publishes the reply.
        /// </summary>
        private static void OnError(NodeUserCmd cmd)
        {
            // The received text cmd.Rx.Msg is echoed back so the user sees which input was
            // rejected.
            cmd.Tx.Msg.Add("Error processing SHow Dx Options command: " + cmd.Rx.Msg);
            ShowDxOptionsHelp dxHelp = new ShowDxOptionsHelp();
            dxHelp.Exec(cmd);
        }

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                // Set before the word count is checked, so the error path also starts with the
                // reply addressed to the requester.
                cmd.Tx.DistroType = DistroType.ToRequester;
                // Exactly three words are accepted; any extra argument is treated as an error and
                // gets help.
                if (cmd.Rx.Split.Length == 3)
                {
                    cmd.Tx.Msg.Add("DX configuration options: ");
                    cmd.Tx.Msg.Add("   Count: " + cmd.Requester.Cfg.Dx.NmbrSpots.ToString());
                    // The filter is formatted by UtilsSql.DisplayDxFilterCommand rather than
                    // printed as stored.
                    cmd.Tx.Msg.Add("   Filter: " + UtilsSql.DisplayDxFilterCommand(cmd.Requester.Cfg.Dx.Filter));
                    ShowMode(cmd);
                    ShowOutput(cmd);
                    cmd.Tx.Msg.Add("   Beacon output: " + (cmd.Requester.Cfg.Dx.BeaconOutput ? "ON" : "OFF"));
                    ShowCommentOptions(cmd);

                    // Publishing comes last, after every line of the reply has been added to
                    // cmd.Tx.Msg.
                    Publisher pub = new Publisher();
                    pub.Process(cmd);
                }
                else
                {
                    OnError(cmd);
                }
            }
            catch (Exception)
            {
                // An exception from any step lands here, and the error text is appended after any
                // lines already added.
                OnError(cmd);
            }
        }

        private static void ShowOutput(NodeUserCmd cmd)
        {
            string msg = "   Output: ";

            // Each listed OutputType maps to a fixed uppercase label; for example, XML gives "
            // Output: XML".
            switch (cmd.Requester.Cfg.Dx.Output)
            {
                case OutputType.AR17:
                    msg += "AR17";
                    break;

                case OutputType.Off:
                    msg += "OFF";
                    break;

                case OutputType.On:
                    msg += "ON";
                    break;

                case OutputType.XML:
                    msg += "XML";
                    break;

                // An unlisted value leaves the label empty instead of failing.
                default:
                    break;
            }
            cmd.Tx.Msg.Add(msg);
        }

        private static void ShowMode(NodeUserCmd cmd)
        {
            string msg = "   Mode: ";

            // Each listed mode maps to an uppercase label; an unlisted value leaves the line as "
            // Mode: " with nothing after it.
            switch (cmd.Requester.Cfg.Dx.Mode)
            {
                case DxModeType.Open:
                    msg += "OPEN";
                    break;

                case DxModeType.Filter:
                    msg += "FILTER";
                    break;

                case DxModeType.Needs:
                    msg += "NEEDS";
                    break;

                case DxModeType.Debug:
                    msg += "DEBUG";
                    break;

                default:
                    break;
            }
            cmd.Tx.Msg.Add(msg);
        }

        /// <summary>
        /// Each enabled option is followed by a space, so the line ends in a trailing space; with
        /// none enabled only the label is shown.
        /// </summary>
        private static void ShowCommentOptions(NodeUserCmd cmd)
        {
            string msg = "   Comment Options: ";

            // The options always appear in the order of these checks, not in the order they were
            // set. For example, Lotw and Grid enabled give "   Comment Options: LOTW Grid ".
            if (cmd.Requester.Cfg.Dx.CommentExt.Lotw)
                msg += "LOTW ";

            if (cmd.Requester.Cfg.Dx.CommentExt.Cty)
                msg += "CTY ";

            if (cmd.Requester.Cfg.Dx.CommentExt.State)
                msg += "State ";

            if (cmd.Requester.Cfg.Dx.CommentExt.Loc)
                msg += "Loc ";

            if (cmd.Requester.Cfg.Dx.CommentExt.Section)
                msg += "Section ";

            if (cmd.Requester.Cfg.Dx.CommentExt.County)
                msg += "County ";

            if (cmd.Requester.Cfg.Dx.CommentExt.Grid)
                msg += "Grid ";

            if (cmd.Requester.Cfg.Dx.CommentExt.CqZone)
                msg += "CqZone ";

            if (cmd.Requester.Cfg.Dx.CommentExt.ItuZone)
                msg += "ItuZone ";

            if (cmd.Requester.Cfg.Dx.CommentExt.Name)
                msg += "Name ";

            if (cmd.Requester.Cfg.Dx.CommentExt.SkimmerQuality)
                msg += "SkimmerQuality ";

            if (cmd.Requester.Cfg.Dx.CommentExt.SpotterCty)
                msg += "SpotterCTY ";

            if (cmd.Requester.Cfg.Dx.CommentExt.SpotterState)
                msg += "SpotterState ";

            if (cmd.Requester.Cfg.Dx.CommentExt.SpotterLoc)
                msg += "SpotterLoc ";

            if (cmd.Requester.Cfg.Dx.CommentExt.SpotterCont)
                msg += "SpotterCont ";

            if (cmd.Requester.Cfg.Dx.CommentExt.Eos)
                msg += "EOS ";

            cmd.Tx.Msg.Add(msg);
        }

    }
}
