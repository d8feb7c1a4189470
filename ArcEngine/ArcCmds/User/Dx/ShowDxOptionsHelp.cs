/*
 * Answers the SHOW DX OPTIONS help request with fixed example lines for the requester and hands
 * them to Publisher; only text is produced, and no settings are read or changed.
 */
using ArcEngine.ArcCmds.Publish;
using ArcEngine.ArcObjs;

namespace ArcEngine.ArcCmds.User.Dx
{
    public sealed class ShowDxOptionsHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;

            cmd.Tx.Msg.Add("Help Show DX Options - Shows the DX configuration options. Examples:");
            cmd.Tx.Msg.Add("    SHow Dx Options");
            cmd.Tx.Msg.Add("    SHow/Dx/Options");
            cmd.Tx.Msg.Add("    SHOW DX COUNT/FILTER/MODE/OUTPUT/EXTENSION are aliases of this display.");
            cmd.Tx.Msg.Add("    Shows the active filter, beacon output and comment-extension choices.");
            cmd.Tx.Msg.Add("    (Type HElp/Dx for more options)");
            Publisher pub = new Publisher();
            pub.Process(cmd);
        }
    }
}
