/*
 * Fills the Access tables `JalnoRaUs` and `JalnoRaVe` through OLE DB from indexed callbook text
 * files. `Build` copies a template to a uniquely named staging file, empties both tables, inserts
 * all rows, stamps `About.DTS` and then swaps the staging file into place. In a 64-bit process it
 * hands the whole job to `Arc4ExportProcess` instead. `AppendCountry` and `AppendTo` add one
 * country's rows to an existing database. Rows come lazily from iterators that seek to offsets
 * listed in binary index files, and `Write` inserts them in transactions of `BatchSize` rows.
 * `Gate` serialises `Build` and `AppendCountry` within the process.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Text;
using ArcInterfaces;

namespace ArcEngine.Callbook
{
    /// <summary>
    /// Carries the row counts from one export: rows inserted per table and rows skipped by `Write`;
    /// only this assembly sets them.
    /// </summary>
    public sealed class Arc4ExportResult
    {
        public int UsWritten { get; internal set; }
        public int VeWritten { get; internal set; }
        public int Rejected { get; internal set; }
    }
    public static class Arc4CallbookExporter
    {
        /// <summary>
        /// Rows per transaction commit and per progress report.
        /// </summary>
        const int BatchSize = 2000;
        static readonly object Gate = new object();
        /// <summary>
        /// Column order must match the position of values in the arrays yielded by `UsRows` and
        /// `VeRows`.
        /// </summary>
        internal static readonly string[] UsColumns = { "CallSign","PreviousCallSign","FirstName","MI","LastName","StreetAddress","City","State","ZipCode","ExpiredDate","GrantDate","PreviousOperatorClass","OperatorClass" };
        internal static readonly string[] VeColumns = { "CallSign","FirstName","LastName","StreetAddress","City","State","ZipCode" };
        internal static string SettingsPath { get { return Path.Combine(Path.GetDirectoryName(typeof(Arc4CallbookExporter).Assembly.Location), @"Cfg\Arc4CallsignDb"); } }
        /// <summary>
        /// Returns the name of the first required file missing from `directory`, or null when both
        /// are present.
        /// </summary>
        internal static string MissingPrerequisite(string directory)
        {
            foreach (string name in new[] { "Arc4Connection.local.config", "JalnoRaCallSignEmpty.mdb" })
                if (!File.Exists(Path.Combine(directory, name))) return name;
            return null;
        }
        internal static string ReadSettings()
        {
            return File.ReadAllText(Path.Combine(SettingsPath, "Arc4Connection.local.config"));
        }
        static string Connection(string settings, string path)
        {
            // The settings string supplies the provider and options, while `Data Source` is always
            // forced to the given database path.
            var builder = new OleDbConnectionStringBuilder(settings); builder["Data Source"] = path; builder["OLE DB Services"] = -2;
            return builder.ConnectionString;
        }
        public static Arc4ExportResult Build(string dataDirectory, string templatePath, string outputPath, string connectionSettings)
        {
            return Build(dataDirectory, templatePath, outputPath, connectionSettings, null);
        }
        public static Arc4ExportResult Build(string dataDirectory, string templatePath, string outputPath, string connectionSettings, Action<string, int> progress)
        {
            lock (Gate)
            {
                // A 64-bit process delegates to the x86 worker; the code below runs only in a
                // 32-bit process.
                if (IntPtr.Size == 8)
                    return Arc4ExportProcess.Build(dataDirectory, templatePath, outputPath, connectionSettings, progress);
                dataDirectory = Path.GetFullPath(dataDirectory); templatePath = Path.GetFullPath(templatePath); outputPath = Path.GetFullPath(outputPath);
                if (string.Equals(templatePath, outputPath, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Template and output must be separate files.");
                // The staging file sits beside the output, so the final replace or move stays
                // within one directory.
                Directory.CreateDirectory(Path.GetDirectoryName(outputPath)); var stage = outputPath + "." + Guid.NewGuid().ToString("N") + ".building.mdb";
                try
                {
                    File.Copy(templatePath, stage); var result = new Arc4ExportResult();
                    using (var db = new OleDbConnection(Connection(connectionSettings, stage)))
                    {
                        db.Open();
                        // The template's existing rows are cleared so the output holds only this
                        // run's data.
                        using (var delete = new OleDbCommand("DELETE FROM JalnoRaUs", db)) delete.ExecuteNonQuery();
                        using (var delete = new OleDbCommand("DELETE FROM JalnoRaVe", db)) delete.ExecuteNonQuery();
                        result.UsWritten = Write(db, "JalnoRaUs", UsColumns, UsRows(dataDirectory), result, progress);
                        result.VeWritten = Write(db, "JalnoRaVe", VeColumns, VeRows(dataDirectory), result, progress);
                        // Throwing here leaves `outputPath` untouched, and the `finally` block
                        // deletes the staging copy.
                        if (result.UsWritten == 0 || result.VeWritten == 0)
                            throw new InvalidDataException("Both callbooks must contain exportable records.");
                        // Every row of `About` gets today's UTC date in yyyy-MM-dd form.
                        using (var about = new OleDbCommand("UPDATE About SET DTS=?", db)) { about.Parameters.AddWithValue("date", DateTime.UtcNow.ToString("yyyy-MM-dd")); about.ExecuteNonQuery(); }
                    }
                    // The `using` block has already closed the connection, so the staging file is
                    // released before it is swapped in.
                    if (File.Exists(outputPath)) File.Replace(stage, outputPath, null); else File.Move(stage, outputPath);
                    return result;
                }
                finally { if (File.Exists(stage)) File.Delete(stage); }
            }
        }
        /// <summary>
        /// Wraps `CallbookTextReader` for random access: `Read` seeks to a byte offset and returns
        /// the line starting there, or null at end of file.
        /// </summary>
        class IndexedFile : IDisposable
        {
            readonly CallbookTextReader reader;
            internal IndexedFile(string path, Encoding encoding) { reader = new CallbookTextReader(path); }
            internal string Read(long offset) { reader.Seek(offset); return reader.ReadLine(); }
            public void Dispose() { reader.Dispose(); }
        }
        /// <summary>
        /// Reads four index files in a fixed order. Each entry is a string followed by three Int64
        /// offsets into AM.dat, EN.dat and HD.dat, and the string "EOF" ends a file. A missing or
        /// inactive record throws and aborts the whole export.
        /// </summary>
        static IEnumerable<string[]> UsRows(string directory)
        {
            using (var am = new IndexedFile(Path.Combine(directory, "AM.dat"), Encoding.UTF8))
            using (var en = new IndexedFile(Path.Combine(directory, "EN.dat"), Encoding.UTF8))
            using (var hd = new IndexedFile(Path.Combine(directory, "HD.dat"), Encoding.UTF8))
            {
                foreach (string indexName in new[] { "fcc_a.idx","fcc_n.idx","fcc_k.idx","fcc_w.idx" })
                using (var index = new BinaryReader(File.OpenRead(Path.Combine(directory, indexName))))
                {
                    while (index.ReadString() != "EOF")
                    {
                        long amOffset = index.ReadInt64(), enOffset = index.ReadInt64(), hdOffset = index.ReadInt64();
                        string amLine = am.Read(amOffset), enLine = en.Read(enOffset), hdLine = hd.Read(hdOffset);
                        if (string.IsNullOrEmpty(amLine) || string.IsNullOrEmpty(enLine) || string.IsNullOrEmpty(hdLine)) throw new InvalidDataException("An indexed FCC record could not be read.");
                        CallbookData data = CallbookRecordParser.Us(amLine, enLine, hdLine);
                        if (data == null) throw new InvalidDataException("An indexed FCC record is not active.");
                        // Values line up with `UsColumns`; columns with no source get empty
                        // strings.
                        yield return new[] { data.Call, "", data.FirstName, "", data.LastName, data.Address, data.City, data.State, data.Zip, data.LicenseExpirationDate, data.LicenseExpirationDate, "", data.LicenseClass };
                    }
                }
            }
        }
        /// <summary>
        /// Appends to `JalnoRaCallSign.mdb` under `SettingsPath`; `veOffsets` matters only when
        /// `us` is false.
        /// </summary>
        internal static void AppendCountry(string directory, bool us, System.Collections.Generic.IEnumerable<long> veOffsets = null)
        {
            lock (Gate)
            {
                string output = Path.Combine(SettingsPath, "JalnoRaCallSign.mdb");
                if (IntPtr.Size == 8) Arc4ExportProcess.Append(directory, output, ReadSettings(), us, veOffsets);
                else AppendTo(directory, output, ReadSettings(), us, veOffsets);
            }
        }
        /// <summary>
        /// Unlike `Build`, this writes straight into `output` with no staging and no delete, so
        /// existing rows stay. Only the chosen country's count is set and the other stays 0.
        /// `About.DTS` is updated only for US appends.
        /// </summary>
        internal static Arc4ExportResult AppendTo(string directory, string output, string settings, bool us, IEnumerable<long> veOffsets)
        {
            using (var db = new OleDbConnection(Connection(settings, output)))
            {
                db.Open(); var result = new Arc4ExportResult();
                int written = Write(db, us ? "JalnoRaUs" : "JalnoRaVe", us ? UsColumns : VeColumns, us ? UsRows(directory) : VeRows(directory, veOffsets), result, null);
                if (us) result.UsWritten = written; else result.VeWritten = written;
                if (us) using (var about = new OleDbCommand("UPDATE About SET DTS=?", db)) { about.Parameters.AddWithValue("date", DateTime.UtcNow.ToString("yyyy-MM-dd")); about.ExecuteNonQuery(); }
                return result;
            }
        }
        /// <summary>
        /// `amateur.idx` holds pairs of a string and an Int64 offset until a string equal to "EOF";
        /// offsets are yielded lazily.
        /// </summary>
        static IEnumerable<long> VeOffsets(string directory)
        {
            using (var index = new BinaryReader(File.OpenRead(Path.Combine(directory, "amateur.idx"))))
                while (index.ReadString() != "EOF") yield return index.ReadInt64();
        }
        /// <summary>
        /// Supplied offsets replace the index in `amateur.idx`, so the caller can choose which
        /// lines of `amateur.txt` are exported.
        /// </summary>
        static IEnumerable<string[]> VeRows(string directory, IEnumerable<long> offsets = null)
        {
            using (var dataFile = new IndexedFile(Path.Combine(directory, "amateur.txt"), Encoding.Default))
            foreach (long offset in offsets ?? VeOffsets(directory))
            {
                string line = dataFile.Read(offset);
                if (string.IsNullOrEmpty(line)) throw new InvalidDataException("An indexed VE record could not be read.");
                CallbookData data = CallbookRecordParser.Ve(line);
                // Last names longer than 25 characters are cut to 25.
                if (data.LastName.Length > 25) data.LastName = data.LastName.Substring(0, 25);
                yield return new[] { data.Call, data.FirstName, data.LastName, data.Address, data.City, data.State, data.Zip };
            }
        }
        /// <summary>
        /// Builds one parameterised INSERT with a ? placeholder per column, each typed as a
        /// 255-character VarWChar. Null values are sent as empty strings. It returns the number of
        /// rows inserted, which excludes rejected rows.
        /// </summary>
        static int Write(OleDbConnection connection, string table, string[] columns, IEnumerable<string[]> rows, Arc4ExportResult result, Action<string, int> progress)
        {
            int total = 0, batch = 0;
            OleDbTransaction transaction = null;
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "INSERT INTO " + table + " (" + String.Join(",", columns) + ") VALUES (" + string.Join(",", Array.ConvertAll(columns, c => "?")) + ")";
                for (int i = 0; i < columns.Length; i++) command.Parameters.Add("p" + i, OleDbType.VarWChar, 255);
                try
                {
                    transaction = connection.BeginTransaction(); command.Transaction = transaction;
                    foreach (string[] row in rows)
                    {
                        for (int i = 0; i < row.Length; i++) command.Parameters[i].Value = row[i] ?? "";
                        try { command.ExecuteNonQuery(); total++; }
                        catch (OleDbException ex)
                        {
                            // A row is counted as rejected only when the exception has at least
                            // one error and every error has SQLState 3163 or 3022; any other
                            // failure is rethrown, and batches already committed stay in the
                            // table.
                            bool rejectedRow = ex.Errors.Count > 0;
                            foreach (OleDbError error in ex.Errors) rejectedRow &= error.SQLState == "3163" || error.SQLState == "3022";
                            if (!rejectedRow) throw;
                            result.Rejected++;
                        }
                        // `batch` counts attempted rows, rejected ones included, while `total`
                        // counts inserts; for example, 2000 rows with 5 rejected commits and
                        // reports 1995.
                        if (++batch == BatchSize)
                        {
                            transaction.Commit(); transaction.Dispose(); transaction = null;
                            if (progress != null) progress(table, total);
                            transaction = connection.BeginTransaction(); command.Transaction = transaction; batch = 0;
                        }
                    }
                    // Commits the final partial batch; with no rows it commits an empty
                    // transaction and reports 0.
                    transaction.Commit(); transaction.Dispose(); transaction = null;
                    if (progress != null) progress(table, total);
                }
                finally { if (transaction != null) transaction.Dispose(); }
            }
            return total;
        }
    }
}
