/*
 * Help text for the performance command: four lines are queued for the requester only and then
 * handed to Publisher for delivery.
 */
using System;
using System.Diagnostics;
using ArcEngine.ArcCmds.Publish;
using ArcShared;
 
namespace ArcEngine.ArcCmds.User.Operating 
{ 
    public sealed class ShowPerformanceHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd) 
        { 
            // Set before any line is added, so the reply is addressed to the requester alone.
            cmd.Tx.DistroType = DistroType.ToRequester; 
            cmd.Tx.Msg.Add("Help Show Performance - Display this node process's current performance summary."); 
            cmd.Tx.Msg.Add("    SHow Performance"); 
            cmd.Tx.Msg.Add("    Values are a point-in-time node diagnostic, not network-wide measurements."); 
            cmd.Tx.Msg.Add("    (Type HElp/Operating for more operating options)"); 
            new Publisher().Process(cmd); 
        } 
    } 
}
