/*
 * Holds the QRZ XML lookup settings and stores the password only as base64 DPAPI ciphertext, tied
 * to the current Windows user and a fixed entropy. Password is the editing surface: it shows a
 * mask, ignores the mask when it is written back and encrypts any other value; ReadPassword
 * decrypts the stored value for use.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using ArcEngine.ArcIo.ArcWeb;

namespace ArcEngine.ArcServerConfig
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public sealed class QrzCfg
    {
        /// <summary>
        /// Saved blobs can be unprotected only with this same entropy.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ARC6.6 QRZ XML credentials");
        internal readonly QrzXmlLookupClient Client = new QrzXmlLookupClient();

        [DisplayName("QRZ Username")]
        [Description("Account username for the QRZ XML callsign lookup service. This is separate from the Logbook API key.")]
        public string Username { get; set; } = string.Empty;

        /// <summary>
        /// This ciphertext is the serialized form, and it is hidden from the property grid.
        /// </summary>
        [Browsable(false)]
        public string ProtectedPassword { get; set; } = string.Empty;

        /// <summary>
        /// XmlIgnore keeps the plaintext and the mask out of the saved settings.
        /// </summary>
        [XmlIgnore, PasswordPropertyText(true), DisplayName("QRZ Password"), Description("Enter the XML account password locally. Saved encrypted for the current Windows account on this computer. Re-enter after changing computer or Windows account. Clear this field to remove the saved password.")]
        public string Password
        {
            get { return string.IsNullOrEmpty(ProtectedPassword) ? string.Empty : "********"; }
            set
            {
                // The grid writes the displayed mask back on edits, so that value means the
                // password is unchanged.
                if (value == "********") return;
                ProtectedPassword = string.IsNullOrEmpty(value) ? string.Empty : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser));
            }
        }

        internal string ReadPassword()
        {
            // Unprotect throws a CryptographicException when the blob came from another Windows
            // account or computer.
            return string.IsNullOrEmpty(ProtectedPassword) ? string.Empty : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(ProtectedPassword), Entropy, DataProtectionScope.CurrentUser));
        }

        [Description("QRZ XML is reserved for the subscription holder's personal sysop tools. It is not available as a public connected-user command. No automatic lookups.")]
        public bool Enabled { get; set; }

        public override string ToString()
        {
            return Enabled ? "Enabled (manual lookups)" : "Disabled";
        }
    }
}
