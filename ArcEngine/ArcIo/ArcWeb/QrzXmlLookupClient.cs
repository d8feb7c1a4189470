/*
 * Looks up one callsign through the QRZ XML service and returns printable lines, including for
 * failures. Lookup logs in when no session key is held, queries with that key, and retries once
 * through a fresh login when the reply shows the session is unusable. It then formats the Callsign
 * record. Replies pass through Parse, which bounds and validates the XML. The exchange delegate,
 * which by default is Download's HTTPS form POST, carries every request.
 */
using ArcShared.ArcUtils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace ArcEngine.ArcIo.ArcWeb
{
    /// <summary>
    /// HTTPS client for QRZ XML. It reuses the session key between lookups,
    /// serializes access, and re-authenticates when the session is missing or rejected.
    /// </summary>
    internal sealed class QrzXmlLookupClient
    {
        /// <summary>
        /// The character cap is applied twice: while Download reads the reply and as the XmlReader
        /// document limit.
        /// </summary>
        private const int MaximumResponse = 262144;
        private readonly object gate = new object();
        /// <summary>
        /// Takes form fields and returns the raw XML reply; passing another delegate replaces the
        /// network call.
        /// </summary>
        private readonly Func<Dictionary<string, string>, string> exchange;
        /// <summary>
        /// The credential identity that the cached session belongs to; when a different identity
        /// arrives, the session is dropped.
        /// </summary>
        private string owner;
        private string session;
        internal QrzXmlLookupClient() : this(Download) { }
        internal QrzXmlLookupClient(Func<Dictionary<string, string>, string> exchange) { this.exchange = exchange; }
        internal List<string> Lookup(string username, string password, string credentialIdentity, string callsign)
        {
            // Does not wait for the lock: a concurrent caller gets the busy message straight away,
            // and because this return comes before the try block, finally never releases a lock
            // that was not taken.
            if (!Monitor.TryEnter(gate)) return new List<string>{"QRZ lookup is busy. Please try again shortly."};
            try
            {
                if (owner != credentialIdentity) { owner = credentialIdentity; session = null; }
                // Two passes: the first may use a stale cached key, and a session failure clears
                // it so the second pass logs in again.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    if (string.IsNullOrEmpty(session))
                    {
                        XElement login = Parse(exchange(new Dictionary<string, string>{{"username", username}, {"password", password}, {"agent", "ARC6.6"}}));
                        string loginError = SessionValue(login, "Error"); session = SessionValue(login, "Key");
                        // A login counts as failed when Error has text or no Key came back.
                        if (!string.IsNullOrEmpty(loginError) || string.IsNullOrEmpty(session)) { session = null; return new List<string>{Explain(loginError, true)}; }
                    }
                    XElement root = Parse(exchange(new Dictionary<string, string>{{"s", session}, {"callsign", callsign}}));
                    string error = SessionValue(root, "Error"); string key = SessionValue(root, "Key");
                    // Each reply may carry a renewed key, which replaces the cached one; a reply
                    // without a key clears it.
                    session = string.IsNullOrEmpty(key) ? null : key;
                    // For example, the error "Session Timeout" on pass 0 clears the key and loops
                    // to a new login, while the same error on pass 1 returns the renewal message.
                    // A reply with neither a key nor an error is treated the same way.
                    bool sessionUnavailable = error.IndexOf("session", StringComparison.OrdinalIgnoreCase) >= 0 || error.IndexOf("invalid key", StringComparison.OrdinalIgnoreCase) >= 0 || error.IndexOf("key expired", StringComparison.OrdinalIgnoreCase) >= 0 || (string.IsNullOrEmpty(key) && string.IsNullOrEmpty(error));
                    if (sessionUnavailable) { session = null; if (attempt == 0) continue; return new List<string>{"QRZ session could not be renewed. Please try again later."}; }
                    // Other errors are translated; for example, "Not found: XYZ" becomes "Callsign
                    // not found in QRZ."
                    if (error.Length != 0) return new List<string>{Explain(error, false)};
                    var record = root.Elements().FirstOrDefault(x => x.Name.LocalName == "Callsign");
                    // A reply with no error and no Callsign element is explained from its Message
                    // text.
                    if (record == null) return new List<string>{Explain(SessionValue(root, "Message"), false)};
                    var lines = new List<string> { "QRZ XML callsign lookup: " + Field(record, "call"), "Callsign information provided by QRZ.com" };
                    // Joins first name and name while skipping empty parts, so fname "Ann" with an
                    // empty name gives "Ann".
                    Add(lines, "Name", string.Join(" ", new[] { Field(record, "fname"), Field(record, "name") }.Where(x => x.Length != 0)));
                    Add(lines, "Address", Field(record, "addr1")); Add(lines, "City", Field(record, "addr2")); Add(lines, "State", Field(record, "state")); Add(lines, "Postal code", Field(record, "zip")); Add(lines, "Country", Field(record, "country")); Add(lines, "Grid", Field(record, "grid")); Add(lines, "Latitude", Field(record, "lat")); Add(lines, "Longitude", Field(record, "lon")); Add(lines, "CQ zone", Field(record, "cqzone")); Add(lines, "ITU zone", Field(record, "ituzone")); Add(lines, "QSL manager", Field(record, "qslmgr")); Add(lines, "Email", Field(record, "email"));
                    if (SessionValue(root, "Message").IndexOf("subscription", StringComparison.OrdinalIgnoreCase) >= 0) lines.Add("QRZ reports a subscription restriction; some fields may be unavailable.");
                    if (string.IsNullOrEmpty(key)) session = null;
                    return lines;
                }
                return new List<string>{"QRZ session could not be renewed. Please try again later."};
            }
            catch (Exception) { session = null; return new List<string>{"QRZ lookup unavailable. Check the node's QRZ settings or try again later."}; }
            finally { Monitor.Exit(gate); }
        }
        /// <summary>
        /// Checks run in order and the first match wins, so text that mentions both a subscription
        /// and a limit gets the subscription message; login selects only the fallback wording.
        /// </summary>
        private static string Explain(string error, bool login)
        {
            string e = error ?? string.Empty;
            if (e.IndexOf("subscription", StringComparison.OrdinalIgnoreCase) >= 0 || e.IndexOf("subscriber", StringComparison.OrdinalIgnoreCase) >= 0) return "QRZ XML subscription is required or has expired. Please contact your sysop.";
            if (e.IndexOf("limit", StringComparison.OrdinalIgnoreCase) >= 0) return "QRZ lookup limit reached. Please try again later.";
            if (e.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0) return "Callsign not found in QRZ.";
            if (e.IndexOf("session", StringComparison.OrdinalIgnoreCase) >= 0) return "QRZ session could not be renewed. Please try again later.";
            return login ? "QRZ authentication failed. Please contact your sysop." : "QRZ could not complete this lookup. Please try again later.";
        }
        private static XElement Parse(string xml)
        {
            // DTDs are prohibited, no resolver is set, and size is capped; a root other than
            // QRZDatabase throws, and Lookup catches that.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaximumResponse };
            using (var text = new StringReader(xml)) using (var reader = XmlReader.Create(text, settings)) { var root = XElement.Load(reader); if (root.Name.LocalName != "QRZDatabase") throw new FormatException("Unexpected XML response"); return root; }
        }
        /// <summary>
        /// Returns the trimmed text of the named child of Session, or an empty string and never
        /// null, so callers use IndexOf and Length directly.
        /// </summary>
        private static string SessionValue(XElement root, string name)
        { var session = root.Elements().FirstOrDefault(x => x.Name.LocalName == "Session"); var child = session == null ? null : session.Elements().FirstOrDefault(x => x.Name.LocalName == name); return child == null ? string.Empty : child.Value.Trim(); }
        /// <summary>
        /// Keeps at most 160 characters, turns control characters into spaces and trims, so
        /// "Main\tSt" becomes "Main St".
        /// </summary>
        private static string Field(XElement root, string name)
        { var child = root.Elements().FirstOrDefault(x => x.Name.LocalName == name); if (child == null) return string.Empty; return new string(child.Value.Take(160).Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim(); }
        /// <summary>
        /// Empty values add no line; others are indented two spaces.
        /// </summary>
        private static void Add(List<string> output, string name, string value) { if (value.Length != 0) output.Add("  " + name + ": " + value); }
        /// <summary>
        /// Throws when the node is offline. Otherwise it POSTs the fields without following
        /// redirects and with 6-second timeouts, and throws on any status except 200.
        /// </summary>
        private static string Download(Dictionary<string, string> fields)
        {
            if (RecoveryRuntime.IsOffline) throw new InvalidOperationException("Offline lookup blocked");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://xmldata.qrz.com/xml/current/");
            request.Method = "POST"; request.ContentType = "application/x-www-form-urlencoded"; request.AllowAutoRedirect = false;
            request.Timeout = 6000; request.ReadWriteTimeout = 6000; request.UserAgent = "ARC6.6";
            // Every key and value is percent-escaped, so "/" in a callsign is sent as %2F.
            byte[] data = Encoding.UTF8.GetBytes(string.Join("&", fields.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value))));
            request.ContentLength = data.Length;
            using (Stream write = request.GetRequestStream()) write.Write(data, 0, data.Length);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK) throw new WebException("QRZ response unavailable");
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8, true))
                {
                    var output = new StringBuilder(); char[] buffer = new char[4096]; int count;
                    // Reads in 4096-character chunks and throws as soon as a chunk would push the
                    // total past the cap; for example, 262000 buffered characters plus a full
                    // chunk throws.
                    while ((count = reader.Read(buffer, 0, buffer.Length)) != 0) { if (output.Length + count > MaximumResponse) throw new FormatException("Response too large"); output.Append(buffer, 0, count); }
                    return output.ToString();
                }
            }
        }
    }
}
