/*
 * Runs one callbook export step as a child process whose inputs and outputs all live in a staging
 * directory: it reads `connection.config` and optional `offsets.bin`, produces `stage\result.mdb`
 * and reports counts in `result.txt`. In "build" mode `args[1]` is the template. In "us" or "ve"
 * mode `args[1]` is an existing database that is copied and then appended to. The exit code tells
 * the caller the outcome: 0 for success, 2 for rejected arguments, and 1 for any exception, whose
 * type name goes to `failure.txt`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ArcEngine.Callbook;

internal static class Arc4ExportWorker
{
    static int Main(string[] args)
    {
        string stage = null;
        try
        {
            // The worker must run as a 32-bit process, take exactly four arguments, and use one of
            // three modes; anything else exits with 2 before the stage is touched.
            if (IntPtr.Size != 4 || args.Length != 4 || (args[3] != "build" && args[3] != "us" && args[3] != "ve")) return 2;
            stage = Path.GetFullPath(args[2]);
            // The stage directory must carry the prefix the launcher gives it, which limits where
            // this process will write.
            if (!Path.GetFileName(stage).StartsWith("arc4-export-", StringComparison.Ordinal)) return 2;
            string settings = File.ReadAllText(Path.Combine(stage, "connection.config"));
            string result = Path.Combine(stage, "result.mdb");
            ArcEngine.Callbook.Arc4ExportResult counts;
            if (args[3] == "build") counts = Arc4CallbookExporter.Build(args[0], args[1], result, settings);
            else
            {
                // Appends work on a copy inside the stage, so the caller's database is changed
                // only when the launcher moves the result back.
                File.Copy(args[1], result);
                List<long> offsets = null;
                string offsetsPath = Path.Combine(stage, "offsets.bin");
                if (File.Exists(offsetsPath))
                {
                    offsets = new List<long>();
                    // `offsets.bin` is a plain sequence of Int64 values read to end of stream;
                    // when the file is absent, `offsets` stays null and the exporter falls back to
                    // its own index.
                    using (var reader = new BinaryReader(File.OpenRead(offsetsPath))) while (reader.BaseStream.Position < reader.BaseStream.Length) offsets.Add(reader.ReadInt64());
                }
                counts = Arc4CallbookExporter.AppendTo(args[0], result, settings, args[3] == "us", offsets);
            }
            // Written as "us|ve|rejected" with invariant digits, the exact three-field format the
            // launcher parses.
            File.WriteAllText(Path.Combine(stage, "result.txt"), counts.UsWritten.ToString(CultureInfo.InvariantCulture) + "|" + counts.VeWritten.ToString(CultureInfo.InvariantCulture) + "|" + counts.Rejected.ToString(CultureInfo.InvariantCulture));
            return 0;
        }
        catch (Exception ex)
        {
            // Only the exception type name is recorded, and any error while writing it is
            // swallowed so the exit code still reaches the caller.
            if (stage != null) try { File.WriteAllText(Path.Combine(stage, "failure.txt"), ex.GetType().Name); } catch { }
            return 1;
        }
    }
}
