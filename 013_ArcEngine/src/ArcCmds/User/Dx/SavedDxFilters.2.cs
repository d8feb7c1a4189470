using ArcEngine.Struct;
using ArcShared.ArcUtils;
using System.Collections.Generic;

namespace ArcEngine.ArcCmds.User.Dx
{
    /// <summary>
    /// Each DX filter command is a thin entry point; all four hand the shared
    /// SavedDxFilters.Execute the verb and the same argument value 3, so behaviour differences live
    /// in that method.
    /// </summary>
    public sealed class SaveDxFilter : IArcCmd
    {
        public void Exec(NodeUserCmd cmd) { SavedDxFilters.Execute(cmd, "save", 3); }
    }

    public sealed class LoadDxFilter : IArcCmd
    {
        public void Exec(NodeUserCmd cmd) { SavedDxFilters.Execute(cmd, "load", 3); }
    }

    public sealed class ListDxFilters : IArcCmd
    {
        public void Exec(NodeUserCmd cmd) { SavedDxFilters.Execute(cmd, "list", 3); }
    }

    public sealed class DeleteDxFilter : IArcCmd
    {
        public void Exec(NodeUserCmd cmd) { SavedDxFilters.Execute(cmd, "delete", 3); }
    }

    /// <summary>
    /// Help text only; it states the naming, size and numbering rules to users, so it must be kept
    /// in step with whatever SavedDxFilters enforces.
    /// </summary>
    public sealed class SavedDxFiltersHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            // Set before adding lines so the publisher sends the help only to the user who asked.
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Keep separate DX filters for contests, operating activities and DX chasing.");
            cmd.Tx.Msg.Add("SAVE DX FILTER <name> - Save your active DX filter; an existing name is overwritten.");
            cmd.Tx.Msg.Add("LOAD DX FILTER <name or number> - Validate and activate a saved DX filter.");
            cmd.Tx.Msg.Add("LIST DX FILTER(S) [callsign[-ssid]] - List saved names and copy-ready expressions, numbered from 1.");
            cmd.Tx.Msg.Add("SHOW DX FILTER [callsign[-ssid]] - View your current filter or another user's current filter.");
            cmd.Tx.Msg.Add("Other callsigns are read-only views. Copy SET DX FILTER text to use and save it as your own.");
            cmd.Tx.Msg.Add("DELETE DX FILTER <name or number> - Delete a saved filter; leave the active filter unchanged.");
            cmd.Tx.Msg.Add("Names: 1-25 characters (A-Z, a-z, digits, spaces, hyphens or underscores); case-insensitive, not digits alone.");
            cmd.Tx.Msg.Add("Up to 50 entries per full logged-in callsign including SSID. List first to use numbers; re-list after changes.");
            cmd.Tx.Msg.Add("LOAD and DELETE always use your own collection. Viewing another callsign leaves your numbered list unchanged.");
            cmd.Tx.Msg.Add("Set a nonempty DX filter before saving; an empty filter cannot create or overwrite an entry.");
            cmd.Tx.Msg.Add("To pause flowing spots while managing filters: SET DX OUTPUT OFF. When done: SET DX OUTPUT ON.");
            cmd.Tx.Msg.Add("Examples: CQWWCW, CQWWSSB, CWT Mini, POTA, Low HF or High HF. Choose your own names.");
            cmd.Tx.Msg.Add("First SET DX FILTER <expression>, then SAVE DX FILTER CQWWCW. Later: LOAD DX FILTER CQWWCW.");
            cmd.Tx.Msg.Add("A name labels your filter; it does not create contest rules or change its expression.");
            cmd.Tx.Msg.Add("Expressions use the same 16,384-character limit and validation as SET DX FILTER; names are limited to 25.");
            new Publish.Publisher().Process(cmd);
        }
    }
}
