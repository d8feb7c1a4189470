/*
 * Handles the DX-filter command family: the two print commands now only answer with guidance, and
 * the named-filter commands (save, load, list, delete, show) all go through one Execute method
 * chosen by an operation string. Execute checks the connection, takes the text after the command
 * words as its argument, and does all store and cache work while holding the lock on
 * SavedDxFilterStore.Gate. The rows from the owner's last own-list are kept per connection in a
 * weak table so LOAD and DELETE can take a number, and SAVE and DELETE discard them. Export writes
 * lines to a uniquely named staging file beside the target, activates it over the target, and then
 * tries to remove the staging file whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using ArcEngine.ArcCmds.Publish;
using ArcEngine.ArcDatabase;
using ArcEngine.ArcObjs;
using ArcInterfaces;
using ArcShared.ArcUtils;
using ArcShared.MaintenanceUpdates;
using log4net;

namespace ArcEngine.ArcCmds.User.Dx
{
    public sealed class PrintDxFiltersHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            // Each command here sets the distribution type before adding lines and ends with
            // Publisher.Process, which sends the lines collected in Tx.Msg.
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Help Print DX Filters - Retained compatibility command.");
            cmd.Tx.Msg.Add("    SHOW DX FILTER displays your active filter as a copy-ready command.");
            cmd.Tx.Msg.Add("    LIST DX FILTERS displays your named filters.");
            cmd.Tx.Msg.Add("    All-user export is available only to the sysop from the desktop Tools menu.");
            new Publisher().Process(cmd);
        }
    }

    public sealed class PrintDxFilters : IArcCmd
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(PrintDxFilters));

        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            // The user command only replies with guidance; the export itself is reached through
            // the internal Export method.
            cmd.Tx.Msg.Add("All-user DX filter export is available to the sysop under Tools > Export User DX Filters. Use SHOW DX FILTER to see your own filter.");
            new Publisher().Process(cmd);
        }

        /// <summary>
        /// Returns the number of lines written, one per filter string and in enumeration order; any
        /// failure is logged at warning level and rethrown unchanged to the caller.
        /// </summary>
        internal static int Export(string target, IEnumerable<string> filters)
        {
            string staging = null;
            int count = 0;
            try
            {
                target = Path.GetFullPath(target);
                // The "N" GUID format gives 32 hex digits without hyphens, so each call gets its
                // own staging name in the target's directory, e.g. "users.txt.<32 hex>.export".
                staging = target + "." + Guid.NewGuid().ToString("N") + ".export";
                using (StreamWriter sw = new StreamWriter(staging))
                {
                    foreach (string filter in filters) { sw.WriteLine(filter); count++; }
                }
                // The path callback passed here accepts every path, so success depends only on
                // what Activate itself reports; a false result is turned into an IOException.
                if (!DatasetFileActivation.Activate(staging, target, path => true))
                    throw new IOException("Could not publish the filter export.");
                return count;
            }
            catch (Exception ex) { Log.Warn("Unable to export DX filters", ex); throw; }
            finally
            {
                // Staging is still null only when GetFullPath failed, so there is nothing to
                // remove. A failed delete is only logged so it cannot replace the returned count
                // or the exception already being thrown.
                if (staging != null) try { if (File.Exists(staging)) File.Delete(staging); }
                    catch (Exception ex) { Log.Warn("Unable to remove DX filter export staging file", ex); }
            }
        }
    }
    /// <summary>
    /// Per-user, named DX-filter storage. Only the signed-in owner's rows are
    /// changed or loaded; other owners' lists can only be viewed. A numbered
    /// list is invalidated by save/delete so a number is never bound to a row
    /// that disappeared after it was displayed.
    /// </summary>
    internal static class SavedDxFilters
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SavedDxFilters));
        /// <summary>
        /// ConditionalWeakTable holds each entry only as long as its ArcConnect key is reachable,
        /// so a closed connection's numbered list goes away without explicit cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<ArcConnect, NumberedList> Lists =
            new ConditionalWeakTable<ArcConnect, NumberedList>();

        private sealed class NumberedList
        {
            /// <summary>
            /// Owner is the normalized callsign the rows were listed for; Execute uses Rows only
            /// when it still matches the requester's current owner.
            /// </summary>
            internal string Owner;
            internal List<SavedDxFilter> Rows;
        }

        /// <summary>
        /// Skips commandWords words, treating both spaces and slashes as separators, then skips any
        /// further separators and returns the rest untouched. Example with 3 words: "SAVE DX FILTER
        /// Low HF" gives "Low HF" and "SAVE/DX/FILTER/CQWWCW" gives "CQWWCW"; null input or too few
        /// words give "".
        /// </summary>
        internal static string Argument(string message, int commandWords = 3)
        {
            int i = 0;
            message = message ?? "";
            for (int words = 0; words < commandWords; words++)
            {
                while (i < message.Length && (message[i] == ' ' || message[i] == '/')) i++;
                while (i < message.Length && message[i] != ' ' && message[i] != '/') i++;
            }
            while (i < message.Length && (message[i] == ' ' || message[i] == '/')) i++;
            return message.Substring(i);
        }

        /// <summary>
        /// A blank argument means the requester's own collection. Anything else must be one token
        /// and is normalized by the same SavedDxFilterStore.Owner call that produced owner, so the
        /// two can be compared with ==.
        /// </summary>
        internal static string ViewOwner(string argument, string owner)
        {
            if (string.IsNullOrWhiteSpace(argument)) return owner;
            string supplied = argument.Trim();
            if (supplied.IndexOfAny(new[] { ' ', '/', '\t', '\r', '\n' }) >= 0)
                throw new FormatException("Supply one callsign, optionally including its SSID.");
            // The store's own FormatException is replaced by a fixed user-facing message, so its
            // original text never reaches the user.
            try { return SavedDxFilterStore.Owner(supplied); }
            catch (FormatException) { throw new FormatException("Invalid callsign. Supply a callsign, optionally including its SSID."); }
        }

        /// <summary>
        /// Every outcome ends with a published reply: a FormatException's text is shown as is,
        /// other exceptions are logged without the command arguments and a generic message is shown
        /// instead.
        /// </summary>
        internal static void Execute(NodeUserCmd cmd, string operation, int commandWords = 3)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            try
            {
                ArcConnect requester = cmd.Requester;
                // Only signed-in, connected Telnet, ARC6 client or AGW/BPQ users may proceed. Any
                // other connection is reported as a user-facing message, not logged as an error.
                if (requester == null || !requester.SignedIn || requester.Cfg == null || requester.Io == null ||
                    !requester.Io.IsConnected ||
                    (requester.ConnectState != ConnectStateType.TelnetUser &&
                    requester.ConnectState != ConnectStateType.ArxClient &&
                    requester.ConnectState != ConnectStateType.AgwBpqUser))
                    throw new FormatException("Saved DX filters require a valid logged-in local user.");
                // This normalized callsign, SSID included, is the key for stored rows and for the
                // remembered numbered list.
                string owner = SavedDxFilterStore.Owner(requester.Call);
                string argument = Argument(cmd.Rx.Msg, commandWords);
                // A new store object is built on every call from the node's local database
                // connection string.
                SavedDxFilterStore store = new SavedDxFilterStore(requester.Om.ArcServerCfg.Configuration.LocalDbConnect);
                // Everything from here runs under the shared store gate, so operations that use
                // that gate, from any connection, run one at a time.
                lock (SavedDxFilterStore.Gate)
                {
                    NumberedList remembered;
                    Lists.TryGetValue(requester, out remembered);
                    // Rows is null when this connection has no remembered list or the list was
                    // made for a different owner; it is passed to Resolve for number lookups.
                    List<SavedDxFilter> rows = remembered != null && remembered.Owner == owner ? remembered.Rows : null;
                    if (operation == "show")
                    {
                        string target = ViewOwner(argument, owner);
                        string expr;
                        // The requester's own filter is read from the live connection config;
                        // another user's comes from the user cache, and a missing profile becomes
                        // a user-facing error.
                        if (target == owner) expr = requester.Cfg.Dx.Filter;
                        else if (!requester.Om.Caches.User.TryGetDxFilter(target, out expr))
                            throw new FormatException("No user profile found for " + target + ".");
                        cmd.Tx.Msg.Add("Current DX filter for " + target + ":");
                        cmd.Tx.Msg.Add(UtilsSql.DisplayDxFilterCommand(expr));
                    }
                    else if (operation == "list")
                    {
                        string target = ViewOwner(argument, owner);
                        // Another callsign must have a profile before its saved rows are read; the
                        // requester's own list is shown even when empty.
                        if (target != owner && !requester.Om.Caches.User.IsUser(target))
                            throw new FormatException("No user profile found for " + target + ".");
                        List<SavedDxFilter> list = store.List(target);
                        // Only the requester's own list is remembered. Remove comes before Add
                        // because ConditionalWeakTable.Add throws when the key already exists.
                        // Viewing another callsign leaves the remembered list as it was.
                        if (target == owner) { Lists.Remove(requester); Lists.Add(requester, new NumberedList { Owner = owner, Rows = list }); }
                        cmd.Tx.Msg.Add(""); cmd.Tx.Msg.Add("Saved DX filters for " + target + ": " + list.Count + " of 50");
                        if (target != owner) cmd.Tx.Msg.Add("Read-only view. Copy a SET DX FILTER expression to use it yourself; LOAD and DELETE numbers select your own list.");
                        for (int i = 0; i < list.Count; i++)
                        {
                            if (i > 0) cmd.Tx.Msg.Add("");
                            // Numbers shown are the row index plus one into the same list
                            // remembered above, so "1." is list[0].
                            cmd.Tx.Msg.Add((i + 1) + ". " + list[i].Name);
                            // Rows with a blank expression are shown with a notice instead of
                            // being passed to the command formatter.
                            cmd.Tx.Msg.Add(string.IsNullOrWhiteSpace(list[i].Expression)
                                ? "Empty saved expression; set a filter and save this name again before loading."
                                : UtilsSql.DisplayDxFilterCommand(list[i].Expression));
                        }
                        if (list.Count == 0) cmd.Tx.Msg.Add(target == owner ? "No saved DX filters. Use SAVE DX FILTER <name> to save your current filter." : "No saved DX filters for " + target + ".");
                        cmd.Tx.Msg.Add("");
                    }
                    else if (operation == "save")
                    {
                        if (string.IsNullOrWhiteSpace(argument)) throw new FormatException("Usage: SAVE DX FILTER <name>.");
                        string name = SavedDxFilterStore.Name(argument);
                        // A null active filter becomes "", so the blank check below covers both
                        // cases.
                        string expr = requester.Cfg.Dx.Filter ?? "", error;
                        if (string.IsNullOrWhiteSpace(expr)) throw new FormatException("No DX filter is set. Use SET DX FILTER before saving a named filter.");
                        // The current filter is checked as a WHERE clause against the first table
                        // of the DX cache data set before anything is written.
                        if (!ArcEngine.ArcCaches.FilterPreparation.Validate(
                            requester.Om.Caches.Dx.DataSet.Tables[0], expr,
                            SqlFilterType.WhereClause, out error))
                            throw new FormatException("Your current DX filter cannot be saved: " + error);
                        // The profile is written to the cache and then to the database first; if
                        // either throws, the named row below is never saved.
                        requester.Om.Caches.User.UpSert(requester);
                        requester.Om.Caches.User.SaveUserToDbOrThrow(owner);
                        // Save reports whether the name already existed, which chooses between the
                        // "overwritten" and "saved" wording.
                        bool existed = store.Save(owner, name, expr);
                        // Any save can change the row order, so the remembered numbers are dropped
                        // and the user must list again.
                        Lists.Remove(requester);
                        cmd.Tx.Msg.Add("DX filter '" + name + "' " + (existed ? "overwritten with your current filter." : "saved."));
                    }
                    else
                    {
                        // Every operation other than show, list and save lands here; only "delete"
                        // deletes, and any other string loads. The usage text upper-cases the
                        // operation, e.g. "Usage: LOAD DX FILTER <name or number>."
                        if (string.IsNullOrWhiteSpace(argument)) throw new FormatException("Usage: " + operation.ToUpperInvariant() + " DX FILTER <name or number>.");
                        SavedDxFilter selected = store.Resolve(owner, argument, rows);
                        // After a delete the remembered numbers are dropped as well, and only the
                        // stored row is removed; the active filter is not touched.
                        if (operation == "delete") { store.Delete(owner, selected); Lists.Remove(requester); cmd.Tx.Msg.Add("Saved DX filter '" + selected.Name + "' deleted. Your active DX filter is unchanged."); }
                        else
                        {
                            // Each load check comes before the active filter is changed, so any
                            // failure leaves the user's current filter in place.
                            if (string.IsNullOrWhiteSpace(selected.Expression)) throw new FormatException("Saved DX filter is empty and cannot be loaded. Your active filter is unchanged.");
                            string error;
                            // The stored text is validated again against the current DX cache
                            // table at load time, not only when it was saved.
                            if (!ArcEngine.ArcCaches.FilterPreparation.Validate(
                                requester.Om.Caches.Dx.DataSet.Tables[0], selected.Expression,
                                SqlFilterType.WhereClause, out error))
                                throw new FormatException("Saved DX filter cannot be loaded: " + error + ". Your active filter is unchanged.");
                            // Filters that use CT1BOH terms are refused while this node has CT1BOH
                            // processing turned off.
                            if (!requester.Om.ArcServerCfg.SpotProcessing.EnableCt1bohProcessing && UtilsString.DxFilterContainsCt1boh(selected.Expression))
                                throw new FormatException("This saved filter requires CT1BOH processing, which is disabled on this node. Your active filter is unchanged.");
                            // If the cache update fails, the earlier filter is put back in the
                            // connection config before the exception is rethrown.
                            string previousFilter = requester.Cfg.Dx.Filter;
                            requester.Cfg.Dx.Filter = selected.Expression;
                            try { requester.Om.Caches.User.UpSert(requester); }
                            catch { requester.Cfg.Dx.Filter = previousFilter; throw; }
                            // The spot filter plan is prepared only after the new filter has been
                            // stored in the user cache.
                            requester.Om.Caches.Dx.PrepareSpotFilterPlan(selected.Expression);
                            cmd.Tx.Msg.Add("DX filter '" + selected.Name + "' loaded and is now active.");
                            cmd.Tx.Msg.Add(UtilsSql.DisplayDxFilterCommand(selected.Expression));
                            // This notice is only informational; the filter is already active when
                            // it is added.
                            if (ArcEngine.ArcCaches.FtFilterPolicy.HasCt1bohFtBranch(selected.Expression))
                                cmd.Tx.Msg.Add("INFO: FT Modes spots do not receive CT1BOH quality flags or coverage values; SKIMVALID will not match FT spots.");
                        }
                    }
                }
            }
            catch (FormatException ex) { cmd.Tx.Msg.Add(ex.Message); }
            catch (Exception ex) { Log.Error("Saved DX filter " + operation + " failed for " + cmd.RequesterCallForLog + "; arguments omitted.", ex); cmd.Tx.Msg.Add("Saved DX filter operation failed. Please retry or contact your sysop."); }
            // Reached after both success and every handled error, so each request gets exactly one
            // published reply.
            new Publisher().Process(cmd);
        }
    }

    public sealed class SaveDxFilter : IArcCmd
    {
        /// <summary>
        /// The 3 is the commandWords count given to Argument, so "SAVE DX FILTER CQWWCW" yields
        /// "CQWWCW"; the other wrappers below pass the same count.
        /// </summary>
        public void Exec(NodeUserCmd cmd) { SavedDxFilters.Execute(cmd, "save", 3); }
    }

    public sealed class LoadDxFilter : IArcCmd
    {
        /// <summary>
        /// "load" matches none of the show, list or save branches, so it reaches the shared
        /// name-or-number branch and its non-delete path.
        /// </summary>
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

    public sealed class SavedDxFiltersHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            // Fixed help text only; nothing is read or changed before the lines are published.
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
