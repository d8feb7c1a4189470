/*
 * Shows the requester's talk output as OFF or ON, where every value other than Off reads ON. A
 * token count other than three sends an error line plus the SET TALK OUTPUT help.
 */
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcCfg;

namespace ArcEngine.ArcCmds.User.Talk;

#region SHOW TALK OUTPUT
public sealed class ShowTalkOutput : IArcCmd
{
  public void Exec(NodeUserCmd cmd)
  {
    if (cmd.Rx.Split.Length != 3)
    {
      cmd.Tx.DistroType = DistroType.ToRequester;
      cmd.Tx.Msg.Add("Error processing Show Talk Output command.");
      new SetTalkOutputHelp().Exec(cmd);
      return;
    }
    cmd.Tx.DistroType = DistroType.ToRequester;
    cmd.Tx.Msg.Add("Talk output: " + (cmd.Requester.Cfg.Talk.Output == OutputType.Off ? "OFF" : "ON"));
    new Publisher().Process(cmd);
  }
}
#endregion
