/*
 * Provides two utilities. CallBookExtHelper converts strings to Base64 text of TripleDES-encrypted
 * UTF-8 bytes and back, using one fixed key and IV for both directions. CallbookTextReader reads a
 * file line by line through its own byte buffer and records each line's starting byte offset, so
 * an index can seek back to it later. Lines are decoded as strict UTF-8 and fall back to code page
 * 1252 when that decoding fails.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace ArcEngine.Callbook
{
	public sealed class CallBookExtHelper
	{
		// Placeholder key material.
		private static readonly byte[] Key = new byte[] { 0x10, 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18, 0x19, 0x1A, 0x1B, 0x1C, 0x1D, 0x1E, 0x1F };
		private static readonly byte[] Iv = new byte[] { 0x20, 0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28, 0x29, 0x2A, 0x2B, 0x2C, 0x2D, 0x2E, 0x2F };

		/// <summary>
		/// With the provider's default CBC mode and PKCS7 padding, the ciphertext is a multiple of
		/// 8 bytes; for example, a 5-byte input becomes 8 bytes, or 12 Base64 characters.
		/// </summary>
		public static string Encrypt(string inVal)
		{
			byte[] ba=(new UTF8Encoding()).GetBytes(inVal);
			ICryptoTransform encr = new TripleDESCryptoServiceProvider().CreateEncryptor(Key, Iv );
			MemoryStream ms = new MemoryStream();
			CryptoStream cs = new CryptoStream(ms,encr,CryptoStreamMode.Write);

			cs.Write(ba,0,ba.Length);
			// This writes the final padded block; without it the stream would lack the last block
			// of ciphertext.
			cs.FlushFinalBlock();
			ms.Position=0;

			byte[] buffer = new byte[ms.Length];
			ms.Read(buffer,0,ms.ToArray().Length);
			
			cs.Close();

			return Convert.ToBase64String(buffer);
		}

		/// <summary>
		/// Throws on input that is not valid Base64, or on ciphertext whose padding does not check
		/// out under this key and IV.
		/// </summary>
		public static string Decrypt(string inVal)
		{
			byte[] ba=Convert.FromBase64String(inVal);
			ICryptoTransform decr = new TripleDESCryptoServiceProvider().CreateDecryptor(Key,Iv);
			MemoryStream ms = new MemoryStream();
			CryptoStream cs = new CryptoStream(ms,decr,CryptoStreamMode.Write);
			cs.Write(ba,0,ba.Length);
			// Flushing here strips the padding, so ms holds exactly the original UTF-8 bytes.
			cs.FlushFinalBlock();
			ms.Position=0;

			byte[] buffer = new byte[ms.Length];
			ms.Read(buffer,0,ms.ToArray().Length);
			
			cs.Close();

			return new UTF8Encoding().GetString(buffer);
		}
	}

	internal sealed class CallbookTextReader : IDisposable
	{
		/// <summary>
		/// The throwing decoder makes invalid bytes raise DecoderFallbackException, which triggers
		/// the 1252 fallback in ReadLine.
		/// </summary>
		private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
		private static readonly Encoding Legacy = Encoding.GetEncoding(1252);
		private readonly FileStream stream;
		private readonly byte[] buffer = new byte[65536];
		/// <summary>
		/// Sequential reads refill 64 KiB at a time; after a Seek, refills shrink to 512 bytes so
		/// indexed lookups read little. cursor and count mark the unread part of the buffer.
		/// </summary>
		private int readSize = 65536, cursor, count;
		/// <summary>
		/// The file offset of the next byte that ReadLine has not yet consumed.
		/// </summary>
		private long position;
		internal long Offset { get; private set; }
		internal CallbookTextReader(string path) { stream = new FileStream(
			path, FileMode.Open, FileAccess.Read, FileShare.Read); }
		internal void Seek(long offset)
		{
			// An offset equal to the file length is allowed; the next ReadLine then returns null.
			if (offset < 0 || offset > stream.Length) throw new InvalidDataException(
				"Callbook index is outside its data file.");
			stream.Seek(offset, SeekOrigin.Begin);
			// Clearing cursor and count discards buffered bytes from the old position.
			position = offset; cursor = count = 0; readSize = 512;
		}
		private int Peek()
		{
			// The buffer is refilled only once it is fully consumed, and -1 marks end of file.
			if (cursor == count) { count = stream.Read(buffer, 0, readSize); cursor = 0; }
			return count == 0 ? -1 : buffer[cursor];
		}
		/// <summary>
		/// Accepts LF, CR or CRLF as a line end and strips it, returning null at end of file. For
		/// bytes "AB\r\nC", the first call sets Offset 0 and returns "AB", and the second sets
		/// Offset 4 and returns "C".
		/// </summary>
		internal string ReadLine()
		{
			Offset = position;
			if (Peek() < 0) return null;
			using (MemoryStream line = new MemoryStream())
			{
				while (Peek() >= 0)
				{
					int start = cursor;
					while (cursor < count && buffer[cursor] != 10 && buffer[cursor] != 13) cursor++;
					int length = cursor - start;
					if (line.Length + length > 1048576)
						throw new InvalidDataException("Callbook record exceeds one MiB.");
					line.Write(buffer, start, length);
					position += length;
					// The line continues past the end of the buffer, so the loop refills and keeps
					// reading.
					if (cursor == count) continue;
					byte delimiter = buffer[cursor++];
					position++;
					// Peek may refill the buffer here, so a CRLF split across two reads still
					// counts as a single line end.
					if (delimiter == 13 && Peek() == 10) { cursor++; position++; }
					break;
				}
				byte[] raw = line.GetBuffer();
				int rawLength = (int)line.Length, prefix = 0;
				// A UTF-8 byte-order mark is stripped only from the first line of the file.
				if (Offset == 0 && rawLength >= 3 && raw[0] == 0xEF && raw[1] == 0xBB &&
					raw[2] == 0xBF) prefix = 3;
				if (Offset == 0 && rawLength >= 2 && ((raw[0] == 0xFF && raw[1] == 0xFE) ||
					(raw[0] == 0xFE && raw[1] == 0xFF))) throw new InvalidDataException(
						"UTF-16 callbook input is unsupported.");
				try { return Utf8.GetString(raw, prefix, rawLength - prefix); }
				catch (DecoderFallbackException) { return Legacy.GetString(raw, prefix, rawLength - prefix); }
			}
		}
		public void Dispose() { stream.Dispose(); }
	}
}
