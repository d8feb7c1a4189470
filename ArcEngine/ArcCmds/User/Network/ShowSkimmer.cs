/*
 * Lists per-server skimmer statistics from the SkimmerCt1boh cache, ordered by ascending QSY
 * percentage and framed by the same column header above and below. Each entry renders its own row
 * through its ToString. Requesters that are not telnet users also receive an arc id line. The
 * reply is then published, and any exception is only logged.
 */
using System;
using System.Collections.Generic;
using log4net;
using ArcEngine;
using ArcEngine.ArcCaches;
using ArcInterfaces;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Network
{
    public sealed class ShowSkimmer : IArcCmd
    {
        #region Methods

        /// <summary>
        /// This logger is named by a fixed string rather than by the type.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger("ShowSkimmer");

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                cmd.Tx.DistroType = DistroType.ToRequester;
                cmd.Tx.Msg.Add("Skimmer Configuration based on N0ALGO algorithms:");
                cmd.Tx.Msg.Add(" Call      FreqQSY%  TotCnt   ?Cnt  ValidCnt  QsyCnt BustCnt");

                var list = new List<SkimmerServerData>();
                // The loop walks an array built from the cache dictionary rather than the
                // dictionary itself.
                foreach (var keyPair in cmd.Requester.Om.Caches.SkimmerCt1boh.SkimmerServerDataCache.Dictionary.ToArray())
                {
                    list.Add(keyPair.Value);
                }

                // The list is sorted in ascending order, so servers with the lowest QSY percentage
                // come first.
                list.Sort(delegate(SkimmerServerData left, SkimmerServerData right) { return left.GetQsyPercentage().CompareTo(right.GetQsyPercentage()); });

                foreach (SkimmerServerData skimmerData in list)
                {
                    cmd.Tx.Msg.Add(skimmerData.ToString());
                }

                // Repeating the header at the bottom keeps the column labels in view after a long
                // listing.
                cmd.Tx.Msg.Add(" Call      FreqQSY%  TotCnt   ?Cnt  ValidCnt  QsyCnt BustCnt");

                //add arc id to request if connected to non-user instance (call+ssid)
                if (cmd.Requester.ConnectState != ConnectStateType.TelnetUser)
                {
                    cmd.Tx.Msg.Add(UtilsString.GetArcId(cmd.Requester.Call, cmd.Requester.Om.ThisNode.Call));
                }

                var p = new ArcEngine.ArcCmds.Publish.Publisher();
                p.Process(cmd);
            }
            catch (Exception ex)
            {
                // The failure is logged only; the requester gets no error line from this handler.
                Log.Error("SHOW/SKIMMER failed: call=" + (cmd == null ? "(unknown)" : cmd.RequesterCallForLog), ex);
            }
        }

        #endregion
    }
}
