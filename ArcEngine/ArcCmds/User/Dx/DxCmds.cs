/*
 * Builds the fixed help text for the DX command family and sends it to the user who asked. Each
 * Exec routes the reply to the requester, appends its lines to cmd.Tx.Msg in display order, and
 * hands the whole command to a new Publisher. Neither class reads the incoming text, so any words
 * after HELP DX or HELP SET DX are ignored.
 */
using System;
using ArcEngine.ArcCmds.Publish;
using ArcInterfaces;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Dx
{
    /// <summary>
    /// Top-level DX help. It points to narrower topics such as HELP SET DX and HELP BEACON rather
    /// than explaining each option itself.
    /// </summary>
    internal sealed class DxHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            // Routing is set before any line is added and before publishing, so the reply goes to
            // the requester alone.
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Help DX - Send a DX spot, display DX spots or set DX spot options");
            cmd.Tx.Msg.Add("    DX              - Send a DX spot: DX V73AQ 14025.5 Listening up");
            cmd.Tx.Msg.Add("    SHOW DX         - Display past DX spots");
            cmd.Tx.Msg.Add("    SET DX          - Set DX configuration options");
            cmd.Tx.Msg.Add("    SHow DX OPtions - Display DX configuration options");
            cmd.Tx.Msg.Add("    SAVE / LOAD / LIST / DELETE DX FILTER - Manage up to 50 named filters per callsign.");
            cmd.Tx.Msg.Add("    Type HELP SAVE DX FILTER for saved-filter commands and naming rules.");
            cmd.Tx.Msg.Add("    SHOW DX FILTER / LIST DX FILTERS [callsign[-ssid]] - Read-only views of another user's filters.");
            cmd.Tx.Msg.Add("    Pause flowing spots: SET DX OUTPUT OFF. Resume when done: SET DX OUTPUT ON.");
            cmd.Tx.Msg.Add("    Suppress propagation beacons: SET BEACON OUTPUT OFF. Resume: SET BEACON OUTPUT ON.");
            cmd.Tx.Msg.Add("    Check the live beacon setting: SHOW BEACON OUTPUT.");
            cmd.Tx.Msg.Add("    Filter by beacon status: SET DX FILTER NOT BEACON (BEACONS is also accepted).");
            cmd.Tx.Msg.Add("    Review beacon history: SHOW DX BEACON [count] [criteria] (BEACONS is also accepted).");
            cmd.Tx.Msg.Add("    Type HELP BEACON for the combined beacon command overview.");
            cmd.Tx.Msg.Add("    Type Help and command for more details.  Example: HELP SET DX");
            // OnError handlers in this folder add an error line to cmd.Tx.Msg before calling a
            // help Exec, so that line is part of the list handed to Process along with the help.
            var pub = new Publisher();
            pub.Process(cmd);
        }
    }

    /// <summary>
    /// Help for SET DX. Its lines name the subcommands, and the per-option help classes, such as
    /// SetDxCountHelp, carry the details and examples.
    /// </summary>
    internal sealed class SetDxHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("HElp SEt Dx - Sets the DX configuration options. Examples:");
            cmd.Tx.Msg.Add("    SEt Dx COUnt     - Set the default number of displayed spots");
            cmd.Tx.Msg.Add("    SEt Dx Filter    - Set the complete DX filter expression");
            cmd.Tx.Msg.Add("    SEt Dx Mode      - Set the filter mode: Open, Filter, Debug and Needs");
            cmd.Tx.Msg.Add("    SEt Dx Output    - Set output: OFF, ON, AR17 or XML");
            cmd.Tx.Msg.Add("    SEt Dx EXtension - Sets the comment extension");
            cmd.Tx.Msg.Add("    SEt Dx Default   - Set DX options to factory default");
            cmd.Tx.Msg.Add("    SEt Beacon Output - Include or suppress propagation-beacon spots");
            cmd.Tx.Msg.Add("    SAVE/LOAD/LIST/DELETE DX FILTER - Manage named filters");
            cmd.Tx.Msg.Add("    See also: SHow Dx Options");
            cmd.Tx.Msg.Add("    (Type HELP and command for more details,  EX: HElp SEt Dx Filter)");
            var pub = new Publisher();
            pub.Process(cmd);
        }
    }
} // End namespace
