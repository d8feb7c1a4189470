/*
 * Answers an incoming PC18 init from a peer. It marks the requester as a PCxx node and queues this
 * node's PC19 and PC16 lines, followed by a PC20, into cmd.Tx.Msg. It then publishes them to that
 * node in one Publisher call. GetPc18Cmd builds the outbound PC18 line.
 */
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;
using log4net;
using System;
using System.Reflection;

namespace ArcEngine.ArcCmds.Node.Pc
{
    public sealed class InitPc18 : IArcCmd
    {
        private static readonly ILog _log = LogManager.GetLogger
            (MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// This method processes a TCP/IP initialize message. This is both an interpretation of the generic incoming message (cmd.Rx.Msg) as well as the
        /// execution of the command
        /// </summary>
        /// <param name="cmd">The info cmd obj</param>
        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                PrecisionTimer pt = new PrecisionTimer();
                _log.Info(pt + cmd.Requester.Call + "->" + cmd.Rx.Msg);

                ProcessPc18(cmd);

                Publisher publish = new Publish.Publisher();
                publish.Process(cmd);
            }
            catch (Exception ex)
            {
                _log.Warn(ex.Message);
            }
        }

        private void ProcessPc18(NodeUserCmd cmd)
        {
            // Setting the distribution to ToNode here makes the Publisher in Exec send every
            // queued line back to the requesting node.
            cmd.Tx.DistroType = DistroType.ToNode;
            cmd.Requester.ConnectState = ArcInterfaces.ConnectStateType.PcxxNode;
            PcxxNodeUser pcxxNodeUser = new PcxxNodeUser();
            // BuildAndSend only appends lines to cmd.Tx.Msg, so the order on the wire is PC19
            // lines, then PC16 lines, then the PC20 added next. A passive ARC4 link adds no PC19
            // or PC16 lines.
            pcxxNodeUser.BuildAndSend(cmd);
            SendPc20InitTurnaround(cmd);
        }

        public static string GetPc18Cmd()
        {
            // Produces "PC18^AR-Cluster Version: " followed by the long version, then "^", the
            // legacy identity value and a closing "^".
            return "PC18^AR-Cluster Version: "
                + UtilsVersion.LongVersion + "^" + PcxxVersionIdentity.Legacy + "^";
        }

        /// <summary>
        /// PC20 is added after the node and user tables, so the peer receives it only once those
        /// tables are queued ahead of it.
        /// </summary>
        private static void SendPc20InitTurnaround(NodeUserCmd cmd)
        {
            var pt = new PrecisionTimer();
            pt.Start();
            string pc20Msg = "PC20^";
            cmd.Tx.Msg.Add(pc20Msg);
            pt.Stop();

            if (cmd.Requester.Om.ArcServerCfg.PcxxCfg.LogOutboundNodeUser)
            {
                _log.Info(pt + cmd.Requester.Call + "<-" + pc20Msg);
            }
        }
    }
}
