/*
 * Receives a PC12 announcement or weather frame from a neighbouring node and loads its fields into
 * the AnnWx spot. It always targets everyone and runs ProcessSpot; accepted spots are published
 * and rejected ones logged. A malformed frame that throws, for example one with too few fields, is
 * logged as a warning and produces no reply.
 */
using System;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;
using log4net;
using System.Reflection;
using static System.Reflection.MethodBase;

namespace ArcEngine.ArcCmds.AnnWx
{
    sealed class AnnWxPc12 : AnnWxSpotBase, IArcCmd
    {
        private static readonly ILog _log = LogManager.GetLogger(GetCurrentMethod().DeclaringType);

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                var pt = new PrecisionTimer();
                pt.Start();

                // The indices follow the PC12 layout built by BuildPc12Ar19Str: PC12, spotter, to,
                // message, sysop flag, spotter node, wx flag. The trailing hop field is not read.
                var splits = cmd.Rx.Msg.Split('^');

                AnnWx.Spotter = splits[1];
                AnnWx.To = splits[2];
                AnnWx.Msg = splits[3];
                AnnWx.SysopFlag = splits[4];
                AnnWx.SpotterNode = splits[5];
                AnnWx.WxFlag = splits[6];
                AnnWx.Dts = DateTime.UtcNow;
                AnnWx.Route = cmd.Requester.Call;
                // The spot goes to all regardless of To, unlike the AR19 path, which can target
                // chat rooms.
                cmd.Tx.DistroType = DistroType.ToAll;                
                
                var good = ProcessSpot(cmd);
                pt.Stop();

                if (good)
                {
                    _log.Info(pt + cmd.Requester.Call + "->" + cmd.Tx.Msg[0]);
                    var p = new Publisher();
                    p.Process(cmd);
                }
                else if (!AnnWx.IsDupe || cmd.Requester.Om.ArcServerCfg.AppLog.LogAnnWxDupes)
                {
                    _log.Warn(pt + cmd.Requester.Call + "->" + cmd.Tx.Msg[0]);    
                }
                
            }
            catch (Exception ex)
            {
                _log.Warn("Parsing exception - " + cmd.Rx.Msg + " - " + ex.Message);
            }
        }
    }
}
