using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace ArcShared.ArcUtils
{
    /// <summary>
    /// A list of IPv4/IPv6 addresses and CIDR ranges. Entries are separated by spaces, commas,
    /// semicolons or new lines; a single address is a /32 (IPv4) or /128 (IPv6) range, host bits
    /// are cleared ("10.1.2.3/8" becomes "10.0.0.0/8"), IPv4-mapped IPv6 addresses count as IPv4,
    /// and duplicates are kept once. DNS names and ports are refused.
    /// </summary>
    public sealed class IpNetworkList
    {
        public const int MaxEntries = 4096;
        public const int MaxTextLength = 1024 * 1024;

        private readonly List<Network> networks;

        private IpNetworkList(List<Network> networks)
        {
            this.networks = networks;
        }

        /// <summary>
        /// The normalized entries in their first-seen order, one per line ("\r\n"); empty for an
        /// empty list.
        /// </summary>
        public string Text
        {
            get
            {
                var lines = new string[networks.Count];
                for (var i = 0; i < lines.Length; i++)
                    lines[i] = networks[i].Text;
                return string.Join("\r\n", lines);
            }
        }

        public int Count
        {
            get { return networks.Count; }
        }

        /// <summary>
        /// Parses a list; null or blank text gives an empty list. Any invalid entry, or more than
        /// MaxEntries distinct ranges, throws ArgumentException naming the entry.
        /// </summary>
        public static IpNetworkList Parse(string text)
        {
            text = text ?? string.Empty;
            if (text.Length > MaxTextLength)
                throw new ArgumentException("IP list is too long.");
            var result = new List<Network>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var raw in text.Split(new[] { ' ', '\t', '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var network = ParseEntry(raw);
                if (!seen.Add(network.Text))
                    continue;
                result.Add(network);
                if (result.Count > MaxEntries)
                    throw new ArgumentException("Maximum " + MaxEntries + " distinct IP ranges per list.");
            }
            return new IpNetworkList(result);
        }

        /// <summary>
        /// The first entry that holds the address, or null when none does or the text is no
        /// address. An IPv4 "address:port" is read as its address.
        /// </summary>
        public string Match(string address)
        {
            IPAddress ip;
            if (networks.Count == 0 || !TryParseAddress(address, out ip))
                return null;
            var bytes = ip.GetAddressBytes();
            foreach (var network in networks)
            {
                if (network.Contains(bytes))
                    return network.Text;
            }
            return null;
        }

        private static bool TryParseAddress(string text, out IPAddress ip)
        {
            ip = null;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            text = text.Trim();
            if (!IPAddress.TryParse(text, out ip))
            {
                // "1.2.3.4:5678" or "[::1]:5678".
                var colon = text.LastIndexOf(':');
                if (colon <= 0)
                    return false;
                var host = text.Substring(0, colon).Trim('[', ']');
                if (!IPAddress.TryParse(host, out ip))
                    return false;
            }
            ip = Canonical(ip);
            return true;
        }

        private static IPAddress Canonical(IPAddress ip)
        {
            if (ip.AddressFamily == AddressFamily.InterNetworkV6 && ip.IsIPv4MappedToIPv6)
                return ip.MapToIPv4();
            if (ip.AddressFamily == AddressFamily.InterNetworkV6 && ip.ScopeId != 0)
                return new IPAddress(ip.GetAddressBytes());
            return ip;
        }

        private static Network ParseEntry(string raw)
        {
            var slash = raw.IndexOf('/');
            var addressText = slash < 0 ? raw : raw.Substring(0, slash);
            IPAddress ip;
            // IPAddress.TryParse accepts forms such as "10" or "1.2.3"; only full dotted quads and
            // colon forms are taken.
            if (addressText.IndexOf(':') < 0 && addressText.Split('.').Length != 4)
                throw new ArgumentException("Invalid IP address or CIDR range: " + raw);
            if (addressText.IndexOf('%') >= 0 || !IPAddress.TryParse(addressText, out ip))
                throw new ArgumentException("Invalid IP address or CIDR range: " + raw);
            var mapped = ip.AddressFamily == AddressFamily.InterNetworkV6 && ip.IsIPv4MappedToIPv6;
            ip = Canonical(ip);
            var total = ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
            var bits = total;
            if (slash >= 0)
            {
                var bitsText = raw.Substring(slash + 1);
                if (bitsText.Length == 0 || bitsText.Length > 3 || !int.TryParse(bitsText, NumberStyles.None, CultureInfo.InvariantCulture, out bits))
                    throw new ArgumentException("Invalid CIDR prefix length: " + raw);
                // A mapped IPv6 prefix counts the 96 mapping bits.
                if (mapped)
                    bits -= 96;
                if (bits < 0 || bits > total)
                    throw new ArgumentException("Invalid CIDR prefix length: " + raw);
            }
            var bytes = ip.GetAddressBytes();
            for (var i = 0; i < bytes.Length; i++)
            {
                var keep = bits - i * 8;
                if (keep <= 0)
                    bytes[i] = 0;
                else if (keep < 8)
                    bytes[i] &= (byte)(0xFF << (8 - keep));
            }
            return new Network(bytes, bits);
        }

        private sealed class Network
        {
            private readonly byte[] prefix;
            private readonly int bits;

            internal Network(byte[] prefix, int bits)
            {
                this.prefix = prefix;
                this.bits = bits;
                Text = new IPAddress(prefix) + "/" + bits.ToString(CultureInfo.InvariantCulture);
            }

            internal string Text { get; private set; }

            internal bool Contains(byte[] address)
            {
                if (address.Length != prefix.Length)
                    return false;
                for (var i = 0; i < prefix.Length; i++)
                {
                    var keep = bits - i * 8;
                    if (keep <= 0)
                        return true;
                    var mask = keep >= 8 ? 0xFF : (0xFF << (8 - keep)) & 0xFF;
                    if ((address[i] & mask) != prefix[i])
                        return false;
                }
                return true;
            }
        }
    }
}
