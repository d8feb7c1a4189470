/*
 * Tests for the update check: building a manifest, accepting or refusing it, verifying a
 * downloaded kit, and choosing the update channel. A string builder fills in a manifest whose
 * fields each test can override one at a time. The Parse helper runs it through
 * UpdateDelivery.Parse with the trial channel, the x64 architecture and a fixed clock.
 * VerifyArtifact is checked against a small temporary file. UpdateChannelPreferences is driven
 * through one preferences file in a unique temporary folder: Load, then MarkStablePublished, then
 * SaveExplicit, reading Recommended after each step.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ArcServer;
using Xunit;

namespace ArcServer.Tests
{
    /// <summary>
    /// The update check as the update window joins it: the channel it asks for, the manifest it
    /// accepts, and the size/SHA-256 check of the downloaded kit.
    /// </summary>
    public class UpdateDeliveryTests
    {
        /// <summary>
        /// Fixed clock handed to Parse, so the time checks do not depend on when the tests run. It
        /// sits one hour after the default PublishedUtc and well before the default ExpiresUtc,
        /// seven days after publication.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// A fixed 64-digit hex value written into every manifest's Sha256 element. The kit test
        /// also uses it as a hash that does not match its three-byte file.
        /// </summary>
        private const string Hash = "022DA37BE78887D18788EF154DE4F6CF2EFB57D8DD4ECDC655ED78D27E199D28";

        /// <summary>
        /// Each optional argument replaces exactly one element of a valid manifest. Extra is
        /// inserted just before the closing root tag, so a test can add a duplicate element without
        /// changing the others.
        /// </summary>
        private static string Manifest(string version = "6.6.142.0", string channel = "trial", string published = "2026-12-14T11:00:00Z",
            string expires = "2026-12-21T11:00:00Z", string artifact = "https://update-source.example/updates/arc6/ARC6-6.6.142.0-x64.zip", string extra = "")
        {
            // Bytes, Sha256, Architecture, ReleaseNotes and Urgency are fixed here. Only the
            // parameters above vary between cases.
            return "<Arc6Update schema=\"1\"><Version>" + version + "</Version><Architecture>x64</Architecture><Channel>" + channel +
                "</Channel><PublishedUtc>" + published + "</PublishedUtc><ExpiresUtc>" + expires + "</ExpiresUtc><Artifact>" + artifact +
                "</Artifact><Bytes>6273</Bytes><Sha256>" + Hash + "</Sha256><ReleaseNotes>Fixes.</ReleaseNotes><Urgency>normal</Urgency>" + extra + "</Arc6Update>";
        }

        private static UpdateRelease Parse(string xml)
        {
            // The manifest is parsed against the trial channel and x64 architecture at the fixed
            // clock. A manifest naming any other channel therefore counts as one that was not
            // asked for.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(xml))) return UpdateDelivery.Parse(stream, "trial", "x64", Now);
        }

        [Fact]
        public void ManifestOfTheAskedChannelIsAccepted()
        {
            var release = Parse(Manifest());
            Assert.Equal(new Version(6, 6, 142, 0), release.Version);
            Assert.Equal(6273, release.Bytes);
            Assert.Equal("https://update-source.example/updates/arc6/ARC6-6.6.142.0-x64.zip", release.Artifact.AbsoluteUri);
            // The manifest location is expected to come from channel and architecture alone: a
            // trial-x64.xml file in the same folder as the artifact.
            Assert.Equal("https://update-source.example/updates/arc6/trial-x64.xml", UpdateDelivery.ManifestUri("trial", "x64").AbsoluteUri);
        }

        /// <summary>
        /// Each case changes one element of an otherwise valid manifest. The cases are another
        /// channel, a version differing from the one in the artifact name, an expiry fifteen days
        /// after publication, and a publication one hour after the clock. The rest are a plain-HTTP
        /// loopback artifact, an artifact ending in .exe, and a second Urgency element.
        /// </summary>
        [Theory]
        [InlineData("channel", "stable")]
        [InlineData("version", "6.7.0.0")]
        [InlineData("expires", "2026-12-29T11:00:00Z")]
        [InlineData("published", "2026-12-14T13:00:00Z")]
        [InlineData("artifact", "http://127.0.0.1/updates/arc6/ARC6-6.6.142.0-x64.zip")]
        [InlineData("artifact", "https://update-source.example/updates/arc6/ARC6-6.6.142.0-x64.exe")]
        [InlineData("extra", "<Urgency>critical</Urgency>")]
        public void ManifestBreakingARuleIsRefused(string field, string value)
        {
            // The field name selects which Manifest parameter receives the value; any name not
            // listed falls through to extra.
            var xml = field == "channel" ? Manifest(channel: value) : field == "version" ? Manifest(version: value) : field == "expires" ? Manifest(expires: value)
                : field == "published" ? Manifest(published: value) : field == "artifact" ? Manifest(artifact: value) : Manifest(extra: value);
            Assert.Throws<InvalidDataException>(() => Parse(xml));
        }

        [Fact]
        public void KitMustMatchTheManifestSizeAndHash()
        {
            var kit = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(kit, Encoding.ASCII.GetBytes("kit"));
                string sha;
                // The expected hash is computed from the file as written, formatted as uppercase
                // hex with the dashes removed.
                using (var digest = SHA256.Create()) sha = BitConverter.ToString(digest.ComputeHash(File.ReadAllBytes(kit))).Replace("-", "");
                // The size 3 is the length of the ASCII text written above. Passing the hash in
                // lowercase shows the comparison must ignore hex letter case.
                UpdateDelivery.VerifyArtifact(kit, new UpdateRelease { Bytes = 3, Sha256 = sha.ToLowerInvariant() });
                // The right size with the wrong hash must still be refused.
                Assert.Throws<InvalidDataException>(() => UpdateDelivery.VerifyArtifact(kit, new UpdateRelease { Bytes = 3, Sha256 = Hash }));
                // The right hash with the wrong size must also be refused, so the two checks are
                // independent.
                Assert.Throws<InvalidDataException>(() => UpdateDelivery.VerifyArtifact(kit, new UpdateRelease { Bytes = 4, Sha256 = sha }));
            }
            finally { File.Delete(kit); }
        }

        [Fact]
        public void ChannelFollowsTrialUntilStableIsPublishedOrOneIsChosen()
        {
            // The unique folder is never created here, so the first Load reads a preferences file
            // that does not exist.
            var path = Path.Combine(Path.GetTempPath(), "arc-update-pref-" + Guid.NewGuid().ToString("N"), "prefs.xml");
            try
            {
                // With no stored preference the recommendation is trial.
                Assert.Equal("trial", UpdateChannelPreferences.Recommended(UpdateChannelPreferences.Load(path)));
                Assert.True(UpdateChannelPreferences.MarkStablePublished(path));
                // Once stable is marked as published, the recommendation becomes stable.
                Assert.Equal("stable", UpdateChannelPreferences.Recommended(UpdateChannelPreferences.Load(path)));
                // An explicit choice given in uppercase is accepted. It comes back lowercase and
                // overrides the published-stable mark.
                Assert.True(UpdateChannelPreferences.SaveExplicit(path, "TRIAL"));
                Assert.Equal("trial", UpdateChannelPreferences.Recommended(UpdateChannelPreferences.Load(path)));
            }
            finally { Directory.Delete(Path.GetDirectoryName(path), true); }
        }
    }
}
