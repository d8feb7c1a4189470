using System;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;
using log4net;

namespace ArcEngine.ArcCmds.WwvWcy
{
    /// <summary>
    /// The run the WWV and WCY report commands share.
    /// </summary>
    internal static class ReportCmd
    {
        /// <summary>
        /// read fills the report (a bad message throws and is logged), process validates and stores
        /// it; a good report is published, a rejected one is logged unless isDupe says the cache
        /// already held it.
        /// </summary>
        internal static void Exec(NodeUserCmd cmd, ILog log, Action read, Func<NodeUserCmd, bool> process, Func<bool> isDupe)
        {
            try
            {
                var pt = new PrecisionTimer();
                pt.Start();

                read();
                var good = process(cmd);
                pt.Stop();

                if (good)
                {
                    log.Info(pt + cmd.Requester.Call + "->" + cmd.Tx.Msg[0]);
                    new Publisher().Process(cmd);
                }
                else if (!isDupe())
                {
                    log.Warn(pt + cmd.Requester.Call + "->" + cmd.Tx.Msg[0]);
                }
            }
            catch (Exception ex)
            {
                log.Warn("Parsing exception - " + cmd.Rx.Msg + " - " + ex.Message);
            }
        }
    }
}
