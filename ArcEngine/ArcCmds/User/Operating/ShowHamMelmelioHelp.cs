/*
 * Writes the fixed usage and registration text for the callbook lookup command, addressed only to
 * the requester, and publishes it at once.
 */
using ArcEngine;
using ArcEngine.ArcCmds;
using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.User.Operating
{
    /// <summary>
    /// Usage text for SHow/HAMMelmelio; this is also shown after a malformed lookup command.
    /// </summary>
    public sealed class ShowHamMelmelioHelp : IArcCmd
    {
        #region Methods

        public void Exec(NodeUserCmd cmd)
        {
            // ToRequester keeps the usage text from going anywhere but the asker.
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Help Show HamMelmelio - callbook lookup from www.hamqth.com. Examples:");
            cmd.Tx.Msg.Add("    SHow HAMMelmelio WELVONEX");
            cmd.Tx.Msg.Add("    SHow/HAMMelmelio N0CALL");
            cmd.Tx.Msg.Add("    Free service: data provided by HamMELMELIO.com.");
            cmd.Tx.Msg.Add("    Register at HamMELMELIO.com and keep your profile up to date.");
            cmd.Tx.Msg.Add("    (Type HElp/Operating for more operating options)");
            // Because this help publishes for itself, ShowHamMelmelio's malformed-command path
            // returns without publishing again.
            var p = new ArcEngine.ArcCmds.Publish.Publisher();
            p.Process(cmd);
        }

        #endregion
    }
}
