using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;
using log4net;
using System;
using System.Reflection;

namespace ArcEngine.ArcCmds.Node.Pc
{
    /// <summary>
    /// The init start is sent but not requested
    /// </summary>
    public sealed class InitStartPc38 : IArcCmd
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// This method logs and publishes an init start command from the remote cluster
        /// </summary>
        /// <param name="cmd">The protocol cmd obj</param>
        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                PrecisionTimer pt = new PrecisionTimer();
                pt.Start();

                pt.Stop();
                _log.Info(pt + cmd.Rx.Msg);

                Publisher publish = new Publish.Publisher();
                publish.Process(cmd);
            }
            catch (Exception ex)
            {
                _log.Warn(ex.Message);
            }
        }

        public static void Tx(NodeUserCmd cmd)
        {
            // The PC38 line ends in "~" and not a caret, and it is sent only to the requester.
            string pc38 = "PC38^" + cmd.Requester.Om.ThisNode.Call + "^~";
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add(pc38);
        }
    }
}
