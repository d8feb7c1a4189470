/*
 * Holds the account callsign, password and XML lookup address used for online callsign lookups,
 * and shows them as an expandable group in a property grid. The constructor starts with empty
 * credentials and the standard HTTPS address. UpgradeHttpsEndpoint moves a plain-HTTP copy of that
 * standard address to HTTPS and reports whether it changed anything.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace ArcEngine.ArcServerConfig
{
    /// <summary>
    /// Class that encapsulates HamMELMELIO callsign credentials and lookup endpoint.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class HamMelmelioCfg
    {
        #region Methods

        /// <summary>
        /// Init's a new instance of the HamMelmelioCfg class.
        /// </summary>
        public HamMelmelioCfg()
        {
            Callsign = string.Empty;
            Password = string.Empty;
            Url = "https://www.hamqth.com/xml.php?";
        }

        /// <summary>
        /// Upgrades the standard HamMELMELIO HTTP endpoint to HTTPS. Custom endpoints are left unchanged.
        /// </summary>
        /// <returns>True if the URL was upgraded</returns>
        internal bool UpgradeHttpsEndpoint()
        {
            // Every check must pass before the address is rewritten: it must be an absolute http
            // URL with no user info and the default port, either the bare or the www host, and the
            // path /xml.php. Any other address counts as custom and is left as it is.
            if (!Uri.TryCreate(Url, UriKind.Absolute, out Uri uri)
                || uri.Scheme != "http"
                || uri.UserInfo.Length != 0
                || !uri.IsDefaultPort
                || (!uri.Host.Equals("hamqth.com", StringComparison.OrdinalIgnoreCase)
                    && !uri.Host.Equals("www.hamqth.com", StringComparison.OrdinalIgnoreCase))
                || !uri.AbsolutePath.Equals("/xml.php", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Swaps the scheme and drops an explicit :80 before the path, keeping the host
            // spelling and the query. For example, an http address with :80 before /xml.php
            // becomes https without the port.
            Url = Regex.Replace(Url, @"^http://((?:www\.)?hamqth\.com)(?::80)?(?=/)", "https://$1", RegexOptions.IgnoreCase);
            return true;
        }

        /// <summary>
        /// Override of ToString.
        /// </summary>
        /// <returns>String value</returns>
        public override string ToString()
        {
            // The property grid shows this text on the collapsed row.
            return @"Configure HamMELMELIO online callsign lookups";
        }

        #endregion Methods

        #region Properties

        [Description(@"Registered HamMELMELIO account callsign used to authenticate online callsign lookups; this can differ from the cluster's server callsign.")]
        public string Callsign { get; set; }

        /// <summary>
        /// The grid masks this value when it is displayed.
        /// </summary>
        [Description(@"Password for the registered HamMELMELIO account. Used with the account callsign to authenticate lookup requests.")]
        [PasswordPropertyText(true)]
        public string Password { get; set; }

        [DisplayName("Service URL")]
        [Description(@"HamMELMELIO XML service address for online callsign lookups. The standard endpoint uses HTTPS to protect credentials and responses in transit. Existing standard HTTP endpoints are upgraded automatically; custom endpoints are preserved.")]
        public string Url { get; set; }
        #endregion Properties
    }
}
