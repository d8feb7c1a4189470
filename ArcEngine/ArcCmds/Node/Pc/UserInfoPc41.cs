/*
 * Handles incoming PC41 user-info lines. It rejects an exact repeat of the previous PC41, compared
 * with the hop removed, by prefixing "[Dupe]". It checks the field count, logs the line and
 * publishes it with ToNil distribution. None of the fields are stored.
 */
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;
using log4net;
using System;
using System.Reflection;

namespace ArcEngine.ArcCmds.Node.Pc
{
    public sealed class UserInfoPc41 : IArcCmd
    {
        private static readonly ILog _log = LogManager.GetLogger
            (MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Static, so it is shared by every connection, and only back-to-back repeats are detected.
        /// </summary>
        private static string _lastNoHoppPc41 = string.Empty;
        /// <summary>
        /// The user info cmd is placed in the cmd.Rx.Msg and this method processes it
        /// </summary>
        /// <param name="cmd">The cmd obj to be processed</param>
        public void Exec(NodeUserCmd cmd)
        {
            try
            {
                PrecisionTimer pt = new PrecisionTimer();
                pt.Start();
                // Nothing later in this class changes the distribution, so every PC41 is published
                // as ToNil.
                cmd.Tx.DistroType = DistroType.ToNil;

                ProcessPc41(cmd);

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

        private void ProcessPc41(NodeUserCmd cmd)
        {
            string nohopmsg = UtilsString.StripHop(cmd.Rx.Msg);
            if (nohopmsg == _lastNoHoppPc41)
            {
                // A duplicate skips the field-count check but is still logged and published by
                // Exec with its "[Dupe]" prefix.
                cmd.Rx.Msg = "[Dupe]" + cmd.Rx.Msg;
                return;
            }
            else
            {
                _lastNoHoppPc41 = nohopmsg;
            }
            // The count is taken on the raw line, hop included. "PC41^a^b^c^d^" gives 6 fields,
            // counting the empty one after the final '^'.
            string[] values = cmd.Rx.Msg.Split(new char[] { '^' });
            if (values.Length != 6)
            {
                // A wrong count is only logged. The line is still logged and published by Exec.
                _log.Error("Protocol error (Number of pieces) - " + cmd.Rx.Msg);
            }
        }
    }
}
