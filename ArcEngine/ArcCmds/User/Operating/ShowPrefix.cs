/*
 * Holds the prefix lookup commands and their help classes. ShowPrefix and ShowPrefixCalls both
 * need at least three tokens. Each upper-cases the text returned by GetMsgEnd and asks the Cty
 * cache for its prefix entry. ShowPrefix prints country, Cty, continent, zones, time offset and
 * coordinates, while ShowPrefixCalls prints a single header line. Too few tokens or an exception
 * leads to the class's OnError, which adds an error line, runs the paired help class and then
 * calls Publisher again.
 */
using System;
using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.User.Operating
{
    public sealed class ShowPrefixHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("SEt Dx COUnt - Sets the default number of displayed spots. Examples:");
            cmd.Tx.Msg.Add("    Set Dx Count 50");
            cmd.Tx.Msg.Add("    Set/Dx/Count 25");
            cmd.Tx.Msg.Add("    SE D Cou 10");
            var pc = new Publisher();
            pc.Process(cmd);
        }
    }

    public sealed class ShowPrefix : IArcCmd
    {
        /// <summary>
        /// The error line and help text share cmd.Tx.Msg. Publisher.Process is called inside the
        /// help's Exec and then once more here.
        /// </summary>
        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Set Dx Count command: " + cmd.Rx.Msg);
            var help = new ShowPrefixHelp();
            help.Exec(cmd);
            var publish = new Publisher();
            publish.Process(cmd);
        }

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                // Check for correct command length
                if (cmd.Rx.Split.Length >= 3)
                {
                    string call = cmd.Rx.GetMsgEnd(2);
                    // ToUpper follows the current culture's casing rules.
                    var cti = cmd.Requester.Om.Caches.Cty.CtyInfoFromCall(call.ToUpper());
                    // A call with no matching entry gets no output, no publish and no error, since
                    // OnError is only reached for short commands or exceptions.
                    if (cti != null)
                    {
                        cmd.Tx.Msg.Add("   Prefix information for: " + cti.Country + "      Cty: " + cti.Cty);
                        cmd.Tx.Msg.Add("   Continent: " + cti.Continent + "      CQ Zone: " + cti.CqZone + "      ITU Zone: " + cti.ItuZone + "      Time Offset: " + cti.TimeOffset);
                        cmd.Tx.Msg.Add("   Latitude: " + cti.Latitude + "      Longitude: " + cti.Longitude);
                        var publish = new Publisher();
                        publish.Process(cmd);
                    }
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

    /// <summary>
    /// Same text and flow as ShowPrefixHelp.
    /// </summary>
    public sealed class ShowPrefixCallsHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("SEt Dx COUnt - Sets the default number of displayed spots. Examples:");
            cmd.Tx.Msg.Add("    Set Dx Count 50");
            cmd.Tx.Msg.Add("    Set/Dx/Count 25");
            cmd.Tx.Msg.Add("    SE D Cou 10");
            var pc = new Publisher();
            pc.Process(cmd);
        }
    }

    /// <summary>
    /// Declared without IArcCmd, unlike the other three classes in this file.
    /// </summary>
    public sealed class ShowPrefixCalls
    {
        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Set Dx Count command: " + cmd.Rx.Msg);
            var help = new ShowPrefixCallsHelp();
            help.Exec(cmd);
            var publish = new Publisher();
            publish.Process(cmd);
        }

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                // Check for correct command length
                if (cmd.Rx.Split.Length >= 3)
                {
                    // Reads the tail from one position later than ShowPrefix does, with the same
                    // length check of three or more tokens.
                    string call = cmd.Rx.GetMsgEnd(3);
                    var cti = cmd.Requester.Om.Caches.Cty.CtyInfoFromCall(call.ToUpper());
                    if (cti != null)
                    {
                        cmd.Tx.Msg.Add("Prefix calls for: " + cti.Country + "   Cty: " + cti.Cty);
                        var publish = new Publisher();
                        publish.Process(cmd);
                    }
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
}
