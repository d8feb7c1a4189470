/*
 * Handles a received spot command by deserializing the message into Dx, deriving invariant Time
 * and Date strings from its timestamp, and running ProcessSpot. A processed spot is logged at info
 * level with elapsed time and passed to a Publisher. A rejected spot is logged as a warning,
 * unless it is a duplicate and dupe logging is off. Any exception is caught and logged rather than
 * rethrown.
 */
using ArcShared;
using ArcShared.ArcUtils;
using ArcShared.ExtensionMethods;
using log4net;
using System;
using System.Globalization;
using System.Reflection;
using System.Threading;

namespace ArcEngine.ArcCmds.Dx
{
    public sealed class DxSpotArx : DxSpotBase, IArcCmd
    {
        #region local vars
        static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                var timer = new ArcShared.ArcUtils.PrecisionTimer();
                timer.Start();
                if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = "DxSpotArx";
                Dx.DeserializeNode(cmd.Rx.Msg);
                // Invariant culture keeps the output the same on every thread culture, so a 14:05
                // timestamp always gives "1405".
                Time = Dx.Dts.ToString("HHmm", CultureInfo.InvariantCulture);
                Date = Dx.Dts.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);
                cmd.Tx.MsgType = MsgType.Dx;
                var processed = ProcessSpot(cmd);
                timer.Stop();
                if (processed)
                {
                    _log.Info((timer + cmd.Requester.Call + "->" + cmd.Tx.Msg[0]));
                    var pub = new ArcEngine.ArcCmds.Publish.Publisher();
                    pub.Process(cmd);
                }
                else
                {
                    // Duplicates return silently only when the server's AppLog config turns off
                    // dupe logging; every other rejection reaches the warning.
                    if (Dx.IsDupe && !cmd.Requester.Om.ArcServerCfg.AppLog.LogDxDupes) return;
                    _log.Warn((timer + cmd.Requester.Call + "->" + cmd.Tx.Msg[0]));
                }
            }
            catch (Exception ex)
            {
                _log.Warn("Parsing exception - " + cmd.Rx.Msg + " - Culture - " + CultureInfo.CurrentCulture.Name + " - " + ex.Message);
            }
        }
    }
}
