/*
 * Launches the x86 `Arc4ExportWorker` for the exporter when the host is 64-bit. `Run` makes a
 * fresh `arc4-export-*` stage next to the output and writes the connection settings and optional
 * offsets into it. It then starts the worker with the data directory, template, stage and mode,
 * and waits up to fifteen minutes. On success it checks `result.txt` and `result.mdb`, then swaps
 * the new database over the output path. On any failure the existing output is left as it was. The
 * stage is removed only when no worker was started or the worker is known to have exited.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace ArcEngine.Callbook
{
    internal static class Arc4ExportProcess
    {
        internal static Arc4ExportResult Build(string dataDirectory, string templatePath, string outputPath, string connectionSettings, Action<string, int> progress)
        {
            return Run(dataDirectory, templatePath, outputPath, connectionSettings, progress, "build", null);
        }
        /// <summary>
        /// Passes the output as both template and target, so the worker copies the current database
        /// and appends to that copy; the counts are discarded.
        /// </summary>
        internal static void Append(string directory, string output, string settings, bool us, IEnumerable<long> offsets)
        {
            Run(directory, output, output, settings, null, us ? "us" : "ve", offsets);
        }
        static Arc4ExportResult Run(string dataDirectory, string templatePath, string outputPath, string connectionSettings, Action<string, int> progress, string mode, IEnumerable<long> offsets)
        {
            dataDirectory = Path.GetFullPath(dataDirectory); templatePath = Path.GetFullPath(templatePath); outputPath = Path.GetFullPath(outputPath);
            // Only builds need separate files, because appends deliberately use the same path for
            // both.
            if (mode == "build" && string.Equals(templatePath, outputPath, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Template and output must be separate files.");
            string worker = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Tools\Arc4Export\Arc4ExportWorker.exe");
            if (!File.Exists(worker)) throw new FileNotFoundException("The x86 ARC4 export worker is missing.", worker);
            string outputDirectory = Path.GetDirectoryName(outputPath); Directory.CreateDirectory(outputDirectory);
            string stage = Path.Combine(outputDirectory, "arc4-export-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            Process process = null; bool exited = false;
            try
            {
                File.WriteAllText(Path.Combine(stage, "connection.config"), connectionSettings);
                // `offsets.bin` is written only when offsets are supplied; its absence tells the
                // worker to read offsets from the index on disk.
                if (offsets != null) using (var writer = new BinaryWriter(File.Create(Path.Combine(stage, "offsets.bin")))) foreach (long offset in offsets) writer.Write(offset);
                string result = Path.Combine(stage, "result.mdb");
                process = Process.Start(new ProcessStartInfo(worker, Quote(dataDirectory) + " " + Quote(templatePath) + " " + Quote(stage) + " " + mode)
                {
                    UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = stage
                });
                // 900000 ms is fifteen minutes.
                if (!process.WaitForExit(900000))
                {
                    // `exited` records whether the killed worker actually stopped within five
                    // seconds, which decides below whether the stage may be deleted.
                    process.Kill(); exited = process.WaitForExit(5000);
                    throw new TimeoutException("ARC4 export exceeded fifteen minutes; existing output retained.");
                }
                exited = true;
                // `ReadFailure` passes through only a short identifier-like type name from the
                // worker.
                if (process.ExitCode != 0) throw new InvalidOperationException("ARC4 export worker failed; existing output retained. Failure type: " + ReadFailure(stage));
                string[] values = File.ReadAllText(Path.Combine(stage, "result.txt")).Trim().Split('|');
                if (values.Length != 3) throw new InvalidDataException("Invalid ARC4 worker result.");
                var parsed = new Arc4ExportResult { UsWritten = int.Parse(values[0], CultureInfo.InvariantCulture), VeWritten = int.Parse(values[1], CultureInfo.InvariantCulture), Rejected = int.Parse(values[2], CultureInfo.InvariantCulture) };
                // Appends may legitimately write zero rows, but a build must fill both tables,
                // matching the in-process rule.
                if (parsed.UsWritten < 0 || parsed.VeWritten < 0 || parsed.Rejected < 0 || !File.Exists(result) || (mode == "build" && (parsed.UsWritten == 0 || parsed.VeWritten == 0)))
                    throw new InvalidDataException("Incomplete ARC4 worker output.");
                if (progress != null) { progress("JalnoRaUs", parsed.UsWritten); progress("JalnoRaVe", parsed.VeWritten); }
                // `File.Replace` swaps the file in without a backup when the output exists;
                // otherwise the result is simply moved.
                if (File.Exists(outputPath)) File.Replace(result, outputPath, null); else File.Move(result, outputPath);
                return parsed;
            }
            finally
            {
                if (process != null)
                {
                    // Reached when an exception occurred after start and before a confirmed exit;
                    // the worker is killed so it does not outlive the call, and errors from that
                    // attempt are ignored.
                    if (!exited) try { if (!process.HasExited) { process.Kill(); exited = process.WaitForExit(5000); } else exited = true; } catch { }
                    process.Dispose();
                }
                // A worker that may still be running keeps the stage, since it could still hold
                // files there; deletion errors are ignored.
                if (process == null || exited) try { Directory.Delete(stage, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
        static string ReadFailure(string stage)
        {
            string path = Path.Combine(stage, "failure.txt");
            if (!File.Exists(path)) return "unknown";
            string value = File.ReadAllText(path);
            // Returns "unknown" unless the text is at most 100 characters of letters, digits,
            // underscores and dots; for example, "IOException" passes unchanged.
            return value.Length > 100 || !Regex.IsMatch(value, @"^[A-Za-z0-9_.]+$") ? "unknown" : value;
        }
        static string Quote(string value)
        {
            // Trailing backslashes are doubled so they do not escape the closing quote when the
            // command line is parsed: `C:\out\` becomes `"C:\out\\"`.
            return "\"" + Regex.Replace(value, @"(\\+)$", "$1$1") + "\"";
        }
    }
}
