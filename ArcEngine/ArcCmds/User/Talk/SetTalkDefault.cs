/*
 * Restores the requester's talk settings to their defaults, saves the user to the cache, and
 * replies with a confirmation followed by the options listing.
 */
using ArcShared.ArcCfg;
using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.User.Talk;

#region SET TALK DEFAULT
public sealed class SetTalkDefault:IArcCmd
{
  public void Exec(NodeUserCmd cmd)
  {
    // Set first so that the reply built below goes only to the requester.
    cmd.Tx.DistroType = DistroType.ToRequester;
    cmd.Requester.Cfg.Talk.Output = OutputType.On;
    cmd.Requester.Cfg.Talk.NmbrSpots = 10;
    cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
    cmd.Tx.Msg.Add("Talk configuration set to factory default settings.");

    ShowTalkOptions cmdShow = new ();
    cmdShow.Exec(cmd);

    Publisher publisher = new ();
    publisher.Process(cmd);
  }
}
#endregion
