/*
 * Clears the requester's screen by publishing a fixed block of blank lines, with ClearHelp
 * supplying the usage text; both only fill cmd.Tx and hand it to a new Publisher.
 */
using ArcEngine.ArcCmds.Publish;
using System;

namespace ArcEngine.ArcCmds.User.Network
{
  #region commands

  [ArcReqInfo(0, ArcReqInfoAttribute.ArcDevice.Any, false, false, "ClearHelp")]
  public sealed class ClearHelp : IArcCmd
  {
    public void Exec(NodeUserCmd cmd)
    {
      cmd.Tx.DistroType = DistroType.ToRequester;
      cmd.Tx.Msg.Add("Help Clear - Clear the screen. Example:");
      cmd.Tx.Msg.Add("    CLEAR");
      cmd.Tx.Msg.Add("    (Type HElp/NETwork for more options)");

      var p = new Publisher();
      p.Process(cmd);
    }
  }

  [ArcReqInfo(0, ArcReqInfoAttribute.ArcDevice.Any, false, true, "Clear")]
  public sealed class Clear : IArcCmd
  {
    public void Exec(NodeUserCmd cmd)
    {
      cmd.Tx.DistroType = DistroType.ToRequester;
      // The count is fixed at 25 lines of one space each, and the command reads no arguments.
      for (var i = 0; i < 25; i++)
      {
        cmd.Tx.Msg.Add(" ");
      }
      var p = new Publisher();
      p.Process(cmd);
    }
  }
  #endregion
}
