/*
 * Sends a WWV message to a user whose WWV output is on; every other output value sends nothing.
 */
using ArcEngine.ArcObjs;

namespace ArcEngine.ArcCmds.Publish {
  using ArcShared.ArcCfg;

  sealed class PublishWwv {
    public static void SendToTelnetUser(ArcConnect user, NodeUserCmd cmd)
    {
      if(user.Cfg.Wwv.Output == OutputType.Off) {
        return;
      }

      if(user.Cfg.Wwv.Output == OutputType.On) {
        user.Send(cmd.Tx.Msg);
      }
    }
  }
}
