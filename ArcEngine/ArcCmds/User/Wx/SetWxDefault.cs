/*
 * Restores the requester's WX settings to their defaults (no filter, open mode, output on, ten
 * spots), then confirms the reset before showing the options.
 */
using ArcShared.ArcCfg;
using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.User.Wx;

#region SET WX DEFAULT
public sealed class SetWxDefault:IArcCmd
{
  public void Exec(NodeUserCmd cmd)
  {
    cmd.Tx.DistroType = DistroType.ToRequester;
    cmd.Requester.Cfg.Wx.Filter = string.Empty;
    cmd.Requester.Cfg.Wx.Mode = ModeType.Open;
    cmd.Requester.Cfg.Wx.Output = OutputType.On;
    cmd.Requester.Cfg.Wx.NmbrSpots = 10;
    // The user is stored only after all four fields are set.
    cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
    cmd.Tx.Msg.Add("WX configuration set to factory default settings.");

    // The options display publishes the reply.
    ShowWxOptions cmdShow = new ();
    cmdShow.Exec(cmd);
  }
}
#endregion
