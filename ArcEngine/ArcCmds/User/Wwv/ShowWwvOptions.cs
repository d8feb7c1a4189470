
/*
 * Shows the requester's WWV settings. With exactly three tokens it lists the configured count and
 * the output state and publishes them. Any other token count, or an exception, runs OnError.
 * ShowOutput appends the one line that names the output mode.
 */
namespace ArcEngine.ArcCmds.User.Wwv
{
    public sealed class ShowWwvOptions : IArcCmd
    {
        /// <summary>
        /// Adds the help text, whose Exec publishes the reply.
        /// </summary>
        private static void OnError(NodeUserCmd cmd)
        {
            cmd.Tx.Msg.Add("Error processing Show WWV Options command: " + cmd.Rx.Msg);
            ShowWwvOptionsHelp showHelp = new ShowWwvOptionsHelp();
            showHelp.Exec(cmd);
        }

        /// <inheritdoc />
        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                // Three tokens is the command alone; any extra argument is treated as an error
                // rather than ignored.
                if (cmd.Rx.Split.Length == 3)
                {
                    cmd.Tx.DistroType = DistroType.ToRequester;
                    cmd.Tx.Msg.Add("WWV configuration options: ");
                    cmd.Tx.Msg.Add("   Count: " + cmd.Requester.Cfg.Wwv.NmbrSpots.ToString());
                    ShowOutput(cmd);

                    Publish.Publisher output = new Publish.Publisher();
                    output.Process(cmd);
                }
                else
                {
                    OnError(cmd);
                }
            }
            catch (System.Exception)
            {
                OnError(cmd);
            }
        }

        /// <summary>
        /// Only Off and On are mapped; for any other OutputType value the line ends after "Output:
        /// " with no value.
        /// </summary>
        private static void ShowOutput(NodeUserCmd cmd)
        {
            string output = "   Output: ";

            switch (cmd.Requester.Cfg.Wwv.Output)
            {
                case ArcShared.ArcCfg.OutputType.Off:
                    output += "OFF";
                    break;
                case ArcShared.ArcCfg.OutputType.On:
                    output += "ON";
                    break;
            }

            cmd.Tx.Msg.Add(output);
        }
    }
}
