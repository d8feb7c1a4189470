using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Xml.Serialization;
using ArcInterfaces.Io;

namespace ArcShared
{
    /// <summary>
    /// One incoming listener (or packet-engine adapter) as stored in the server configuration,
    /// with the login message files and the filters given to new users of that listener.
    /// </summary>
    [Serializable]
    public sealed class ServerIoCfg : IIoDeviceCfg
    {
        /// <summary>
        /// The scheme name and the iteration count are written into every verifier. Changing
        /// VerifierIterations affects only verifiers created afterwards, because verification reads
        /// the count from the stored string. Changing VerifierScheme makes every stored verifier
        /// fail to match.
        /// </summary>
        private const string VerifierScheme = "PBKDF2-SHA256";
        private const int VerifierIterations = 100000;
        private const int SaltBytes = 16;
        private const int HashBytes = 32;

        /// <summary>
        /// Every string starts empty, never null. XmlSerializer calls this constructor and then
        /// sets only the elements present, so an older file that lacks an element keeps an empty
        /// string. Id is new on each construction and is replaced by the stored value when the file
        /// has one.
        /// </summary>
        public ServerIoCfg()
        {
            Id = Guid.NewGuid();
            Description = string.Empty;
            IpAddress = string.Empty;
            ConnectTo = string.Empty;
            ConnectAs = string.Empty;
            Password = string.Empty;
            TelnetLoginPasswordVerifier = string.Empty;
            IntroLoginFile = string.Empty;
            WelcomeLoginFile = string.Empty;
            LoginErrorMsg = string.Empty;
            LogoutMsg = string.Empty;
            DefaultDxFilter = string.Empty;
            DefaultAnnFilter = string.Empty;
            DefaultWxFilter = string.Empty;
        }

        [Browsable(false)]
        public Guid Id { get; set; }

        [DisplayName("Protocol")]
        [Description("Protocol accepted on this listener.")]
        public ServerIoType Type { get; set; }

        [Description("Name shown for this listener.")]
        public string Description { get; set; }

        [Description("Start this listener when the server starts or when Setup closes.")]
        public bool Enabled { get; set; }

        [Description("TCP port of this listener.")]
        public int Port { get; set; }

        [Browsable(false)]
        public string IpAddress { get; set; }

        [Browsable(false)]
        public string ConnectTo { get; set; }

        [Browsable(false)]
        public string ConnectAs { get; set; }

        [Browsable(false)]
        public string Password { get; set; }

        /// <summary>
        /// Salted PBKDF2 verifier of the optional Telnet listener password, stored as
        /// "PBKDF2-SHA256$iterations$salt$hash" (Base64 parts); empty when no password is set.
        /// </summary>
        [Browsable(false)]
        public string TelnetLoginPasswordVerifier { get; set; }

        /// <summary>
        /// Write-only: setting a non-blank value stores a new verifier, a blank value removes the
        /// listener password. The password itself is never kept.
        /// </summary>
        [XmlIgnore]
        [DisplayName("Telnet Login Password")]
        [PasswordPropertyText(true)]
        [Description("Optional password asked of Telnet users after their callsign. Leave blank for none; the saved password is never shown.")]
        public string TelnetLoginPassword
        {
            // The getter always returns empty, so reading this property and assigning the result
            // back removes the listener password.
            get { return string.Empty; }
            // Each assignment draws a new random salt, so setting the same password twice stores
            // two different verifiers.
            set { TelnetLoginPasswordVerifier = string.IsNullOrEmpty(value) ? string.Empty : CreateVerifier(value); }
        }

        [XmlIgnore]
        [Browsable(false)]
        public bool HasTelnetLoginPassword
        {
            get { return !string.IsNullOrEmpty(TelnetLoginPasswordVerifier); }
        }

        [DisplayName("Pre-Login Welcome File")]
        [Description("Login message file sent when a user connects, before the callsign prompt.")]
        [Editor("ArcServer.ArcForms.LoginMessageEditor, ArcServer", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        public string IntroLoginFile { get; set; }

        [DisplayName("Post-Login Welcome File")]
        [Description("Login message file sent after a successful login.")]
        [Editor("ArcServer.ArcForms.LoginMessageEditor, ArcServer", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        public string WelcomeLoginFile { get; set; }

        [DisplayName("Login Error Message")]
        [Description("Text sent when the callsign is not valid. {CRLF} and {NODECALL} are expanded.")]
        [Editor("ArcServer.ArcForms.LoginMessageEditor, ArcServer", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        public string LoginErrorMsg { get; set; }

        [DisplayName("Logout Message")]
        [Description("Text sent when a user logs out. {CRLF} and {NODECALL} are expanded.")]
        [Editor("ArcServer.ArcForms.LoginMessageEditor, ArcServer", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        public string LogoutMsg { get; set; }

        [DisplayName("Default DX Filter")]
        [Description("DX filter given to new users of this listener.")]
        public string DefaultDxFilter { get; set; }

        [DisplayName("Default Announce Filter")]
        [Description("Announce filter given to new users of this listener.")]
        public string DefaultAnnFilter { get; set; }

        [DisplayName("Default WX Filter")]
        [Description("WX filter given to new users of this listener.")]
        public string DefaultWxFilter { get; set; }

        [XmlIgnore]
        [ReadOnly(true)]
        [Description("Listeners accept connections opened by remote users or nodes.")]
        public IoCategoryType Category
        {
            get { return IoCategoryType.Server; }
        }

        /// <summary>
        /// True when a listener password is set and the text matches it. The comparison takes
        /// the same time whatever the position of the first difference.
        /// </summary>
        public bool VerifyTelnetLoginPassword(string password)
        {
            // Without a verifier, no input matches, not even an empty one.
            if (!HasTelnetLoginPassword || password == null) return false;
            string[] parts = TelnetLoginPasswordVerifier.Split('$');
            int iterations;
            // NumberStyles.None rejects signs, spaces and separators. A count below 1 is refused
            // here because Rfc2898DeriveBytes throws on a count that is not positive.
            if (parts.Length != 4 || parts[0] != VerifierScheme
                || !int.TryParse(parts[1], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out iterations) || iterations < 1)
            {
                return false;
            }
            byte[] salt, expected;
            try
            {
                salt = Convert.FromBase64String(parts[2]);
                expected = Convert.FromBase64String(parts[3]);
            }
            catch (FormatException)
            {
                return false;
            }
            // An empty stored hash would let the loop below compare nothing and accept any
            // password.
            if (expected.Length == 0) return false;
            // The derived length follows the stored hash, so actual[i] stays in range for every i.
            byte[] actual = Derive(password, salt, iterations, expected.Length);
            int difference = 0;
            // OR-ing the XOR of every byte pair, with no early exit, keeps the time independent of
            // where the first mismatch lies.
            for (int i = 0; i < expected.Length; i++) difference |= expected[i] ^ actual[i];
            return difference == 0;
        }

        private static string CreateVerifier(string password)
        {
            byte[] salt = new byte[SaltBytes];
            // The salt comes from a cryptographic generator, not System.Random.
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(salt);
            byte[] hash = Derive(password, salt, VerifierIterations, HashBytes);
            // The count is written in the invariant culture to match the invariant parse in
            // VerifyTelnetLoginPassword. Base64 turns 16 salt bytes into 24 characters and 32 hash
            // bytes into 44, giving "PBKDF2-SHA256$100000$" followed by 24 characters, "$", and 44
            // characters.
            return VerifierScheme + "$" + VerifierIterations.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(hash);
        }

        private static byte[] Derive(string password, byte[] salt, int iterations, int length)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256))
            {
                return pbkdf2.GetBytes(length);
            }
        }

        public override string ToString()
        {
            // With no description on port 7300, this gives the Type name followed by " (7300)".
            string name = string.IsNullOrEmpty(Description) ? Type.ToString() : Description;
            return name + " (" + Port + ")";
        }
    }
}
