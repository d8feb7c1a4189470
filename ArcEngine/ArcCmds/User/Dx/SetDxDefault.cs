/*
 * Restores the requester's DX settings to fixed defaults and then shows the resulting options: an
 * empty filter, filter mode, output on, beacon output on, 20 spots, and every comment extension
 * off.
 */
using ArcShared;
using ArcShared.ArcCfg;

namespace ArcEngine.ArcCmds.User.Dx
{
  public sealed class SetDxDefault : IArcCmd
  {
    public void Exec(NodeUserCmd cmd)
    {
      // Resets every DX preference for the requester only and saves the profile with UpSert.
      cmd.Tx.DistroType                    = DistroType.ToRequester;
      // An empty string means no DX filter, the same value that SET DX FILTER with no expression
      // stores.
      cmd.Requester.Cfg.Dx.Filter          = string.Empty;
      cmd.Requester.Cfg.Dx.Mode            = DxModeType.Filter;
      cmd.Requester.Cfg.Dx.Output          = OutputType.On;
      cmd.Requester.Cfg.Dx.BeaconOutput    = true;
      cmd.Requester.Cfg.Dx.NmbrSpots       = 20;
      cmd.Requester.Cfg.Dx.CommentExt.Lotw     = false;
      cmd.Requester.Cfg.Dx.CommentExt.Cty      = false;
      cmd.Requester.Cfg.Dx.CommentExt.Section  = false;
      cmd.Requester.Cfg.Dx.CommentExt.County   = false;
      cmd.Requester.Cfg.Dx.CommentExt.ItuZone  = false;
      cmd.Requester.Cfg.Dx.CommentExt.CqZone   = false;
      cmd.Requester.Cfg.Dx.CommentExt.Name     = false;
      cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
      cmd.Tx.Msg.Add("DX configuration set to factory default settings.");
      // This method never publishes, so the confirmation line is left in the reply for
      // ShowDxOptions to extend.
      ShowDxOptions showDxOptions = new();
      showDxOptions.Exec(cmd);
    }
  }
}
