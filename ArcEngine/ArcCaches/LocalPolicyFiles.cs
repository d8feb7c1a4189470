/*
 * Reads, checks and saves four named policy lists stored as .dat files in the setup data folder,
 * each with a shared file and a local copy prefixed "My". Read returns the raw text, Parse turns
 * text into distinct entries or throws on bad input, and Combined merges the shared and local
 * entries. Save parses the new text and confirms the local file still holds the text the caller
 * last saw. It then writes a temporary file and activates it through DatasetFileActivation,
 * keeping a .previous backup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using ArcShared.ArcUtils;
using ArcShared.MaintenanceUpdates;

namespace ArcEngine.ArcCaches;

public static class LocalPolicyFiles
{
    /// <summary>
    /// Only these names pass CheckName, so Read, Parse, Combined and Save all reject any other
    /// list.
    /// </summary>
    public static readonly string[] Names =
        ["BadWord", "CallBlock", "ConnectBlock", "DxSpotBlock"];

    private static readonly object SaveGate = new();

    public static string Read(string name, bool local)
    {
        CheckName(name);
        string path = Path.Combine(ServerDataRuntime.SetupDataRoot,
            (local ? "My" : "") + name + ".dat");
        try
        {
            // A file that is a reparse point is refused before it is opened.
            if (File.Exists(path) &&
                (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Policy links are not supported.");
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length > 1024 * 1024)
                throw new InvalidDataException("Policy file exceeds 1 MiB: " + path);
            // The decoder throws on invalid UTF-8, and a byte order mark can still select the
            // encoding.
            using var reader = new StreamReader(stream, new UTF8Encoding(false, true), true);
            return reader.ReadToEnd();
        }
        catch (FileNotFoundException)
        {
            // A missing file reads as empty text, which Parse accepts as a list with no entries.
            return "";
        }
    }

    private static void CheckName(string name)
    {
        if (!Names.Contains(name))
            throw new ArgumentException("Unknown policy list.");
    }

    public static string[] Parse(string name, string text)
    {
        CheckName(name);
        if (text.Length > 1024 * 1024 || text.IndexOf('\0') >= 0)
            throw new ArgumentException("Invalid or oversized policy text.");
        var entries = new List<string>();
        using var lines = new StringReader(text);
        string? raw;
        while ((raw = lines.ReadLine()) != null)
        {
            if (raw.Length == 0 || raw.StartsWith("#"))
                continue;
            if (raw.Length > 512 || raw.Any(char.IsControl))
                throw new ArgumentException(
                    "Entries must contain printable text, at most 512 characters.");

            // All lists except BadWord are trimmed and limited to 32 characters, each a letter, a
            // digit, '/', '-' or '#'.
            if (name != "BadWord")
            {
                raw = raw.Trim();
                if (raw.Length == 0)
                    continue;
                if (raw.Length > 32 ||
                    raw.Any(c => !char.IsLetterOrDigit(c) && c != '/' && c != '-' && c != '#'))
                    throw new ArgumentException(
                        "Block entries must be literal callsigns, one per line.");
            }

            if (name == "BadWord" &&
                (raw.StartsWith("word:", StringComparison.OrdinalIgnoreCase) ||
                 raw.StartsWith("phrase:", StringComparison.OrdinalIgnoreCase) ||
                 raw.StartsWith("substring:", StringComparison.OrdinalIgnoreCase)) &&
                string.IsNullOrWhiteSpace(raw.Substring(raw.IndexOf(':') + 1)))
                throw new ArgumentException(
                    "A bad-word matching rule must contain text after its prefix.");

            // DxSpotBlock entries keep their case, BadWord entries are lower-cased invariantly,
            // and the other lists are lower-cased with the current culture.
            entries.Add(name == "DxSpotBlock" ? raw :
                name == "BadWord" ? raw.ToLowerInvariant() : raw.ToLower());
            if (entries.Count > 32768)
                throw new ArgumentException("Too many policy entries.");
        }
        // If building a BadWordPolicy from the entries throws, the text is rejected; the object
        // itself is not kept.
        if (name == "BadWord") _ = new BadWordPolicy(entries);
        // Duplicates are removed by exact ordinal match after case folding, so "G4ABC" and "g4abc"
        // in CallBlock become one entry.
        return entries.Distinct(StringComparer.Ordinal).ToArray();
    }

    public static string[] Combined(string name) =>
        Parse(name, Read(name, false)).Concat(Parse(name, Read(name, true)))
            .Distinct(StringComparer.Ordinal).ToArray();

    public static void Save(string name, string text, string expected)
    {
        lock (SaveGate) SaveCore(name, text, expected);
    }

    private static void SaveCore(string name, string text, string expected)
    {
        Parse(name, text);
        string target = Path.Combine(ServerDataRuntime.SetupDataRoot, "My" + name + ".dat");
        // If the local file no longer equals expected, the save is refused rather than overwriting
        // another edit.
        if (Read(name, true) != expected)
            throw new IOException("The local list changed while this editor was open. Reopen it before saving.");
        string candidate = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(candidate, text, new UTF8Encoding(false));
            // The validator parses the written candidate again before it is activated.
            if (!DatasetFileActivation.ActivateWithBackup(candidate, target,
                path => { Parse(name, File.ReadAllText(path)); return true; }, target + ".previous"))
                throw new IOException("Policy file was not saved.");
        }
        finally
        {
            // Any leftover temporary file is removed, whether activation succeeded or failed.
            if (File.Exists(candidate)) File.Delete(candidate);
        }
    }
}
