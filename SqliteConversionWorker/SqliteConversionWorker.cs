/*
 * Converts a job's two SQL Server Compact inputs, history and local, into staged SQLite candidates
 * and reports the outcome as an XML result file in the job directory. Main checks the request file
 * against a SHA-256 given on the command line, parses it, and claims the job with an exclusive
 * lock file. Only then does it create the output folder. For each role it checks the input hash,
 * converts, prepares and verifies the candidate, then checks the input hash again. A result file
 * is written only after the job was claimed and its output folder created. The process returns 0
 * on success and 1 on any failure.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using ArcEngine.ArcDatabase.Sqlite;
using Microsoft.Data.Sqlite;

internal static class SqliteConversionWorker
{
    /// <summary>
    /// Gives lowercase hex with no separators, 64 characters for SHA-256. Callers compare it
    /// case-insensitively or against another Hash result.
    /// </summary>
    private static string Hash(string file)
    {
        using (var stream = File.OpenRead(file))
        using (var sha256 = SHA256.Create())
            return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Walks from the full path up through each parent to the root and refuses any existing
    /// component that is a reparse point. For example C:\jobs\a\input is checked, then C:\jobs\a,
    /// then C:\jobs, then C:\, and the loop ends when GetDirectoryName returns null.
    /// </summary>
    private static void NoLinks(string path)
    {
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Linked conversion paths refused.");
    }
    /// <summary>
    /// Writes to a ".new" file first, flushes it to disk, then moves it into place. Readers
    /// therefore see either no result or a complete one. CreateNew makes a leftover ".new" file an
    /// error.
    /// </summary>
    private static void Result(string job, string id, string instance, string status, string error)
    {
        var path = Path.Combine(job, "conversion-result.xml");
        var next = path + ".new";
        var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
        using (var file = new FileStream(next, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (var writer = XmlWriter.Create(file, settings))
        {
            writer.WriteStartElement("SqliteConversionResult");
            writer.WriteAttributeString("format", "1");
            writer.WriteAttributeString("job", id);
            writer.WriteAttributeString("instance", instance);
            writer.WriteAttributeString("status", status);
            if (error != null) writer.WriteAttributeString("errorType", error);
            // Only a validated result lists each candidate's hash and length, in history then
            // local order.
            if (status == "Validated")
                foreach (var role in new[] { "history", "local" })
                {
                    var candidate = Path.Combine(job, "output", role, "candidate.sqlite");
                    writer.WriteStartElement("Database");
                    writer.WriteAttributeString("role", role);
                    writer.WriteAttributeString("sha256", Hash(candidate));
                    writer.WriteAttributeString("length", new FileInfo(candidate).Length.ToString(CultureInfo.InvariantCulture));
                    writer.WriteEndElement();
                }
            writer.WriteEndElement();
        }
        // Reopens the finished file and calls Flush(true) so its contents reach the disk before
        // the rename.
        using (var file = new FileStream(next, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) file.Flush(true);
        File.Move(next, path);
    }

    private static int Main(string[] args)
    {
        string job = null;
        string id = "";
        string instance = "";
        var jobAccepted = false;
        FileStream claim = null;
        try
        {
            // Exactly two arguments are required: the request path and its expected hash.
            if (args.Length != 2) throw new ArgumentException(
                "Request path and SHA256 required; credentials never belong on the command line.");
            var request = Path.GetFullPath(args[0]);
            job = Path.GetDirectoryName(request);
            NoLinks(request);
            // Refuses UNC paths, any file name other than conversion-request.xml, files over 128
            // KiB, and any hash mismatch.
            if (request.StartsWith(@"\\", StringComparison.Ordinal) ||
                Path.GetFileName(request) != "conversion-request.xml" ||
                new FileInfo(request).Length > 128 * 1024 ||
                !string.Equals(Hash(request), args[1], StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Conversion request validation failed.");
            // DTDs are prohibited and external resolution is disabled.
            var document = new XmlDocument { XmlResolver = null };
            using (var reader = XmlReader.Create(request, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 128 * 1024
            }))
                document.Load(reader);
            var root = document.DocumentElement;
            if (root == null || root.Name != "SqliteConversionRequest" || root.GetAttribute("format") != "1")
                throw new InvalidDataException("Unsupported conversion request.");
            id = root.GetAttribute("job"); instance = root.GetAttribute("instance");
            Guid parsed;
            // Format "D" requires the hyphenated 36-character form. The parsed value itself is
            // discarded.
            if (!Guid.TryParseExact(id, "D", out parsed) || !Guid.TryParseExact(instance, "D", out parsed))
                throw new InvalidDataException("Conversion identity required.");
            // CreateNew makes this claim exclusive, so a second worker on the same job fails here.
            // The handle stays open until the outer finally.
            claim = new FileStream(Path.Combine(job, "conversion.lock"), FileMode.CreateNew,
                FileAccess.ReadWrite, FileShare.None);
            var output = Path.Combine(job, "output");
            NoLinks(output);
            if (Directory.Exists(output) || File.Exists(Path.Combine(job, "conversion-result.xml")))
                throw new IOException("Fresh conversion job required.");
            Directory.CreateDirectory(output);
            // Failures before this point write no result file, only the stderr line.
            jobAccepted = true;
            foreach (var role in new[] { "history", "local" })
            {
                var element = root[role];
                if (element == null) throw new InvalidDataException("Both database roles are required.");
                var input = Path.Combine(job, "input", role + ".sdf");
                NoLinks(input);
                var digest = Hash(input);
                if (!string.Equals(digest, element.GetAttribute("sha256"), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Immutable conversion input hash differs.");
                // The role element's text is read as a connection string. Its Data Source must
                // resolve to this job's input copy.
                var sourceWords = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = element.InnerText };
                object source;
                if (!sourceWords.TryGetValue("Data Source", out source) || !string.Equals(Path.GetFullPath(Convert.ToString(source)), input,
                    StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Reader source must be this job's immutable input copy.");
                var destination = Path.Combine(output, role);
                // An absent faultAfterRows attribute leaves 0. It is parsed with the current
                // culture and passed to the converter unchanged.
                long fault = 0;
                var faultWords = root.GetAttribute("faultAfterRows");
                if (faultWords.Length != 0 && !long.TryParse(faultWords, out fault))
                    throw new InvalidDataException("Invalid fault boundary.");
                try
                {
                    SqlCeCopyConverter.Convert(sourceWords.ConnectionString, input, destination, fault);
                    var words = new SqliteConnectionStringBuilder { DataSource = Path.Combine(destination, "candidate.sqlite") };
                    if (role == "history") SqliteDatabasePreparation.PrepareHistory(words.ToString()); else SqliteDatabasePreparation.PrepareLocal(words.ToString());
                    SqliteDatabasePreparation.Verify(words.ToString(), role == "history");
                }
                finally { if (Hash(input) != digest) throw new IOException("Immutable conversion input changed."); }
            }
            Result(job, id, instance, "Validated", null);
            Console.WriteLine("SQLITE_CONVERSION_WORKER|PASS|both staged roles validated; installer publication remains separate");
            return 0;
        }
        catch (Exception ex)
        {
            // Only the exception type name is recorded. A failure while writing the result is
            // ignored so the exit code is still returned.
            if (jobAccepted)
            try { Result(job, id, instance, "Failed", ex.GetType().Name); }
            catch { }
            Console.Error.WriteLine("SQLITE_CONVERSION_WORKER|FAILED|" + ex.GetType().Name);
            return 1;
        }
        finally
        {
            if (claim != null) claim.Dispose();
        }
    }
}
