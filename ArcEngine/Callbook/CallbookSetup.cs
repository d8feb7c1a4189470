/*
 * `CallbookTextReader` reads lines from any byte offset through its own buffer and tracks the byte
 * position itself, so `Offset` gives the exact start of each returned line. `CallbookRecordParser`
 * turns those lines into `CallbookData`: US records come from three pipe-delimited lines and VE
 * records from fixed-width columns.
 */
using System;
using System.Data.OleDb;
using System.IO;
using System.Text;
using ArcInterfaces;

namespace ArcEngine.Callbook
{
    sealed class CallbookTextReader : IDisposable
    {
        readonly FileStream stream;
        readonly byte[] buffer = new byte[65536];
        /// <summary>
        /// Reads start at 64 KiB, but `Seek` drops them to 512 bytes so each random lookup fetches
        /// little data.
        /// </summary>
        int cursor, count, readSize = 65536;
        long position;
        internal long Offset { get; private set; }
        internal CallbookTextReader(string path)
        {
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        internal void Seek(long offset)
        {
            // An offset equal to the file length is allowed; the next `ReadLine` then returns
            // null.
            if (offset < 0 || offset > stream.Length) throw new InvalidDataException("Callbook index is outside its data file.");
            stream.Seek(offset, SeekOrigin.Begin); position = offset; cursor = count = 0; readSize = 512;
        }
        int Peek()
        {
            // The buffer is refilled only once it is consumed; a zero-byte read means end of file.
            if (cursor == count) { count = stream.Read(buffer, 0, readSize); cursor = 0; }
            return count == 0 ? -1 : buffer[cursor];
        }
        internal string ReadLine()
        {
            Offset = position;
            if (Peek() < 0) return null;
            using (var line = new MemoryStream())
            {
                while (Peek() >= 0)
                {
                    int start = cursor;
                    while (cursor < count && buffer[cursor] != 10 && buffer[cursor] != 13) cursor++;
                    int segment = cursor - start;
                    // A line is capped at 1 MiB (1048576 bytes) no matter how many buffer refills
                    // it spans.
                    if (line.Length + segment > 1048576) throw new InvalidDataException("Callbook record exceeds one MiB.");
                    line.Write(buffer, start, segment); position += segment;
                    // When no terminator is in the buffer, the segment ran to the buffer's end and
                    // the loop refills and keeps appending.
                    if (cursor < count)
                    {
                        byte delimiter = buffer[cursor++]; position++;
                        // CR LF counts as a single terminator; a lone CR or LF also ends the line.
                        if (delimiter == 13 && Peek() == 10) { cursor++; position++; }
                        break;
                    }
                }
                byte[] bytes = line.GetBuffer();
                int byteCount = (int)line.Length, byteOffset = 0;
                // A leading UTF-8 byte order mark is stripped, but only from a line starting at
                // offset 0.
                if (Offset == 0 && byteCount >= 3 && bytes[0] == 239 && bytes[1] == 187 && bytes[2] == 191) byteOffset = 3;
                if (Offset == 0 && byteCount >= 2 && ((bytes[0] == 255 && bytes[1] == 254) || (bytes[0] == 254 && bytes[1] == 255)))
                    throw new InvalidDataException("UTF-16 callbook input is unsupported.");
                // Strict UTF-8 decoding throws on invalid bytes, and the same bytes are then
                // decoded as code page 1252.
                try { return Utf8.GetString(bytes, byteOffset, byteCount - byteOffset); }
                catch (DecoderFallbackException) { return Legacy.GetString(bytes, byteOffset, byteCount - byteOffset); }
            }
        }
        public void Dispose() { stream.Dispose(); }
        static readonly Encoding Utf8 = new UTF8Encoding(false, true), Legacy = Encoding.GetEncoding(1252);
    }
    static class CallbookRecordParser
    {
        internal static CallbookData Us(string amLine, string enLine, string hdLine)
        {
            string[] am = amLine.Split('|'), en = enLine.Split('|'), hd = hdLine.Split('|');
            // Returns null unless HD field 5 is "A"; a line with too few fields makes the index
            // lookups throw.
            if (hd[5] != "A") return null;
            // An empty street falls back to "PO Box" plus EN field 19, and an empty EN field 8
            // falls back to field 7.
            string address = en[15]; if (address.Length == 0) address = "PO Box " + en[19];
            string city = en[8]; if (city.Length == 0) city = en[7];
            return new CallbookData(am[4], city, en[9], en[10], address, en[16], en[17], en[18], am[5], hd[7], hd[8]);
        }
        internal static CallbookData Ve(string line)
        {
            // Fields are trimmed fixed-width slices, such as the call sign in characters 0–5 and
            // the zip in 189–198, so a line shorter than 199 characters throws.
            return new CallbookData(line.Substring(0, 6).Trim(), line.Substring(7, 35).Trim(), line.Substring(43, 35).Trim(), line.Substring(79, 70).Trim(), line.Substring(150, 35).Trim(), line.Substring(186, 2).Trim(), line.Substring(189, 10).Trim());
        }
    }
}
