using System;
using System.IO;

namespace ArcShared.ArcUtils
{
    /// <summary>
    /// The server's callsign and its stable installation id, stored at /ArcServer/ServerIdentity
    /// (elements Call and Id) in ArcServerCfg.xml.
    /// </summary>
    public sealed class ServerIdentity
    {
        /// <summary>Canonical callsign with optional numeric SSID, e.g. "W1AW" or "W1AW-2".</summary>
        public string Call { get; set; }

        public Guid Id { get; set; }

        /// <summary>
        /// Returns the canonical form of a server callsign: trimmed, upper-case, a valid call
        /// without portable prefix or suffix, an optional numeric SSID without leading zeros, and
        /// usable as the instance folder name. Throws ArgumentException otherwise.
        /// </summary>
        public static string ValidateCall(string call)
        {
            var text = (call ?? string.Empty).Trim().ToUpperInvariant();
            string normalized;
            if (text.IndexOf('/') >= 0 || !UtilsCallsign.TryNormalizeTelnetUserCall(text, out normalized))
                throw new ArgumentException("Enter a valid callsign with an optional numeric SSID, for example W1AW or W1AW-1.", "call");
            try
            {
                return ServerDataPaths.NormalizeInstanceId(normalized);
            }
            catch (ArgumentException ex)
            {
                throw new ArgumentException("The callsign " + normalized + " cannot name this server's data folder.", "call", ex);
            }
        }

        /// <summary>
        /// Throws InvalidDataException unless Call is already canonical and Id is set.
        /// </summary>
        public void Validate()
        {
            string canonical;
            try
            {
                canonical = ValidateCall(Call);
            }
            catch (ArgumentException ex)
            {
                throw new InvalidDataException("The server identity callsign is invalid: " + ex.Message, ex);
            }
            if (!string.Equals(canonical, Call, StringComparison.Ordinal))
                throw new InvalidDataException("The server identity callsign is not in canonical form: " + Call);
            if (Id == Guid.Empty)
                throw new InvalidDataException("The server identity has no installation id.");
        }

        public ServerIdentity Copy()
        {
            return new ServerIdentity { Call = Call, Id = Id };
        }
    }
}
