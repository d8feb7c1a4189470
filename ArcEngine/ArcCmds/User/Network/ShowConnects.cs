/*
 * Answers a request for this node's cluster connections with a header line followed by one line
 * per link. Exec collects the ArcConnects entries whose Io reports IsConnected and sorts them by
 * Call. ProcessConnect then appends each formatted line to cmd.Tx.Msg, and a Publisher sends the
 * accumulated reply to the requester. An exception is logged with the requester's call rather than
 * being reported back.
 */
using System;
using System.Collections.Generic;
using log4net;
using ArcEngine;
using ArcEngine.ArcObjs;
using ArcEngine.ArcCmds;
using System.Reflection;

namespace ArcEngine.ArcCmds.User.Network
{
    public sealed class ShowConnects : IArcCmd
    {
        #region Methods

        /// <summary>
        /// The logger is named after the declaring type, which is found through reflection.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                cmd.Tx.DistroType = DistroType.ToRequester;
                cmd.Tx.Msg.Add("Cluster Connections:");

                // Disconnected entries are dropped before sorting, so they never appear in the
                // listing.
                var lst = new List<ArcConnect>();
                foreach (var sPs in cmd.Requester.Om.ThisNode.ArcConnects)
                {
                    if (sPs.Value.Io.IsConnected)
                    {
                        lst.Add(sPs.Value);
                    }
                }
                // The sort uses string CompareTo on Call, so the order follows culture-aware
                // string comparison rather than ordinal order.
                lst.Sort(
                    delegate(ArcConnect node1, ArcConnect node2) { return node1.Call.CompareTo(node2.Call); });
                lst.ForEach(node => ProcessConnect(cmd, node));

                var p = new ArcEngine.ArcCmds.Publish.Publisher();
                p.Process(cmd);
            }
            catch (Exception ex)
            {
                // If an exception is thrown before the Publisher runs, this method publishes
                // nothing and only logs; a null cmd is logged as "(unknown)".
                _log.Error("SHOW/CONNECTS failed: call=" + (cmd == null ? "(unknown)" : cmd.RequesterCallForLog), ex);
            }
        }

        private static void ProcessConnect(NodeUserCmd cmd, ArcConnect connect)
        {
            String line = String.Empty;
            line = connect.Call;
            // Pads the call to 15 characters so the states line up in a column; for example,
            // "K1ABC" gains ten spaces before the state name is appended.
            line = line.PadRight(15);
            line += connect.ConnectState.ToString();
            cmd.Tx.Msg.Add(line);
        }
        #endregion
    }
}
