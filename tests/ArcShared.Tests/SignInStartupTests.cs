/*
 * Tests for the sign-in startup rules: which command lines may launch the server, and whether the
 * current user's registry preference requests a start. The preference key name comes from
 * SignInStartup.TaskName over the installation folder, installed identity and account SID, under a
 * fixed prefix in HKEY_CURRENT_USER. The constructor creates a unique installation folder and
 * computes that key. Dispose deletes both.
 */
using System;
using System.IO;
using ArcShared.ArcUtils;
using Microsoft.Win32;
using Xunit;

namespace ArcShared.Tests
{
    /// <summary>
    /// The rules "ArcServer.exe --sign-in &lt;id&gt;" and the sign-in launcher start by: the launch
    /// shape and identity, and the per-user preference keyed by installation, identity and account.
    /// </summary>
    public class SignInStartupTests : IDisposable
    {
        private const string Preferences = @"Software\AR-Cluster\SignInStartup\";
        /// <summary>
        /// Static, so every test in a run shares one installed identity. The key computed in the
        /// constructor depends on it.
        /// </summary>
        private static readonly Guid Installed = Guid.NewGuid();
        private readonly string installation = Path.Combine(Path.GetTempPath(), "arc-signin-" + Guid.NewGuid().ToString("N"));
        private readonly string key;

        public SignInStartupTests()
        {
            Directory.CreateDirectory(installation);
            // Recomputing the key the same way the code under test names it lets the tests write
            // the exact value it reads.
            key = Preferences + SignInStartup.TaskName(installation, Installed.ToString("D"), AccountSid());
        }

        public void Dispose()
        {
            // The false argument keeps this from throwing when a test never created the key.
            Registry.CurrentUser.DeleteSubKeyTree(key, false);
            Directory.Delete(installation, true);
        }

        private static string AccountSid()
        {
            // On Windows the SID comes from the current Windows identity. Elsewhere a SID-like
            // string is built from the process uid.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) return System.Security.Principal.WindowsIdentity.GetCurrent().User.Value;
            foreach (var line in File.ReadAllLines("/proc/self/status"))
                if (line.StartsWith("Uid:", StringComparison.Ordinal)) return "S-1-22-1-" + line.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[1];
            throw new InvalidOperationException();
        }

        [Theory]
        [InlineData("ArcServer.exe --sign-in {id}", true)]
        [InlineData("ArcServer.exe --signin {id}", false)]
        [InlineData("ArcServer.exe --sign-in 11111111-2222-3333-4444-555555555555", false)]
        [InlineData("ArcServer.exe --sign-in not-a-guid", false)]
        [InlineData("ArcServer.exe --sign-in {id} extra", false)]
        public void LaunchMustNameTheInstalledIdentity(string line, bool allowed)
        {
            // Only the exact three tokens with the --sign-in switch and the installed GUID are
            // allowed. A misspelled switch, another GUID, a non-GUID or an extra token are
            // refused.
            Assert.Equal(allowed, SignInStartup.AllowedLaunch(line.Replace("{id}", Installed.ToString("D")).Split(' '), Installed));
        }

        [Fact]
        public void FreshInstallationWithoutIdentityIsNeverLaunched()
        {
            // The empty GUID is refused even when the command line names it exactly.
            Assert.False(SignInStartup.AllowedLaunch(new[] { "ArcServer.exe", "--sign-in", Guid.Empty.ToString("D") }, Guid.Empty));
        }

        [Fact]
        public void StartIsRequestedOnlyByThisInstallationsEnabledPreference()
        {
            // With no key yet, no start is requested.
            Assert.False(SignInStartup.Requested(installation, Installed.ToString("D")));
            using (var preference = Registry.CurrentUser.CreateSubKey(key)) preference.SetValue("Enabled", 1, RegistryValueKind.DWord);
            Assert.True(SignInStartup.Requested(installation, Installed.ToString("D")));
            // Another identity names a different key, so the enabled value written above does not
            // apply to it.
            Assert.False(SignInStartup.Requested(installation, Guid.NewGuid().ToString("D")));
            using (var preference = Registry.CurrentUser.CreateSubKey(key)) preference.SetValue("Enabled", 0, RegistryValueKind.DWord);
            // A zero Enabled value turns the request off again.
            Assert.False(SignInStartup.Requested(installation, Installed.ToString("D")));
            // A relative installation path is refused with an exception rather than treated as
            // false.
            Assert.Throws<ArgumentException>(() => SignInStartup.Requested("relative", Installed.ToString("D")));
        }
    }
}
