/*
 * Sends a WCY message to a user whose WCY output is on; without WCY settings, nothing is sent.
 */
using ArcEngine.ArcObjs;

namespace ArcEngine.ArcCmds.Publish;

using ArcShared.ArcCfg;

static class PublishWcy {
  internal static void SendToTelnetUser(ArcConnect user, NodeUserCmd cmd) {
    if(user.Cfg.Wcy is not null && user.Cfg.Wcy.Output == OutputType.On) {
      user.Send(cmd.Tx.Msg);
    }
  }
}
