/*
 * Receives an AR19 announcement or weather frame from a neighbouring node and copies its
 * caret-separated fields into the AnnWx spot. It then picks where the spot goes and hands it to
 * ProcessSpot; accepted spots are published and rejected ones logged. Any exception, such as one
 * from a frame with fewer than eight fields, is only logged with the raw text, and no reply is
 * added.
 */
using System;
using System.Reflection;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;
using log4net;
using static System.Reflection.MethodBase;

namespace ArcEngine.ArcCmds.AnnWx
{
    public sealed class AnnWxAr19 : AnnWxSpotBase, IArcCmd
    {
        private static readonly ILog _log = LogManager.GetLogger(GetCurrentMethod().DeclaringType);

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                var pt = new PrecisionTimer();
                pt.Start();

                // The field order matches what BuildPc12Ar19Str writes: index 0 is AR19, 1 is a
                // fixed 1, then come spotter, to, message, sysop flag, spotter node and wx flag.
                var splits = cmd.Rx.Msg.Split('^');
                AnnWx.Spotter = splits[2];
                AnnWx.To = splits[3];
                AnnWx.Msg = splits[4];
                AnnWx.SysopFlag = splits[5];
                AnnWx.SpotterNode = splits[6];
                AnnWx.WxFlag = splits[7];
                AnnWx.Dts = DateTime.UtcNow;

                // A sysop flag ending in .LST (in any case) marks To as a chat room. A public room
                // is checked before a private one, and a name that is neither leaves DistroType as
                // it was.
                if (AnnWx.SysopFlag.ToUpper().EndsWith(".LST"))
                {
                    if (cmd.Requester.Om.Caches.ChatRoomPub.IsChatRoom(AnnWx.To))
                    {
                        cmd.Tx.DistroType = DistroType.ToPubChatRoom;
                        cmd.Tx.To = AnnWx.To;
                    }
                    else if (cmd.Requester.Om.Caches.ChatRoomPvt.IsChatRoom(AnnWx.To))
                    {
                        cmd.Tx.DistroType = DistroType.ToPvtChatRoom;
                        cmd.Tx.To = AnnWx.To;
                    }
                }
                else
                {
                    cmd.Tx.DistroType = DistroType.ToAll;
                }
                // The route starts as the sending neighbour's call, and ProcessSpot puts this
                // node's call in front of it.
                AnnWx.Route = cmd.Requester.Call;
                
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
                _log.Warn("Parsing exception  - " + cmd.Rx.Msg + "- " + ex.Message);
            }
        }
    }
}
