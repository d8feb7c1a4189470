using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ArcInterfaces;

namespace ArcEngine.Callbook
{
    /// <summary>
    /// The Canadian amateur list (amateur.txt from amateur.zip, fixed columns) in one directory,
    /// with amateur.idx mapping each callsign to the byte offset of its record.
    /// </summary>
    public sealed class VeCallbook
    {
        /// <summary>
        /// The last column CallbookRecordParser.Ve reads ends here.
        /// </summary>
        private const int RecordLength = 199;
        private readonly string directory;
        private readonly bool strict;
        private readonly object gate = new object();
        private SortedDictionary<string, long> built;
        private Dictionary<string, long> loaded;

        public VeCallbook(string directory) : this(directory, false)
        {
        }

        /// <summary>
        /// A strict build fails on a malformed record; otherwise such records are skipped.
        /// </summary>
        public VeCallbook(string directory, bool strict)
        {
            if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("A callbook directory is required.");
            this.directory = Path.GetFullPath(directory);
            this.strict = strict;
        }

        /// <summary>
        /// Reads amateur.txt and collects the offset of each callsign's record; blank lines are
        /// ignored.
        /// </summary>
        public void BuildIndex()
        {
            var result = new SortedDictionary<string, long>(StringComparer.Ordinal);
            using (var reader = new CallbookTextReader(Path.Combine(directory, "amateur.txt")))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0) continue;
                    string call = line.Length >= RecordLength ? line.Substring(0, 6).Trim().ToUpperInvariant() : string.Empty;
                    if (call.Length == 0 || call.IndexOf(' ') >= 0)
                    {
                        if (strict) throw new InvalidDataException("Malformed VE callbook record at offset " + reader.Offset.ToString(CultureInfo.InvariantCulture) + ".");
                        continue;
                    }
                    result[call] = reader.Offset;
                }
            }
            if (result.Count == 0) throw new InvalidDataException("The VE file holds no records.");
            lock (gate)
            {
                built = result;
            }
        }

        /// <summary>
        /// Writes amateur.idx: per entry the callsign and its offset, then "EOF" and the entry
        /// count.
        /// </summary>
        public void WriteIndexFile()
        {
            SortedDictionary<string, long> entries;
            lock (gate)
            {
                entries = built;
            }
            if (entries == null) throw new InvalidOperationException("BuildIndex must run first.");
            using (var writer = new BinaryWriter(File.Create(Path.Combine(directory, "amateur.idx"))))
            {
                foreach (var pair in entries)
                {
                    writer.Write(pair.Key);
                    writer.Write(pair.Value);
                }
                writer.Write("EOF");
                writer.Write(entries.Count.ToString(CultureInfo.InvariantCulture));
            }
        }

        private Dictionary<string, long> Index()
        {
            lock (gate)
            {
                if (loaded != null) return loaded;
                var index = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                using (var reader = new BinaryReader(File.OpenRead(Path.Combine(directory, "amateur.idx"))))
                {
                    string key;
                    while ((key = reader.ReadString()) != "EOF")
                    {
                        index[key] = reader.ReadInt64();
                    }
                }
                loaded = index;
                return loaded;
            }
        }

        /// <summary>
        /// Loads the index file now rather than on the first look-up.
        /// </summary>
        public void Load()
        {
            Index();
        }

        /// <summary>
        /// The callsign's record, or null when it is not listed.
        /// </summary>
        public CallbookData Search(string call)
        {
            if (string.IsNullOrWhiteSpace(call)) return null;
            long offset;
            if (!Index().TryGetValue(call.Trim(), out offset)) return null;
            string line;
            using (var reader = new CallbookTextReader(Path.Combine(directory, "amateur.txt")))
            {
                reader.Seek(offset);
                line = reader.ReadLine();
            }
            if (string.IsNullOrEmpty(line) || line.Length < RecordLength)
                throw new InvalidDataException("An indexed VE record could not be read.");
            return CallbookRecordParser.Ve(line);
        }

        /// <summary>
        /// The province, or null when the callsign is not listed.
        /// </summary>
        public string StateSearch(string call)
        {
            var data = Search(call);
            return data == null ? null : data.State;
        }
    }
}
