using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ArcEngine.ArcCaches;
using ArcInterfaces;

namespace ArcEngine.Callbook
{
    /// <summary>
    /// The FCC amateur licence database (AM.dat, EN.dat and HD.dat from l_amat.zip) in one
    /// directory, with the FCC_a/n/k/w.idx indexes that map each active callsign to the byte
    /// offsets of its AM, EN and HD records. Records are joined on the unique system identifier
    /// (field 1) and only licences with status "A" are indexed.
    /// </summary>
    public sealed class UsCallbook
    {
        private static readonly string[] IndexLetters = { "a", "n", "k", "w" };
        private readonly string directory;
        private readonly CallBookExtCache extension;
        private readonly object gate = new object();
        private SortedDictionary<string, long[]> built;
        private Dictionary<string, long[]> loaded;

        public UsCallbook(string directory) : this(null, directory)
        {
        }

        /// <summary>
        /// With an extension cache, look-ups add county, ARRL section, grid and position from
        /// the licensee's ZIP code.
        /// </summary>
        public UsCallbook(CallBookExtCache extension, string directory)
        {
            if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("A callbook directory is required.");
            this.directory = Path.GetFullPath(directory);
            this.extension = extension;
        }

        /// <summary>
        /// Reads the three data files and collects the offsets of every active licence.
        /// </summary>
        public void BuildIndexes()
        {
            var active = new Dictionary<string, string>(StringComparer.Ordinal);
            var offsets = new Dictionary<string, long[]>(StringComparer.Ordinal);
            // HD holds the licence status; its record decides which identifiers are active.
            Scan("HD.dat", (fields, offset) =>
            {
                if (fields.Length > 8 && fields[5] == "A" && fields[4].Trim().Length > 0)
                {
                    active[fields[1]] = fields[4].Trim().ToUpperInvariant();
                    offsets[fields[1]] = new long[] { -1, -1, offset };
                }
            });
            Scan("AM.dat", (fields, offset) =>
            {
                long[] entry;
                if (fields.Length > 5 && offsets.TryGetValue(fields[1], out entry)) entry[0] = offset;
            });
            Scan("EN.dat", (fields, offset) =>
            {
                long[] entry;
                if (fields.Length > 19 && offsets.TryGetValue(fields[1], out entry)) entry[1] = offset;
            });
            var result = new SortedDictionary<string, long[]>(StringComparer.Ordinal);
            foreach (var pair in active)
            {
                var entry = offsets[pair.Key];
                if (entry[0] < 0 || entry[1] < 0 || pair.Value.Length > 16) continue;
                if (Array.IndexOf(IndexLetters, char.ToLowerInvariant(pair.Value[0]).ToString()) < 0) continue;
                // A call with several active identifiers keeps the one read last.
                result[pair.Value] = entry;
            }
            if (result.Count == 0) throw new InvalidDataException("The FCC files hold no active licences.");
            lock (gate)
            {
                built = result;
            }
        }

        private void Scan(string file, Action<string[], long> record)
        {
            using (var reader = new CallbookTextReader(Path.Combine(directory, file)))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length == 0) continue;
                    record(line.Split('|'), reader.Offset);
                }
            }
        }

        /// <summary>
        /// Writes FCC_a.idx, FCC_n.idx, FCC_k.idx and FCC_w.idx: per entry the callsign and the AM,
        /// EN and HD offsets, then "EOF" and the entry count.
        /// </summary>
        public void WriteIndexFiles()
        {
            SortedDictionary<string, long[]> entries;
            lock (gate)
            {
                entries = built;
            }
            if (entries == null) throw new InvalidOperationException("BuildIndexes must run first.");
            foreach (var letter in IndexLetters)
            {
                int count = 0;
                using (var writer = new BinaryWriter(File.Create(Path.Combine(directory, "FCC_" + letter + ".idx"))))
                {
                    foreach (var pair in entries)
                    {
                        if (char.ToLowerInvariant(pair.Key[0]).ToString() != letter) continue;
                        writer.Write(pair.Key);
                        writer.Write(pair.Value[0]);
                        writer.Write(pair.Value[1]);
                        writer.Write(pair.Value[2]);
                        count++;
                    }
                    writer.Write("EOF");
                    writer.Write(count.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        private Dictionary<string, long[]> Index()
        {
            lock (gate)
            {
                if (loaded != null) return loaded;
                var index = new Dictionary<string, long[]>(StringComparer.OrdinalIgnoreCase);
                foreach (var letter in IndexLetters)
                {
                    using (var reader = new BinaryReader(File.OpenRead(Path.Combine(directory, "FCC_" + letter + ".idx"))))
                    {
                        string key;
                        while ((key = reader.ReadString()) != "EOF")
                        {
                            index[key] = new[] { reader.ReadInt64(), reader.ReadInt64(), reader.ReadInt64() };
                        }
                    }
                }
                loaded = index;
                return loaded;
            }
        }

        /// <summary>
        /// Loads the index files now rather than on the first look-up.
        /// </summary>
        public void Load()
        {
            Index();
        }

        /// <summary>
        /// The active licence of the callsign, or null when it has none.
        /// </summary>
        public CallbookData Search(string call)
        {
            if (string.IsNullOrWhiteSpace(call)) return null;
            long[] offsets;
            if (!Index().TryGetValue(call.Trim(), out offsets)) return null;
            string am, en, hd;
            using (var reader = new CallbookTextReader(Path.Combine(directory, "AM.dat"))) { reader.Seek(offsets[0]); am = reader.ReadLine(); }
            using (var reader = new CallbookTextReader(Path.Combine(directory, "EN.dat"))) { reader.Seek(offsets[1]); en = reader.ReadLine(); }
            using (var reader = new CallbookTextReader(Path.Combine(directory, "HD.dat"))) { reader.Seek(offsets[2]); hd = reader.ReadLine(); }
            if (string.IsNullOrEmpty(am) || string.IsNullOrEmpty(en) || string.IsNullOrEmpty(hd))
                throw new InvalidDataException("An indexed FCC record could not be read.");
            var data = CallbookRecordParser.Us(am, en, hd);
            if (data == null) return null;
            if (extension != null && data.Zip.Length >= 5)
            {
                var more = extension.GetCallbookExtensionDat(data.Zip);
                if (more != null)
                {
                    data.County = more.County ?? string.Empty;
                    data.ArrlSection = more.ArrlSection ?? string.Empty;
                    data.Grid = more.GridSquare ?? string.Empty;
                    data.Lat = more.Lat;
                    data.Lon = more.Lon;
                }
            }
            return data;
        }

        /// <summary>
        /// The licensee's state, or null when the callsign has no active licence.
        /// </summary>
        public string StateSearch(string call)
        {
            var data = Search(call);
            return data == null ? null : data.State;
        }
    }
}
