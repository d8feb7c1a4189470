/*
 * Looks up one callsign against a configured HTTP or HTTPS endpoint and returns the formatted
 * result to the requester. Exec checks the token count, calls Lookup, and turns any lookup
 * exception into one error line. Lookup first logs in with the configured callsign and password to
 * get a session_id from the XML reply. It then makes a second request with that id and the
 * callsign, deserializes the answer into a HamMelmelioDotComLookup, and FormatResult renders fixed
 * labelled lines. Download checks the scheme and the offline rule before each fetch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcEngine;
using ArcEngine.ArcCmds;
using ArcEngine.ArcCmds.Publish;
using ArcEngine.ArcServerConfig;
using ArcEngine.ArcObjs;
using ArcInterfaces;
using ArcShared.ArcUtils;
using System.Xml.Linq;

namespace ArcEngine.ArcCmds.User.Operating
{
    /// <summary>
    /// SHow/HAMMelmelio &lt;callsign&gt; - callbook lookup via www.hamqth.com.
    /// </summary>
    public class ShowHamMelmelio : IArcCmd
    {
        #region Methods

        /// <summary>
        /// Expects exactly three tokens, the command words and the callsign, so "SHow HAMMelmelio K1ABC"
        /// and "SHow/HAMMelmelio K1ABC" both need to split into three parts.
        /// </summary>
        public void Exec(NodeUserCmd cmd)
        {
            // Setting this first makes every path, the malformed-command path included, reply only
            // to the requester.
            cmd.Tx.DistroType = DistroType.ToRequester;
            if (cmd.Rx.Split.Length != 3)
            {
                cmd.Tx.Msg.Add("Error processing Show HAMMelmelio command: " + cmd.Rx.Msg);
                // The help command publishes on its own, so this path returns without making a
                // lookup or adding an arc id line.
                new ShowHamMelmelioHelp().Exec(cmd);
                return;
            }

            try
            {
                // The callsign is the third token, and the lookup settings are read from
                // configuration on every call.
                foreach (var line in Lookup(cmd.Requester.Om.ArcServerCfg.Configuration.HamMelmelio, cmd.Rx.Split[2]))
                {
                    cmd.Tx.Msg.Add(line);
                }
            }
            catch (Exception) //if bad callsign or lookup failed
            {
                // Every failure produces this same line, whether the cause is missing settings, a
                // bad URL, the offline block, a network error or bad XML. The exception details
                // are not logged here.
                cmd.Tx.Msg.Add("Error in lookup from www.hamqth.com.  Please contact your sysop for details.");
            }

            //add arc id to request if connected to non-user instance (call+ssid)
            if (cmd.Requester.ConnectState != ConnectStateType.TelnetUser)
            {
                cmd.Tx.Msg.Add(UtilsString.GetArcId(cmd.Requester.Call, cmd.Requester.Om.ThisNode.Call));
            }

            // One publish covers both a successful result and the error line.
            var p = new ArcEngine.ArcCmds.Publish.Publisher();
            p.Process(cmd);
        }

        /// <summary>Looks up a callsign on www.hamqth.com. Throws when service is off/unavailable.</summary>
        public static string[] Lookup(HamMelmelioCfg cfg, string call)
        {
            // The lookup stops before any network call if settings, callsign or password are
            // absent, and Exec catches the exception.
            if (cfg == null || string.IsNullOrEmpty(cfg.Callsign) || string.IsNullOrEmpty(cfg.Password))
            {
                throw new InvalidOperationException("HamMELMELIO settings missing");
            }

            // The credentials travel as the query parameters u and p, each percent-escaped, so a
            // password such as "a&b" is sent as "a%26b" and cannot split the query.
            string loginResponse = Download(cfg.Url, "u=" + Escape(cfg.Callsign) + "&p=" + Escape(cfg.Password));
            var login = XElement.Parse(loginResponse);
            // Matching on LocalName ignores any XML namespace, and DescendantsAndSelf also checks
            // the root element.
            var session = login.DescendantsAndSelf().FirstOrDefault(x => x.Name.LocalName == "session_id");
            // An error element anywhere in the reply rejects the login, even when a session_id is
            // present.
            if (session == null ||
                string.IsNullOrWhiteSpace(session.Value) ||
                login.DescendantsAndSelf().Any(x => x.Name.LocalName == "error"))
            {
                throw new FormatException("HamMELMELIO session missing");
            }

            var result = new HamMelmelioDotComLookup();
            // The trimmed session id, the escaped callsign and a fixed prg value form the second
            // query, and Deserialize fills result in place.
            HamMelmelioDotComLookupExt.Deserialize(result, Download(cfg.Url,
                "id=" + Escape(session.Value.Trim()) + "&callsign=" + Escape(call) + "&prg=ArClusterVer6"));
            return FormatResult(result);
        }

        private static string Escape(string value)
        {
            // Null becomes an empty string, so EscapeDataString always receives a value.
            return Uri.EscapeDataString(value ?? string.Empty);
        }

        private static string Download(string endpoint, string query)
        {
            // A relative or malformed endpoint makes the Uri constructor throw, and Exec catches
            // that exception.
            var uri = new Uri(endpoint);
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidOperationException("Unsupported HamMELMELIO URL");
            }

            // While offline, only loopback hosts such as localhost may be contacted.
            if (RecoveryRuntime.IsOffline && !uri.IsLoopback)
            {
                throw new InvalidOperationException("Offline lookup blocked");
            }

            // The separator depends on the endpoint: nothing when it already ends in "?" or "&",
            // "&" when it contains "?" elsewhere, and "?" otherwise.
            string separator = endpoint.EndsWith("?", StringComparison.Ordinal)
                               || endpoint.EndsWith("&", StringComparison.Ordinal)
                ? string.Empty : endpoint.Contains("?") ? "&" : "?";
            // Each Download creates a new client and disposes it once the string is read.
            using (var client = new DatasetWebClient())
            {
                return client.DownloadString(endpoint + separator + query);
            }
        }

        /// <summary>
        /// String concatenation turns a null field into an empty value after its label, and the
        /// last line is fixed credit text.
        /// </summary>
        private static string[] FormatResult(HamMelmelioDotComLookup item)
        {
            return new List<string> {
                "Callsign lookup from www.hamqth.com - Callsign: " + item.Callsign,
                "   Nick: " + item.Nick,
                "   Melmelio: " + item.Melmelio,
                "   Country: " + item.Country,
                "   ITU  Zone: " + item.Itu,
                "   CQ Zone: " + item.Cq,
                "   Grid: " + item.Grid,
                "   Address Name: " + item.AdrName,
                "   Address City: " + item.AdrCity,
                "   Address Zip: " + item.AdrZip,
                "   Address Country: " + item.AdrCountry,
                "   US State: " + item.UsState,
                "   US County: " + item.UsCounty,
                "   LOTW: " + item.Lotw,
                "   QSL: " + item.Qsl,
                "   EQSL: " + item.Eqsl,
                "   Latitude: " + item.Latitude,
                "   Longitude: " + item.Longitude,
                "   Continent: " + item.Continent,
                "   UTC Offset: " + item.UtcOffset,
                "   Lookups: " + item.Lookups,
                "    Free service: data provided by HamMELMELIO.com."
            }.ToArray();
        }

        #endregion
    }
}
