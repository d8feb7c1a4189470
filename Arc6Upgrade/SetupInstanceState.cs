/*
 * Classifies a chosen server installation directory into a Kind code with a one-line description.
 * It does this by reading maintenance files in a sibling folder named after the installation plus
 * ".ARC6-maintenance", and by reading the ArcServer assembly version. Inspect runs its checks in a
 * fixed order, so interrupted restores, removals, operations and relocations are reported before
 * any version comparison. RegisteredChoice and RegisteredDiscoveryEligible apply Inspect to
 * catalog records. ConversionLicense uses the resulting Kind to choose which database folder to
 * probe for legacy or modern files. Inside Inspect and RegisteredChoice, listed I/O, access,
 * format and reflection failures become REVIEW or a version-unknown choice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;

namespace Arc6Upgrade
{
    /* ----------------
     * File: ARC6/Arc6Upgrade/SetupInstanceState.cs
     * Purpose: Classify selected install paths conservatively for Setup and prevent
     * upgrade prompts inferred from directory names or retained data alone.
     * ---------------- */
    internal sealed class SetupInstanceState
    {
        /// <summary>
        /// One of REVIEW, RECOVERY, ABSENT, DAMAGED, REINSTALL, UPGRADE, CURRENT or NEWER; callers
        /// compare these exact strings.
        /// </summary>
        internal string Kind;
        internal string Description;
        /// <summary>
        /// Set only on the path that reads ArcServer.exe and keeps that classification. It stays
        /// null otherwise, including for the NEWER result returned for a pending registration.
        /// </summary>
        internal Version Installed;
        /// <summary>
        /// 16 MiB (16,777,216). It is applied to the journal's byte size, its character count and
        /// the serializer's MaxJsonLength.
        /// </summary>
        private const int MaximumJournalLength = 16 * 1024 * 1024;

        internal static RegisteredInstallChoice RegisteredChoice(InstanceRecord record, Version package, Func<string, Version> readVersion = null)
        {
            // Pipes and line breaks become spaces, so the label carries neither, matching what
            // State does to descriptions.
            string call = (record.Call ?? "Registered node").Replace("|", " ").Replace("\r", " ").Replace("\n", " ");
            // Inspect is consulted only to detect RECOVERY; any other Kind, REVIEW included, is
            // ignored and the version is read again below.
            SetupInstanceState state = Inspect(record.Installation, package, readVersion ?? ReadInstalledVersion, null);
            if (state.Kind == "RECOVERY")
            {
                return new RegisteredInstallChoice
                {
                    Label = call + " - Recovery required",
                    Description = "Recovery required; installed version unknown during interrupted operation; target " + package + ". " + state.Description
                };
            }
            try
            {
                string executable = Path.Combine(record.Installation, "ArcServer.exe");
                RejectLink(executable);
                Version actual = readVersion == null ? ReadInstalledVersion(executable) : readVersion(executable);
                // Only major version 6 is accepted; a null or other major version is routed by the
                // catch below to the version-unknown choice.
                if (actual == null || actual.Major != 6) throw new InvalidDataException("Unrecognized server version.");
                string kind = (actual < package) ? "Upgrade available" : actual == package ? "Already current / Repair available" : "Newer than this installer";
                string warning = actual.ToString() == record.Version ? "" : "; catalog version differs (" + record.Version + ")";
                return new RegisteredInstallChoice
                {
                    Label = call + " - " + actual,
                    Description = "Installed " + actual + "; target " + package + " (" + kind + ")" + warning
                };
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is InvalidDataException || e is BadImageFormatException || e is System.Security.SecurityException)
            {
                return new RegisteredInstallChoice { Label = call + " - version unknown", Description = "Installed version unknown; target " + package + " (Review required)" };
            }
        }

        /// <summary>
        /// RECOVERY is always eligible. A record with a relocation journal is hidden unless it
        /// classifies as UPGRADE, CURRENT or NEWER. Otherwise ArcServer.exe must exist and
        /// pending.json must be absent. The catalog's own Version serves as the package, so
        /// comparisons are against the recorded version.
        /// </summary>
        internal static bool RegisteredDiscoveryEligible(InstanceRecord record, Func<string, Version> readVersion = null)
        {
            SetupInstanceState state = Inspect(record.Installation, Version.Parse(record.Version), readVersion ?? ReadInstalledVersion);
            if (state.Kind == "RECOVERY") return true;
            if (File.Exists(Path.Combine(InstanceCatalog.Control(record.Installation), "relocation.json")) && state.Kind != "UPGRADE" && state.Kind != "CURRENT" && state.Kind != "NEWER") return false;
            return File.Exists(Path.Combine(record.Installation, "ArcServer.exe")) && !File.Exists(Path.Combine(InstanceCatalog.Control(record.Installation), "pending.json"));
        }

        /// <summary>
        /// Reads only assembly metadata, and the name check ignores case. A file that is not a
        /// managed assembly raises BadImageFormatException, which both callers' filters catch.
        /// </summary>
        private static Version ReadInstalledVersion(string file)
        {
            AssemblyName assembly = AssemblyName.GetAssemblyName(file);
            if (!string.Equals(assembly.Name, "ArcServer", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The selected executable is not ArcServer.");
            return assembly.Version;
        }

        internal static SetupInstanceState Inspect(string installation, Version package) { return Inspect(installation, package, ReadInstalledVersion, null); }
        /// <summary>
        /// The first matching check wins, in this order: path shape, links, restore and removal
        /// markers, the operation journal, the relocation journal, the relocation marker, then the
        /// executable. commonRoot defaults to the machine-wide application data folder.
        /// </summary>
        internal static SetupInstanceState Inspect(string installation, Version package, Func<string, Version> readVersion, string commonRoot = null)
        {
            try
            {
                if (!Path.IsPathRooted(installation)) return State("REVIEW", "Select an absolute local installation path.");
                // Trailing backslashes are trimmed so journal paths compare equal with or without
                // a final separator.
                string full = Path.GetFullPath(installation).TrimEnd('\\');
                // On Windows only drive-letter paths pass. "\\server\share" fails the colon test,
                // and "C:\" trims to "C:" of length 2, so a drive root is rejected too.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT ? (full.Length < 3 || full[1] != ':' || full[2] != '\\') : full.Length < 2) return State("REVIEW", "Select a local installation directory.");
                // The maintenance folder is a sibling of the installation directory, not a child
                // of it.
                string maintenance = full + ".ARC6-maintenance";
                // Both paths are checked before any file inside them is read; a reparse point
                // throws and ends as REVIEW.
                RejectLink(full); RejectLink(maintenance);
                if (File.Exists(Path.Combine(maintenance, "backup-restore.pending.json"))) return State("REVIEW", "Start this instance to recover its interrupted backup restore before upgrading.");
                if (File.Exists(Path.Combine(maintenance, "removal-pending.json"))) return State("REVIEW", "An interrupted removal must be completed using this instance's Installed Apps maintenance entry.");
                string pending = Path.Combine(maintenance, "pending.json");
                if (File.Exists(pending))
                {
                    Dictionary<string, object> journal = ReadJournal(pending);
                    // The journal must name this exact installation, ignoring case; a journal
                    // naming another path yields REVIEW rather than RECOVERY.
                    if (!Matches(journal, "Installation", full)) return State("REVIEW", "The interrupted-operation journal belongs to a different installation.");
                    return State("RECOVERY", "An interrupted operation must be recovered before upgrading this instance.");
                }
                string journalFile = Path.Combine(maintenance, "relocation.json");
                if (File.Exists(journalFile))
                {
                    Dictionary<string, object> journal = ReadJournal(journalFile);
                    if (!Matches(journal, "Source", full)) return State("REVIEW", "The relocation journal belongs to a different source installation.");
                    string movementState = Text(journal, "State"); string destination = Text(journal, "Destination");
                    if (!Path.IsPathRooted(destination)) return State("REVIEW", "The relocation destination is invalid.");
                    // RolledBack falls through to the remaining checks as if no journal existed.
                    // Copying, RetainingOriginal and Restoring mean a move stopped midway.
                    if (movementState != "Completed" && movementState != "RolledBack")
                    {
                        if (movementState != "Copying" && movementState != "RetainingOriginal" && movementState != "Restoring") return State("REVIEW", "The relocation state is not recognized.");
                        return State("RECOVERY", "An interrupted installation move needs recovery before another upgrade.");
                    }
                    if (movementState == "Completed")
                    {
                        return State("REVIEW", "This installation was relocated. Select its destination: " + destination);
                    }
                }
                string markerFile = Path.Combine(maintenance, "relocation-pending.json");
                if (File.Exists(markerFile)) return State("REVIEW", "This directory has a relocation marker. Select the recorded original source for recovery.");
                string executable = Path.Combine(full, "ArcServer.exe");
                if (!File.Exists(executable))
                {
                    if (File.Exists(Path.Combine(maintenance, "instance.json")))
                    {
                        // This check runs before Verify, so a removed instance whose data folder
                        // is gone is offered as a fresh install.
                        if (RetainedInstance.CanStartFresh(full, commonRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData))) return State("ABSENT", "The previous instance was removed and its data folder is absent. A fresh installation creates a new identity and empty databases; retained settings cannot be restored.");
                        InstanceRecord retained = RetainedInstance.Verify(full, commonRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                        if (Version.Parse(retained.Version) > package) return State("NEWER", "Retained data belongs to a newer version. Setup will not downgrade it.");
                        return State("REINSTALL", "Reinstall using retained data for " + retained.Call + ". Configuration, databases, identity and callsign data will be preserved at " + retained.DataRoot + ".");
                    }
                    // Without the executable, a maintenance folder or any entry in the
                    // installation directory means DAMAGED. ABSENT is reported only for a missing
                    // or empty directory.
                    if (Directory.Exists(maintenance) || (Directory.Exists(full) && Directory.GetFileSystemEntries(full).Length != 0))
                        return State("DAMAGED", "Existing files or maintenance records remain, but ArcServer.exe is missing. Do not use clean install to overwrite them.");
                    return State("ABSENT", "No existing instance was found. A clean installation can be configured before files are installed.");
                }
                RejectLink(executable);
                Version actual = readVersion(executable);
                if (actual == null || actual.Major != 6) return State("REVIEW", "The selected server version is not a recognized ARC6 installation.");
                string kind = actual < package ? "UPGRADE" : actual == package ? "CURRENT" : "NEWER";
                string description = actual < package ? "Upgrade from " + actual + " to " + package + "." : actual == package ? "Installed version " + actual + " matches installer " + package + ". Repair can reapply program files while retaining configuration/data; removal is available through this instance's Installed Apps entry." : "Installed version " + actual + " is newer than installer " + package + ". Setup will not downgrade it.";
                SetupInstanceState result = State(kind, description);
                // A pending registration from a newer version overrides the executable-based
                // result. Otherwise the base classification stands with a note appended.
                InstanceRecord pendingRegistration = InstanceCatalog.PendingRegistration(full);
                if (pendingRegistration != null)
                {
                    if (Version.Parse(pendingRegistration.Version) > package) return State("NEWER", "Registration recovery belongs to a newer version. Setup will not downgrade it.");
                    result.Description += " Maintenance registration is incomplete; rerun Setup for this same instance to finish it.";
                }
                result.Installed = actual;
                return result;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidDataException || e is ArgumentException || e is BadImageFormatException || e is System.Security.SecurityException)
            {
                // e.Message passes through State, so its pipes and line breaks become spaces.
                return State("REVIEW", "Could not safely identify the installation: " + e.Message);
            }
        }

        /// <summary>
        /// Returns "SQLCE" for an .sdf pair, and "NONE" for an ABSENT target or a .sqlite pair. It
        /// throws InvalidDataException for any other state or an inconsistent database folder.
        /// </summary>
        internal static string ConversionLicense(string installation, Version package, Func<string, Version> readVersion = null, string commonRoot = null)
        {
            SetupInstanceState state = readVersion == null ? Inspect(installation, package) : Inspect(installation, package, readVersion, commonRoot);
            if (state.Kind == "ABSENT") return "NONE";
            if (state.Kind != "UPGRADE" && state.Kind != "CURRENT" && state.Kind != "REINSTALL") throw new InvalidDataException("Resolve the selected installation state before checking conversion terms.");
            string common = commonRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // For REINSTALL the folder is the retained record's DataRoot plus "Database"; UPGRADE
            // and CURRENT resolve it through ServerDataBinding.
            string db = state.Kind == "REINSTALL" ? Path.Combine(RetainedInstance.Verify(installation, common).DataRoot, "Database") : ArcShared.ArcUtils.ServerDataBinding.ResolveInstallation(installation, common).DatabaseRoot;
            RejectLink(db);
            bool legacy = false, modern = false;
            foreach (string name in new[] { "ArClusterDb", "ArClusterLocalDb" })
            {
                legacy |= File.Exists(Path.Combine(db, name + ".sdf"));
                modern |= File.Exists(Path.Combine(db, name + ".sqlite"));
            }
            // Equal flags cover both failures: no file of either format, or at least one of each.
            // Example: ArClusterDb.sdf with ArClusterLocalDb.sqlite gives true == true and throws.
            if (legacy == modern) throw new InvalidDataException("Missing or mixed database formats require review before continuing.");
            // Validate both live DBs so a partial pair is not accepted.
            foreach (string name in new[] { "ArClusterDb", "ArClusterLocalDb" })
            {
                // Example: if only ArClusterDb.sdf exists, legacy is set, and the missing
                // ArClusterLocalDb.sdf throws on the next check.
                string candidate = Path.Combine(db, name + (legacy ? ".sdf" : ".sqlite"));
                RejectLink(candidate);
                if (!File.Exists(candidate) || new FileInfo(candidate).Length == 0) throw new InvalidDataException("The selected database pair is incomplete or empty.");
            }
            return legacy ? "SQLCE" : "NONE";
        }

        /// <summary>
        /// Every description is flattened: pipes, carriage returns and line feeds become spaces.
        /// </summary>
        private static SetupInstanceState State(string kind, string description) { return new SetupInstanceState { Kind = kind, Description = description.Replace("|", " ").Replace("\r", " ").Replace("\n", " ") }; }
        /// <summary>
        /// A missing key and a non-string value both read as "", so Matches fails and the
        /// rooted-path check rejects it.
        /// </summary>
        private static string Text(Dictionary<string, object> journal, string key) { object value; return journal.TryGetValue(key, out value) ? value as string ?? "" : ""; }
        private static bool Matches(Dictionary<string, object> journal, string key, string path) { return string.Equals(Text(journal, key), path, StringComparison.OrdinalIgnoreCase); }

        private static Dictionary<string, object> ReadJournal(string path)
        {
            RejectLink(path);
            // The byte size is checked before the file is loaded; the character count is checked
            // again after decoding.
            if (new FileInfo(path).Length > MaximumJournalLength) throw new InvalidDataException("The maintenance journal is too large.");
            string text = File.ReadAllText(path);
            if (text.Length > MaximumJournalLength) throw new InvalidDataException("The maintenance journal is too large.");
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = MaximumJournalLength, RecursionLimit = 64 };
            // A top-level array or scalar is not a Dictionary and is rejected; RecursionLimit 64
            // bounds nesting depth.
            Dictionary<string, object> result = serializer.DeserializeObject(text) as Dictionary<string, object>;
            if (result == null) throw new InvalidDataException("The maintenance journal is invalid.");
            return result;
        }

        /// <summary>
        /// Paths that do not exist pass without error; only an existing file or directory carrying
        /// the reparse-point attribute throws.
        /// </summary>
        private static void RejectLink(string path) { if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Linked installation or maintenance paths require review."); }
    }
}
