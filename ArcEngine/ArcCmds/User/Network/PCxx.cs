/*
 * Rejects PCxx node commands that arrive on a user port. It tells the requester, signs them out
 * with a UTC logout time, refreshes the user cache and disconnects. It then writes an error log
 * entry naming the caller for the sysop and publishes whatever is in cmd.Tx.
 */
using ArcEngine.ArcCmds.Publish;
using log4net;
using System;
using System.Reflection;

namespace ArcEngine.ArcCmds.User.Network
{

  [ArcReqInfo(0, ArcReqInfoAttribute.ArcDevice.Any, false, true, "PCxx")]
  public sealed class PCxx : IArcCmd
  {
    private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    public void Exec(NodeUserCmd cmd)
    {
      // An exception at any step skips the remaining steps, including the log entry, and is
      // swallowed by the empty catch.
      try
      {
        cmd.Tx.DistroType = DistroType.ToRequester;
        cmd.Requester.Send("PCxx Node commands are not allowed on this user port. Disconnecting");
        cmd.Requester.SignedIn = false;
        cmd.Requester.Cfg.LogoutDateTime = DateTime.UtcNow;
        cmd.Requester.UpdateUserCache();
        cmd.Requester.Disconnect();
        // notify sysop
        _log.Error("PCxx command received on a user port from " + cmd.Requester.Call + " -  Disconnecting.");
        var pub = new Publisher();
        pub.Process(cmd);
      }
      catch (Exception)
      {
      }
    }
  }
}
