/*
 * Tests for the shared rules: normalising and refusing callsigns, validating the server call,
 * matching addresses against IP ranges, preserving other settings in the identity store, and
 * allowing one installation lease at a time. The identity-store and lease tests work on unique
 * temporary paths that are deleted in finally blocks.
 */
using System;
using System.IO;
using ArcShared.ArcUtils;
using Xunit;

namespace ArcShared.Tests
{
    public class ArcUtilsRulesTests
    {
        /// <summary>
        /// A telnet login is trimmed and uppercased and loses leading zeros in its suffix. A suffix
        /// of zero is dropped entirely, while a slash suffix such as /P is kept.
        /// </summary>
        [Theory]
        [InlineData(" g4abc-07 ", "G4ABC-7")]
        [InlineData("G4ABC-0", "G4ABC")]
        [InlineData("w1aw/p", "W1AW/P")]
        public void TelnetLoginCallIsNormalised(string typed, string expected)
        {
            string call;
            Assert.True(UtilsCallsign.TryNormalizeTelnetUserCall(typed, out call));
            Assert.Equal(expected, call);
        }

        /// <summary>
        /// Refused inputs are all digits, no digits at all, a non-numeric suffix, and an HTTP
        /// request line. A refused call must come back null.
        /// </summary>
        [Theory]
        [InlineData("12345")]
        [InlineData("HELLO")]
        [InlineData("G4ABC-X")]
        [InlineData("GET / HTTP/1.1")]
        public void BadLoginCallIsRefused(string typed)
        {
            string call;
            Assert.False(UtilsCallsign.TryNormalizeTelnetUserCall(typed, out call));
            Assert.Null(call);
        }

        [Fact]
        public void ServerCallMustNameItsDataFolder()
        {
            // The server call gets the same trimming, uppercasing and suffix cleanup. Unlike a
            // login, a slash suffix or embedded spaces throw instead.
            Assert.Equal("W1AW-2", ServerIdentity.ValidateCall(" w1aw-02 "));
            Assert.Throws<ArgumentException>(() => ServerIdentity.ValidateCall("W1AW/P"));
            Assert.Throws<ArgumentException>(() => ServerIdentity.ValidateCall("N0T A CALL"));
        }

        [Fact]
        public void IpListMatchesAddressesInsideItsRanges()
        {
            // Entries are separated by CRLF and may mix IPv4 and IPv6. A bare address without a
            // prefix length is expected to match only itself.
            IpNetworkList list = IpNetworkList.Parse("192.0.2.0/24\r\n2001:db8::/32\r\n198.51.100.7");

            // Match returns the text of the matching entry, not the address tested.
            Assert.Equal("192.0.2.0/24", list.Match("192.0.2.200"));
            // A trailing port is expected to be ignored before matching.
            Assert.Equal("192.0.2.0/24", list.Match("192.0.2.9:4242"));
            // An IPv4-mapped IPv6 address is expected to match the IPv4 range.
            Assert.NotNull(list.Match("::ffff:192.0.2.1"));
            Assert.NotNull(list.Match("2001:db8:1::5"));
            Assert.NotNull(list.Match("198.51.100.7"));
            Assert.Null(list.Match("198.51.100.8"));
            // Text that is not an address gives null rather than an exception.
            Assert.Null(list.Match("not an address"));
            // A /33 prefix exceeds the 32 bits of an IPv4 address and must make Parse throw.
            Assert.Throws<ArgumentException>(() => IpNetworkList.Parse("192.0.2.0/33"));
        }

        [Fact]
        public void IdentityStoreKeepsTheOtherSettings()
        {
            string path = Path.Combine(Path.GetTempPath(), "arc-identity-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                // The file already holds an unrelated setting, which Write must leave in place.
                File.WriteAllText(path, "<ArcServer><Configuration><LazyLoad>true</LazyLoad></Configuration></ArcServer>");
                var identity = new ServerIdentity { Call = "W1AW", Id = Guid.NewGuid() };

                ServerIdentityStore.Write(path, identity);
                ServerIdentity read = ServerIdentityStore.Read(path);

                Assert.Equal("W1AW", read.Call);
                Assert.Equal(identity.Id, read.Id);
                Assert.Contains("<LazyLoad>true</LazyLoad>", File.ReadAllText(path));
                // A hand-written record with a lowercase call is refused on Read, so Read
                // validates rather than normalises.
                File.WriteAllText(path, "<ArcServer><ServerIdentity><Call>w1aw</Call><Id>" + identity.Id + "</Id></ServerIdentity></ArcServer>");
                Assert.Throws<InvalidDataException>(() => ServerIdentityStore.Read(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void SecondLeaseOnOneInstallationIsRefused()
        {
            string directory = Path.Combine(Path.GetTempPath(), "arc-lease-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            try
            {
                using (InstallationLease.AcquireForRuntime(directory))
                {
                    // A mutex is re-entrant for its owning thread, so the second holder asks from another one.
                    Exception refused = null;
                    // Any exception is captured on the other thread and checked after Join.
                    var other = new System.Threading.Thread(() => { try { InstallationLease.AcquireForRuntime(directory).Dispose(); } catch (Exception ex) { refused = ex; } });
                    other.Start();
                    other.Join();
                    Assert.IsType<InvalidOperationException>(refused);
                }
                // After the first lease is disposed, the same directory can be leased again.
                InstallationLease.AcquireForRuntime(directory).Dispose();
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }
    }
}
