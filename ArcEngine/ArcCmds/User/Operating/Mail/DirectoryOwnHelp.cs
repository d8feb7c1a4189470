/*
 * Writes a fixed four-line usage text for the requester only and publishes it; DirectoryOwn's
 * OnError runs it after its error line.
 */
using ArcEngine;
using ArcEngine.ArcCmds;
using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.User.Operating.Mail
{
    public sealed class DirectoryOwnHelp : IArcCmd
    {
        #region Methods

        public void Exec(NodeUserCmd cmd)
        {
            // ToRequester limits delivery of this text to the asker.
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("SEt Dx COUnt - Sets the default number of displayed spots. Examples:");
            cmd.Tx.Msg.Add("    Set Dx Count 50");
            cmd.Tx.Msg.Add("    Set/Dx/Count 25");
            cmd.Tx.Msg.Add("    SE D Cou 10");
            var p = new ArcEngine.ArcCmds.Publish.Publisher();
            p.Process(cmd);
        }

        #endregion
    }
}
