/*
 * Sets or clears one slot in the requester's Macros array, chosen by the one-digit fourth word.
 * With exactly four words the slot is emptied. With more, the text from the fifth word on is cut
 * to 200 characters and stored. Both paths save the requester through the user cache's UpSert and
 * publish a confirmation to the requester. A bad slot word, too few words or any exception,
 * including one from indexing Macros, goes to OnError for the help.
 */
using System;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Station
{
    /// <summary>
    /// Four words with a one-digit slot clears that macro; more words set it.
    /// </summary>
    public sealed class SetStationMacros : IArcCmd
    {
        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Set Station Macro command: " + cmd.Rx.Msg);
            SetStationMacrosHelp showHelp = new SetStationMacrosHelp();
            showHelp.Exec(cmd);
        }

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                cmd.Tx.DistroType = DistroType.ToRequester;
                Publish.Publisher output = new Publish.Publisher();
                // The single-digit check limits the index to 0 to 9 before it is used as an array
                // index.
                if (cmd.Rx.Split.Length == 4 && cmd.Rx.Split[3].Length == 1 && UtilsNumeric.IsNumeric(cmd.Rx.Split[3]))
                {
                    int index = Convert.ToInt32(cmd.Rx.Split[3]);
                    cmd.Requester.Cfg.Station.Macros[index] = String.Empty;
                    cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                    cmd.Tx.Msg.Add($"Macro {index} cleared.");
                    output.Process(cmd);
                }
                else if (cmd.Rx.Split.Length > 4)
                {
                    // The slot is checked again because the first branch only covers four-word
                    // lines; a longer line whose fourth word is "x" or "12" goes to OnError.
                    if (cmd.Rx.Split[3].Length == 1 && UtilsNumeric.IsNumeric(cmd.Rx.Split[3]))
                    {
                        int index = Convert.ToInt32(cmd.Rx.Split[3]);
                        // The text after the slot word is stored, so a line ending "3 sh dx" puts
                        // "sh dx" in slot 3.
                        string macros = cmd.Rx.GetMsgEnd(4);
                        // Macro text is cut to at most 200 characters before it is stored.
                        if (macros.Length > 200)
                        {
                            // A 250-character text keeps its first 200 characters; 200 or fewer
                            // pass unchanged.
                            macros = macros.Substring(0, 200);
                        }

                        cmd.Requester.Cfg.Station.Macros[index] = macros;
                        cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);                        
                        cmd.Tx.Msg.Add($"Macro[{index}] set to: " + macros);
                        output.Process(cmd);
                    }
                    else
                    {
                        OnError(cmd);
                    }
                }
                else
                {
                    OnError(cmd);
                }
            }
            catch
            {
                // The bare catch also catches an out-of-range slot and reports it through the
                // help.
                OnError(cmd);
            }
        }
    }
}
