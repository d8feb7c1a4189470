
/*
 * Publishes the usage for the WWV options display to the requester and notes that the count and
 * output forms are aliases of it. The options command's error path depends on this class to send
 * its reply.
 */
namespace ArcEngine.ArcCmds.User.Wwv
{
    /// <summary>
    /// Provides help information for the "Show WWV Options" command.
    /// </summary>
    public sealed class ShowWwvOptionsHelp : IArcCmd
    {
        /// <inheritdoc />
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Help Show WWV Options - Shows the WWV configuration options. Examples:");
            cmd.Tx.Msg.Add("    SHow WWv Options");
            cmd.Tx.Msg.Add("    show/wwv/options");
            cmd.Tx.Msg.Add("    SHOW WWV COUNT and SHOW WWV OUTPUT are aliases of this display.");
            cmd.Tx.Msg.Add("    (Type HElp/WWv for more options)");
            Publish.Publisher output = new Publish.Publisher();
            output.Process(cmd);
        }
    }
}
