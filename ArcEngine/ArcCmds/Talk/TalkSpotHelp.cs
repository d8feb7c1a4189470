/*
 * Answers a DX help request: it sets the distribution to the requester, adds four help lines, and
 * publishes them through a new Publisher.
 */
using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.Talk {

  sealed class TalkSpotHelp: IArcCmd {
    public void Exec(NodeUserCmd cmd) 
    {
      cmd.Tx.DistroType = DistroType.ToRequester;
      cmd.Tx.Msg.Add("DX - Send a DX spot with optional comment. Examples:");
      cmd.Tx.Msg.Add("    DX V73AQ 14088.8");
      cmd.Tx.Msg.Add("    DX KX6OI 28025.5 Listening up");
      cmd.Tx.Msg.Add("    (Type HElp DX for more options)");
      var pub = new Publisher();
      pub.Process(cmd);
    }
  }
}
