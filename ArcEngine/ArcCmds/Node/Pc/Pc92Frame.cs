/*
 * Parses, checks and rebuilds caret-separated PC92 lines. TryParse first checks the envelope:
 * printable ASCII, size and field limits, the PC92 tag, the origin call, a numeric id and a
 * trailing H hop field. It then applies rules for each opcode to the payload fields before
 * building a frame around the split field array. Encode and TryForward rebuild lines from that
 * array, and TryForward also lowers the hop count. The address helpers keep only public IPv4 and
 * IPv6 text, and ConfigurationPayload uses them to build the node identity fragment.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace ArcEngine.ArcCmds.Node.Pc
{
    internal sealed class Pc92Frame
    {
        /// <summary>
        /// MaxFields bounds the split array, so a frame holds at most 16384 fields counting header
        /// and hop field.
        /// </summary>
        internal const int MaxLength = 1048576, MaxFields = 16384;
        private readonly string[] fields;

        /// <summary>
        /// Payload copies the fields between the four header fields and the final hop field. For
        /// PC92^CALL^1.5^A^5X^H9 that is six fields and one payload entry.
        /// </summary>
        private Pc92Frame(string[] values, decimal id, int hops, bool implicitOriginParent, string parentIdentity, int firstMemberIndex)
        {
            fields = values; Id = id; Hops = hops; ImplicitOriginParent = implicitOriginParent;
            ParentIdentity = parentIdentity; FirstMemberIndex = firstMemberIndex;
            Payload = Array.AsReadOnly(Subarray(values, 4, values.Length - 5));
        }
        internal string Origin { get { return fields[1]; } }
        internal string WireId { get { return fields[2]; } }
        internal decimal Id { get; private set; }
        /// <summary>
        /// TryParse has already checked that fields[3] is exactly one character.
        /// </summary>
        internal char Operation { get { return fields[3][0]; } }
        internal int Hops { get; private set; }
        internal bool ImplicitOriginParent { get; private set; }
        internal string ParentIdentity { get; private set; }
        internal int FirstMemberIndex { get; private set; }
        internal ReadOnlyCollection<string> Payload { get; private set; }
        /// <summary>
        /// The trailing caret matches TryParse, which strips one trailing caret before splitting.
        /// </summary>
        internal string Encode() { return string.Join("^", fields) + "^"; }
        internal bool TryForward(out string line)
        {
            // A frame with H1 or H0 is not passed on, so lines stop once their hop budget runs
            // out.
            line = null; if (Hops <= 1) return false;
            string[] copy = (string[])fields.Clone();
            // The hop field is always last, so H5 becomes H4 while the other fields are kept as
            // received.
            copy[copy.Length - 1] = "H" + (Hops - 1).ToString(CultureInfo.InvariantCulture);
            line = string.Join("^", copy) + "^";
            return true;
        }
        internal static bool TryParse(string line, out Pc92Frame frame, out string error)
        {
            frame = null; error = "envelope";
            // error stays "envelope" until the header checks pass, and is then narrowed to "id",
            // "hops", "payload" or "opcode".
            if (line == null || line.Length == 0 || line.Length > MaxLength) return false;
            int flds = 1;
            // The caret count is allowed to reach MaxFields + 1 because an optional trailing caret
            // adds one empty field that is removed below.
            foreach (char ch in line) { if (ch < 0x20 || ch > 0x7E) return false; if (ch == '^' && ++flds > MaxFields + 1) return false; }
            if (line.EndsWith("^", StringComparison.Ordinal)) line = line.Substring(0, line.Length - 1);
            string[] f = line.Split('^');
            if (f.Length < 6 || f.Length > MaxFields || f[0] != "PC92" || !IsCall(f[1])) return false;
            if (!IdPattern.IsMatch(f[2]) || !decimal.TryParse(f[2], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal time) || time >= 86400) { error = "id"; return false; }
            // The hop field must be H followed by 0 to 99, so "H" alone and "H100" are both
            // rejected.
            string hop = f[f.Length - 1]; if (hop.Length < 2 || hop[0] != 'H' || !Unsigned(hop.Substring(1), 99, out int h)) { error = "hops"; return false; }
            error = "payload"; if (f[3].Length != 1) return false;
            // payload counts the fields between the opcode and the hop field, and first is the
            // index within Payload where member identities start.
            int payload = f.Length - 5; bool implicitParent = false; string member = null; int first = 0;
            switch (f[3][0])
            {
                case 'C':
                    if (payload < 1) return false;
                    // The C form either starts directly with the origin's own node identity, or
                    // has an empty or call field followed by a node identity that carries a public
                    // address.
                    if (IsIdentity(f[4], true) && IdentityCall(f[4]) == f[1]) { member = f[4]; first = 1; }
                    else if ((f[4].Length == 0 || IsCall(f[4]))) {
                        // An empty field means the identity must belong to the origin itself.
                        string expectedCall = f[4].Length == 0 ? f[1] : f[4];
                        if (payload < 2 || !IsIdentity(f[5], true) || IdentityCall(f[5]) != expectedCall || !HasAddress(f[5])) return false;
                        member = f[5]; first = 2;
                    }
                    else return false;
                    for (int i = 4 + first; i < f.Length - 1; i++) if (!IsIdentity(f[i], false)) return false;
                    break;
                case 'A': case 'D':
                    bool empty = f[4].Length == 0;
                    if (payload < 1) return false;
                    // An A or D entry is an implicit parent when it is the only payload field or
                    // its type digit lacks bit 4 (types 0 to 3). In that case member stays null
                    // and members start at Payload index 0.
                    implicitParent = !empty && (payload == 1 ||
                        (f[4].Length != 0 && f[4][0] >= '0' && f[4][0] <= '7' && (f[4][0] - '0' & 4) == 0));
                    if (!empty && !IsIdentity(f[4], !implicitParent)) return false;
                    // An explicit parent needs at least one member after it, so an empty first
                    // field with no other payload fails here.
                    if (!implicitParent && payload < 2) return false;
                    member = empty || implicitParent ? null : f[4]; first = implicitParent ? 0 : 1;
                    for (int i = 5; i < f.Length - 1; i++) if (!IsIdentity(f[i], false)) return false;
                    break;
                // K carries a node identity, two unsigned numbers, and optional text fields of at
                // most 64 and 128 characters.
                case 'K': if (payload < 3 || payload > 5 || !IsIdentity(f[4], true) || !Unsigned(f[5], int.MaxValue, out _) || !Unsigned(f[6], int.MaxValue, out _) || (payload >= 4 && f[7].Length > 64) || (payload == 5 && f[8].Length > 128)) return false; break;
                case 'F': if (payload != 2 || !IsCall(f[4]) || !IsCall(f[5])) return false; break;
                // The third R field must be 1 or 2.
                case 'R': if (payload != 4 || !IsCall(f[4]) || !IsCall(f[5]) || !Unsigned(f[6], 2, out int ft) || ft == 0 || !Unsigned(f[7], int.MaxValue, out _)) return false; break;
                default: error = "opcode"; return false;
            }
            // For K the node identity is reported as ParentIdentity even though first stays 0.
            if (f[3] == "K") member = f[4];
            frame = new Pc92Frame(f, time, h, implicitParent, member, first); error = null; return true;
        }
        internal static bool IsCall(string value) { return value != null && value.Length <= 40 && CallPattern.IsMatch(value); }
        private static string IdentityCall(string value) { int colon = value.IndexOf(':'); return value.Substring(1, colon < 0 ? value.Length - 1 : colon - 1); }
        private static bool HasAddress(string identity)
        {
            string[] fields = identity.Substring(1).Split(':');
            if (fields.Length < 2) return false;
            // IPv6 addresses are written with commas because colons already separate identity
            // fields. A comma selects IPv6 parsing, and the commas are turned back into colons
            // before IPAddress.TryParse.
            bool ipv6 = fields[1].IndexOf(',') >= 0;
            // IPv4 text must be four dotted groups of one to three digits before it is parsed.
            if (!ipv6 && !Regex.IsMatch(fields[1], @"\A[0-9]{1,3}(?:\.[0-9]{1,3}){3}\z")) return false;
            if (IPAddress.TryParse(fields[1].Replace(',', ':'), out IPAddress address) &&
                address.AddressFamily == (ipv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork) && !IPAddress.IsLoopback(address) &&
                !address.Equals(IPAddress.Any) && !address.Equals(IPAddress.IPv6Any)) return true;
            return false;
        }
        internal static string ConfigurationPayload(string call, string address, IEnumerable<string> members)
        {
            string publicAddress = PublicAddress(address);
            if (!IsCall(call) || publicAddress == null) return null;
            // The fragment starts with a caret so it can be appended after earlier fields. Type
            // digit 5 has bit 4 set, so IsIdentity accepts it as a node identity. The members are
            // appended as given.
            StringBuilder result = new StringBuilder("^5").Append(call).Append(':').Append(publicAddress.Replace(':', ','));
            foreach (string member in members) result.Append('^').Append(member);
            return result.ToString();
        }
        internal static string PublicIpv4(string value)
        {
            IPAddress address;
            if (string.IsNullOrWhiteSpace(value) || !IPAddress.TryParse(value.Trim(), out address) || address.AddressFamily != AddressFamily.InterNetwork) return null;
            byte[] b = address.GetAddressBytes();
            bool reserved = b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224 || (b[0] == 100 && b[1] >= 64 && b[1] <= 127) ||
                (b[0] == 169 && b[1] == 254) || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && (b[1] == 0 || b[1] == 168)) ||
                (b[0] == 198 && (b[1] == 18 || b[1] == 19 || (b[1] == 51 && b[2] == 100))) || (b[0] == 203 && b[1] == 0 && b[2] == 113);
            return reserved ? null : address.ToString();
        }

        internal static string PublicAddress(string value)
        {
            string ipv4 = PublicIpv4(value); if (ipv4 != null) return ipv4;
            IPAddress address;
            if (string.IsNullOrWhiteSpace(value) || !IPAddress.TryParse(value.Trim(), out address) ||
                address.AddressFamily != AddressFamily.InterNetworkV6 || address.IsIPv4MappedToIPv6 || address.ScopeId != 0) return null;
            byte[] b = address.GetAddressBytes();
            // Only addresses whose first three bits are 001 pass, and the 2001:db8 prefix is
            // excluded, so 2001:db8::1 returns null.
            if ((b[0] & 0xe0) != 0x20 || (b[0] == 0x20 && b[1] == 0x01 && b[2] == 0x0d && b[3] == 0xb8)) return null;
            return address.ToString();
        }
        private static bool IsIdentity(string value, bool requireNode)
        {
            // The first character is a type digit from 0 to 7, and requireNode accepts only types
            // 4 to 7.
            if (value.Length < 2 || value.Length > 256 || value[0] < '0' || value[0] > '7') return false;
            int type = value[0] - '0';
            if (requireNode && (type & 4) == 0) return false;
            string[] fields = value.Substring(1).Split(':');
            // After the type digit come a call and up to three further colon fields of at most 64
            // characters each.
            if (fields.Length > 4 || !IsCall(fields[0])) return false;
            for (int i = 1; i < fields.Length; i++) if (fields[i].Length > 64) return false;
            return true;
        }
        private static bool Unsigned(string value, int maximum, out int number)
        {
            // The length and digit checks reject signs, spaces and empty text. Values longer than
            // int fail in TryParse and return false.
            number = 0; if (value.Length == 0 || value.Length > 10) return false;
            foreach (char ch in value) if (ch < '0' || ch > '9') return false;
            return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out number) && number <= maximum;
        }
        private static string[] Subarray(string[] source, int start, int count) { string[] result = new string[count]; Array.Copy(source, start, result, 0, count); return result; }
        private static readonly Regex CallPattern = new Regex(@"\A(?:\d?[A-Z]{1,2}\d{0,2}/)?(?:\d?[A-Z]{1,2}\d{1,5})[A-Z]{1,8}(?:-\d{1,2})?(?:/[0-9A-Z]{1,7})?(?:/(?:AM?|MM?|P))?\z", RegexOptions.CultureInvariant);
        private static readonly Regex IdPattern = new Regex(@"\A[0-9]{1,5}(?:\.[0-9]{1,12})?\z", RegexOptions.CultureInvariant);
    }
}
