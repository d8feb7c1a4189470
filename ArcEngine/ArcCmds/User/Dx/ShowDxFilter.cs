/*
 * Shows a DX filter: either the requester's own or a read-only view of another callsign's. Exec
 * works out where a callsign argument would sit in the typed text. If one is there, it hands off
 * to SavedDxFilters in show mode. Otherwise it runs ShowDxOptions as though the user had typed SH
 * DX OP. Errors echo the typed text followed by the help.
 */
using System;
using ArcEngine.ArcCmds.Publish;
using ArcInterfaces;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Dx
{
    public sealed class ShowDxFilterHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("SHOW DX FILTER [callsign[-ssid]] - Show a copy-ready SET DX FILTER expression.");
            cmd.Tx.Msg.Add("Without a callsign, shows your DX options. Another callsign is a read-only view of its current filter.");
            cmd.Tx.Msg.Add("Callsigns with different SSIDs have separate profiles. No profile is created or changed by viewing it.");
            cmd.Tx.Msg.Add("LIST DX FILTERS [callsign[-ssid]] shows saved names and expressions; copy an expression to SET your own filter.");
            cmd.Tx.Msg.Add("Exact frequency and contest expansions are shown in shorter copy-ready syntax; filtering behavior is unchanged.");
            cmd.Tx.Msg.Add("To pause flowing spots: SET DX OUTPUT OFF. When done: SET DX OUTPUT ON.");
            new Publisher().Process(cmd);
        }
    }

    public sealed class ShowDxFilter : IArcCmd
    {
        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Show Filter command: " + cmd.Rx.Msg);
            new ShowDxFilterHelp().Exec(cmd);
        }

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                // Splitting on both spaces and slashes lets SH/DX/FILTER and SH DX FILTER tokenize
                // alike. A null message becomes an empty array.
                string[] tokens = (cmd.Rx.Msg ?? "").Split(new[] { ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
                // SH DX FILTER W1AW splits into SH, DX, FILTER, W1AW, so a second word starting
                // with D puts the callsign at index 3. In a form without that word, such as SH
                // FILTER W1AW, the callsign is at index 2.
                int splitIndex = tokens.Length > 1 && tokens[1].StartsWith("D", StringComparison.OrdinalIgnoreCase) ? 3 : 2;
                if (!string.IsNullOrWhiteSpace(SavedDxFilters.Argument(cmd.Rx.Msg, splitIndex)))
                {
                    SavedDxFilters.Execute(cmd, "show", splitIndex);
                    return;
                }

                var handler = new ShowDxOptions();
                string typedMsg = cmd.Rx.Msg;
                try
                {
                    // The message is replaced with a fixed SH DX OP request for ShowDxOptions. The
                    // finally block restores it before the outer catch runs, so OnError reports
                    // what the user actually typed.
                    cmd.Rx.Msg = "SH DX OP";
                    handler.Exec(cmd);
                }
                finally
                {
                    cmd.Rx.Msg = typedMsg;
                }
            }
            catch (Exception)
            {
                OnError(cmd);
            }
        }
    }
} // End namespace
