using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace ArcEngine.ArcCmds.Node.Pc
{
    /// <summary>
    /// A PC93 talk, chat or announcement: PC93^origin^id^to^from^via^text^original node^ip^Hnn^.
    /// To is a call for talk, "*" for all, "SYSOP", "WX", "LOCAL" or a chat group; a caret in the
    /// text travels as %5E.
    /// </summary>
    internal sealed class Pc9xMessage
    {
        private const int MaxLength = 2048, MaxText = 512;
        private static readonly Regex IdPattern = new Regex(@"\A[0-9]{1,5}(?:\.[0-9]{1,12})?\z", RegexOptions.CultureInvariant);
        private static readonly Regex TargetPattern = new Regex(@"\A(?:\*|[A-Za-z0-9#/_.-]{1,40})\z", RegexOptions.CultureInvariant);
        private static readonly Regex HopPattern = new Regex(@"\AH[0-9]{1,2}\z", RegexOptions.CultureInvariant);

        internal string Origin { get; set; }
        internal string Id { get; set; }
        internal string To { get; set; }
        internal string From { get; set; }
        internal string Via { get; set; }
        internal string Text { get; set; }
        internal string OriginalNode { get; set; }

        /// <summary>Address of the sending user, or empty when it is not disclosed.</summary>
        internal string Ip { get; set; }

        internal int Hops { get; set; }

        /// <summary>
        /// Accepts a PC93 line with or without the ip field. Calls, id, target, hop field and
        /// length are checked; any failure gives false and a null message.
        /// </summary>
        internal static bool TryParse(string line, out Pc9xMessage message)
        {
            message = null;
            if (line == null || line.Length > MaxLength || line.Any(c => c < 32 || c > 126)) return false;
            string[] f = line.TrimEnd('~').TrimEnd('^').Split('^');
            if ((f.Length != 9 && f.Length != 10) || f[0] != "PC93") return false;
            string hop = f[f.Length - 1];
            if (!HopPattern.IsMatch(hop)) return false;
            if (!Pc92Frame.IsCall(f[1]) || !IdPattern.IsMatch(f[2])
                || !decimal.TryParse(f[2], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal id) || id >= 86400m) return false;
            if (!TargetPattern.IsMatch(f[3]) || !Pc92Frame.IsCall(f[4]) || (f[5].Length != 0 && f[5] != "*" && f[5] != "LOCAL" && !Pc92Frame.IsCall(f[5]))) return false;
            if (f[6].Length > MaxText || !Pc92Frame.IsCall(f[7])) return false;
            string ip = f.Length == 10 ? f[8].Trim() : string.Empty;
            if (ip.Length != 0 && NormalizeIp(ip) == null) return false;
            message = new Pc9xMessage
            {
                Origin = f[1], Id = f[2], To = f[3], From = f[4], Via = f[5].Length == 0 ? "*" : f[5], Text = f[6], OriginalNode = f[7],
                Ip = ip.Length == 0 ? string.Empty : NormalizeIp(ip),
                Hops = int.Parse(hop.Substring(1), CultureInfo.InvariantCulture)
            };
            return true;
        }

        /// <summary>The PC93 line with the given hop count.</summary>
        internal string Encode(int hops)
        {
            return "PC93^" + Origin + "^" + Id + "^" + To + "^" + From + "^" + Via + "^" + Text + "^" + OriginalNode + "^"
                + (Ip ?? string.Empty) + "^H" + Math.Max(0, Math.Min(99, hops)).ToString(CultureInfo.InvariantCulture) + "^";
        }

        /// <summary>
        /// The form for links without PC9x: PC10 for talk to a call, otherwise PC12, where WX and
        /// SYSOP become the WX and sysop flags of an announcement to all.
        /// </summary>
        internal string Legacy()
        {
            string hops = "H" + Math.Max(1, Math.Min(99, Hops)).ToString(CultureInfo.InvariantCulture);
            if (Pc92Frame.IsCall(To))
                return "PC10^" + From + "^" + To + "^" + Text + "^*^" + (Via == "*" || Via == "LOCAL" ? " " : Via) + "^" + OriginalNode + "^~";
            if (To == "WX")
                return "PC12^" + From + "^*^" + Text + "^ ^" + OriginalNode + "^1^" + hops + "^~";
            if (To == "SYSOP")
                return "PC12^" + From + "^*^" + Text + "^*^" + OriginalNode + "^0^" + hops + "^~";
            return "PC12^" + From + "^" + To + "^" + Text + "^ ^" + OriginalNode + "^0^" + hops + "^~";
        }

        /// <summary>
        /// The address in canonical text, or null when the value is not an address. An endpoint
        /// ("1.2.3.4:7300", "[2001:db8::1]:7300") gives its address, commas stand for the colons
        /// of an IPv6 address as in PC92 slots, and IPv4-mapped IPv6 gives the IPv4 form.
        /// </summary>
        internal static string NormalizeIp(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            string text = value.Trim();
            if (text.IndexOf(':') < 0 && text.IndexOf(',') >= 0) text = text.Replace(',', ':');
            IPAddress address;
            if (!IPAddress.TryParse(text, out address))
            {
                string host = null;
                if (text.StartsWith("[", StringComparison.Ordinal))
                {
                    int close = text.IndexOf(']');
                    if (close > 1) host = text.Substring(1, close - 1);
                }
                else if (text.IndexOf(':') == text.LastIndexOf(':') && text.IndexOf(':') > 0)
                {
                    host = text.Substring(0, text.IndexOf(':'));
                }
                if (host == null || !IPAddress.TryParse(host, out address)) return null;
            }
            if (address.AddressFamily != AddressFamily.InterNetwork && address.AddressFamily != AddressFamily.InterNetworkV6) return null;
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            if (address.AddressFamily == AddressFamily.InterNetworkV6) address.ScopeId = 0;
            return address.ToString();
        }

        /// <summary>True when a PC61 address field holds an IP address.</summary>
        internal static bool IsSpotterIp(string value)
        {
            return value != null && value.Length <= 64 && NormalizeIp(value) != null;
        }

        /// <summary>
        /// Turns a PC11 line into the PC61 that carries the spotter's address, keeping its hop
        /// field; null when the line is not a PC11 or the address is unusable.
        /// </summary>
        internal static string WithSpotterIp(string wire, string ip)
        {
            string address = NormalizeIp(ip);
            if (address == null || wire == null) return null;
            string[] f = wire.TrimEnd('~').TrimEnd('^').Split('^');
            if (f.Length != 9 || f[0] != "PC11" || !HopPattern.IsMatch(f[8])) return null;
            return "PC61^" + string.Join("^", f.Skip(1).Take(7)) + "^" + address + "^" + f[8] + "^~";
        }
    }
}
