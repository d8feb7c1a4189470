/*
 * Writes the fixed usage text for the show-connects command into the reply and publishes it at
 * once, addressed only to the person who asked.
 */
using ArcEngine;
using ArcEngine.ArcCmds;
using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.User.Network
{
    public sealed class ShowConnectsHelp : IArcCmd
    {
        #region Methods

        public void Exec(NodeUserCmd cmd)
        {
            // Setting ToRequester before publishing keeps the help text from going anywhere but
            // the asker.
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Help Show Connects - Display this node's active socket connections.");
            cmd.Tx.Msg.Add("    SHow CONNects");
            cmd.Tx.Msg.Add("    SHow/CONNects");
            cmd.Tx.Msg.Add("    Lists each connected peer, feed or user and its connection state.");
            cmd.Tx.Msg.Add("    (Type HElp/NETwork for more options)");
            var p = new ArcEngine.ArcCmds.Publish.Publisher();
            p.Process(cmd);
        }

        #endregion
    }
}
