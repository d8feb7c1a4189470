using ArcEngine.ArcObjs;

namespace ArcEngine.ArcCmds.Publish {
  using static ArcShared.ArcCfg;
  using static Globals;

  sealed class PublishWwv {
    public static void SendToTelnetUser(ArcConnect user, NodeUserCmd cmd)
    {
      if(user.Cfg.Wwv.Output == OutputType.None) {
        return;
      }

      // Only text output delivers anything; other outputs send nothing.
      if(user.Cfg.Wwv.Output == OutputType.Text) {
        user.Send(cmd.Tx.Msg);
      }
    }
  }
}
