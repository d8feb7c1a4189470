using System;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;
using log4net;
using System.Reflection;

namespace ArcEngine.ArcCmds.Node.Pc
{
    public sealed class PcxxNetCmdQueue : IArcCmd
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                // The command is only queued here. Any failure is logged and not passed up.
                cmd.Requester.Om.Caches.PcxxCmdQueue.AddCmd(cmd);
            }
            catch (Exception ex)
            {
                _log.Warn(cmd.Requester.Call + "->" + cmd.Rx.Msg + " - " + ex.Message);
            }
        }
    }
    public sealed class InitTurnaroundPc20 : IArcCmd
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Remote node is ready to receive node, user info. Send this node's info.
        /// </summary>
        /// <param name="cmd">The cmd obj</param>
        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                _log.Info("[0.00001] " + cmd.Requester.Call + "->" + cmd.Rx.Msg);

                var pcxxNodeUser = new PcxxNodeUser();
                pcxxNodeUser.BuildAndSend(cmd);
                InitCompletePc22.Send(cmd);

                cmd.Tx.DistroType = DistroType.ToNode;
                var publish = new Publisher();
                publish.Process(cmd);
            }
            catch (Exception ex)
            {
                _log.Warn(ex.Message);
            }
        }
    }
    public sealed class InitCompletePc22 : IArcCmd
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// On receiving the remote end of init message, we want some time to clear before we publish anything.
        /// If we don't clear, the remote node will receive our user info update before we've finished sending our own initialization info.
        /// </summary>
        /// <param name="cmd">The cmd obj</param>
        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                // This blocks the handling thread for 30 seconds before the completion is logged.
                System.Threading.Thread.Sleep(30000);
                _log.Info("[0.00000] " + cmd.Requester.Call + "->" + cmd.Rx.Msg + " - Remote initialization complete with " + cmd.Requester.Call);
            }
            catch (Exception ex)
            {
                _log.Warn(ex.Message);
            }
        }

        public static void Send(NodeUserCmd cmd)
        {
            string cmdstr = "PC22^";
            cmd.Tx.Msg.Add(cmdstr);
            if (cmd.Requester.Om.ArcServerCfg.PcxxCfg.LogOutboundNodeUser)
            {
                _log.Info("[0.00000] " + cmd.Requester.Call + "<-" + cmdstr);
            }
        }
    }
}
