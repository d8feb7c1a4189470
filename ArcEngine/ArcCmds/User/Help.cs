/*
 * Builds the fixed top-level HELP reply and publishes it. The reply lists the topic areas,
 * explains the abbreviated command spelling and points to per-topic help. The command's arguments
 * are never read, so every HELP input gets the same text.
 */
using System;
using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.User;

#region HELP
public sealed class Help:IArcCmd
{
  public void Exec(NodeUserCmd cmd)
  {
    // Delivery is set to the requester before any lines are queued.
    cmd.Tx.DistroType = DistroType.ToRequester;
    cmd.Tx.Msg.Add("HELP - Help can be found on the following general topics:");
    
    cmd.Tx.Msg.Add("    Announce  - Announcements, TALK/CHAT messages and related options");
    cmd.Tx.Msg.Add("    DX        - Send a DX spot, display DX spots or set DX spot options");
    cmd.Tx.Msg.Add("    Network   - Display information about the cluster network");
    cmd.Tx.Msg.Add("    Operating - Callsign lookups, QSL info and heading functions");
    cmd.Tx.Msg.Add("    Station   - Set your station info or display others");
    cmd.Tx.Msg.Add("    WX        - Make weather announcements, display weather and set options");
    cmd.Tx.Msg.Add("    WWV       - Display WWV information and set options");
    cmd.Tx.Msg.Add("    WCY       - Display hourly WCY solar information and set options");
    
    cmd.Tx.Msg.Add("    Note: Shortcuts are displayed for all commands in capitals (lower case");
    cmd.Tx.Msg.Add("          letters are optional),  EX: SHow Announce can be sent as:  Sh A");
    
    cmd.Tx.Msg.Add("    Project and documentation information: https://cluster-docs.example");
    cmd.Tx.Msg.Add("    (Type HELP and command for more details,  EX: Help DX or Help Operating)");

    // The lines only sit in cmd.Tx.Msg until Publisher.Process runs on this cmd.
    var pub = new Publisher();
    pub.Process(cmd);
  }
}
#endregion
