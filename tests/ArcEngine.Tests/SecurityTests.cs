/*
 * Drives SecurityAdmission directly with explicit monotonic times, so each cooldown, hold and
 * quarantine can be traced second by second. Episode and QuarantineCfg build repeated
 * rejected-login episodes. Other tests cover manual IP rules, per-call and per-address login and
 * session limits, manual holds, listener password failures, and persisted configuration and policy
 * files. SecurityStatePersistence checkpoints admission state to SQLite and restores it with
 * remaining times rebased onto a new clock. ManagedIpFeeds downloads a block list over HTTPS from
 * a local FeedServer. The collection attribute serializes this class with others that configure
 * ServerDataRuntime, which is process-wide.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using ArcEngine.ArcCaches;
using ArcEngine.ArcObjs;
using ArcEngine.ArcServerConfig;
using ArcShared.ArcUtils;
using Xunit;

namespace ArcEngine.Tests
{
    /// <summary>
    /// The security layer as ArcConnect, ObjectManager.InitIoDevices and TimerManager join it.
    /// Rule addresses are plain strings that nothing contacts; only the feed test connects, to
    /// 127.0.0.1. Times are monotonic seconds.
    /// </summary>
    [Collection("ServerDataRuntime")]
    public class SecurityTests : IDisposable
    {
        /// <summary>
        /// A public address; private ranges such as 10.x are used where a test needs an address
        /// that quarantine leaves alone.
        /// </summary>
        private const string Public = "5.6.7.8";
        private readonly string root = Path.Combine(Path.GetTempPath(), "arc-security-" + Guid.NewGuid().ToString("N"));

        public SecurityTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>One login per window, a 10 s cooldown, and quarantine after 2 episodes and 10 rejections.</summary>
        private static SecurityCfg QuarantineCfg()
        {
            // IpLoginLimit 1000 keeps the per-address login limit from firing, and escalation is
            // off, so only the per-call cooldown and quarantine act.
            return new SecurityCfg
            {
                LoginLimit = 1, IpLoginLimit = 1000, LoginCooldownSeconds = 10, ReconnectEscalationMode = SecurityMode.Off,
                IpQuarantineEpisodes = 2, IpQuarantineRejectedLogins = 10, IpQuarantineDurationSeconds = 600
            };
        }

        /// <summary>One enforced login cooldown with ten rejected logins; returns a time after it ends.</summary>
        private static double Episode(SecurityAdmission admission, SecurityCfg cfg, string call, string ip, double t)
        {
            // The first login in the window passes. With LoginLimit 1, each retry at t+1 to t+10
            // falls inside the 10 s cooldown and is refused, making one episode of ten rejections.
            // t+12 is past the cooldown, so the next episode starts clean.
            Assert.True(admission.Login(cfg, call, ip, t).Allowed);
            for (var retry = 1; retry <= 10; retry++)
            {
                Assert.False(admission.Login(cfg, call, ip, t + retry).Allowed);
            }
            return t + 12;
        }

        [Theory]
        [InlineData(SecurityMode.Off, true, false)]
        [InlineData(SecurityMode.Observe, true, true)]
        [InlineData(SecurityMode.Enforce, false, true)]
        public void ManualIpRulesActByMode(SecurityMode mode, bool allowed, bool reported)
        {
            var cfg = new SecurityCfg { IpBlockMode = mode, BlockedIps = "5.6.7.0/24, 10.9.9.9" };
            var admission = new SecurityAdmission();

            var decision = admission.BlockedIp(cfg, "::ffff:" + Public, "login", 0);
            Assert.Equal(allowed, decision.Allowed);
            // Observe and Enforce both report the matching rule; only Enforce refuses. Off neither
            // refuses nor reports.
            Assert.Equal(reported, decision.Reason == "manual IP block 5.6.7.0/24");
            Assert.Equal(allowed, admission.BlockedIp(cfg, "10.9.9.9", "spot", 0).Allowed);
            Assert.True(admission.BlockedIp(cfg, "5.6.8.1", "login", 0).Allowed);
        }

        [Fact]
        public void RepeatedRejectedLoginEpisodesQuarantineThePublicIp()
        {
            var cfg = QuarantineCfg();
            var admission = new SecurityAdmission();

            // One episode, however many rejections, is not enough.
            var t = Episode(admission, cfg, "G4ABC", Public, 0);
            // After one episode the rejection count is already 10 but the episode count is only 1,
            // so the address is still admitted.
            Assert.True(admission.EarlyUserIp(cfg, Public, t).Allowed);
            t = Episode(admission, cfg, "G4ABC", Public, t);

            var early = admission.EarlyUserIp(cfg, Public, t);
            Assert.False(early.Allowed);
            Assert.Equal("IQ:" + Public, early.Identity);
            // Starting from t=0 the second episode begins at 12, and its first rejection at 13
            // completes the quarantine thresholds. Episode returns 24, so 600 - (24 - 13) = 589
            // seconds remain.
            Assert.Equal(600 - 11, early.RetrySeconds);
            // Other addresses, and private ones whatever their history, stay admitted.
            Assert.True(admission.EarlyUserIp(cfg, "5.6.7.9", t).Allowed);
            // Two full episodes from a private address, then a check 30 s later: the address is
            // still admitted.
            Episode(admission, cfg, "K1ABC", "10.0.0.1", Episode(admission, cfg, "K1ABC", "10.0.0.1", t));
            Assert.True(admission.EarlyUserIp(cfg, "10.0.0.1", t + 30).Allowed);

            Assert.Equal(Public, Assert.Single(admission.Snapshot(cfg, t).Quarantines).Address);
            // ClearQuarantine returns true when a quarantine existed, and the address is admitted
            // at once at the same time t.
            Assert.True(admission.ClearQuarantine(Public));
            Assert.True(admission.EarlyUserIp(cfg, Public, t).Allowed);
        }

        /// <summary>
        /// Two logins per 30 s, a 60 s cooldown from t=2, a 90 s penalty step and a 200 s cap:
        /// retries at t=10 and t=20 move the deadline (Enforce) or only the proposal (Observe).
        /// </summary>
        [Theory]
        [InlineData(SecurityMode.Off, 42, 0, 63)]
        [InlineData(SecurityMode.Observe, 42, 182, 63)]
        [InlineData(SecurityMode.Enforce, 182, 182, 203)]
        public void LoginCooldownEscalatesUpToTheCap(SecurityMode escalation, int retry, int proposed, double recovered)
        {
            var cfg = new SecurityCfg
            {
                LoginLimit = 2, LoginWindowSeconds = 30, LoginCooldownSeconds = 60, ReconnectEscalationMode = escalation,
                ReconnectPenaltyStepSeconds = 90, ReconnectMaxPenaltySeconds = 200
            };
            var admission = new SecurityAdmission();
            // The two logins differ only in suffix and address, yet both count toward the same
            // base call.
            Assert.True(admission.Login(cfg, "G4ABC-1", "10.0.0.1", 0).Allowed);
            Assert.True(admission.Login(cfg, "G4ABC-2", "10.0.0.2", 1).Allowed);

            var refused = admission.Login(cfg, "G4ABC", "10.0.0.1", 2);
            Assert.False(refused.Allowed);
            // The identity L:G4ABC shows the limit is kept per base call; the suffix is dropped.
            Assert.Equal("L:G4ABC", refused.Identity);
            // The cooldown runs 60 s from t=2, to t=62.
            Assert.Equal(60, refused.RetrySeconds);
            admission.Login(cfg, "G4ABC", "10.0.0.1", 10);
            var again = admission.Login(cfg, "G4ABC", "10.0.0.1", 20);
            // At t=20: Off and Observe keep the deadline at 62, so 42 s remain. Enforce has
            // escalated to 2 + the 200 s cap = 202, so 182 s remain. Observe still reports the
            // escalated 182 as a proposal without applying it.
            Assert.Equal(retry, again.RetrySeconds);
            Assert.Equal(proposed, again.EscalationRetrySeconds);

            // Two seconds before recovery the login is still refused; at recovery it passes. That
            // is 63, past the deadline of 62, or 203, past the deadline of 202.
            Assert.False(admission.Login(cfg, "G4ABC", "10.0.0.1", recovered - 2).Allowed);
            Assert.True(admission.Login(cfg, "G4ABC", "10.0.0.1", recovered).Allowed);
        }

        [Fact]
        public void LoginsPerPublicIpCoolDownTheAddressForEveryCall()
        {
            var cfg = new SecurityCfg { IpLoginLimit = 3 };
            var admission = new SecurityAdmission();
            foreach (var call in new[] { "G4ABA", "G4ABB", "G4ABC" })
            {
                Assert.True(admission.Login(cfg, call, Public, 0).Allowed);
            }
            // The fourth distinct call from one address in the window trips the per-address limit,
            // named LI: plus the address.
            Assert.Equal("LI:" + Public, admission.Login(cfg, "K1ABC", Public, 1).Identity);
            // The cooldown now belongs to the address, so a fresh call from it is refused too,
            // while the same call from another address passes.
            Assert.False(admission.Login(cfg, "K1ABD", Public, 2).Allowed);
            Assert.True(admission.Login(cfg, "K1ABD", "5.6.7.9", 2).Allowed);
        }

        [Fact]
        public void ManualHoldsRefuseTheBaseCallAndTheExactIpUntilClearedOrExpired()
        {
            var cfg = new SecurityCfg();
            var admission = new SecurityAdmission();
            // Manual targets are normalized first: the call to its base form, the address from
            // IPv4-mapped form to plain IPv4.
            var call = ArCluster.NormalizeManualUserTarget(false, "g4abc-7");
            var ip = ArCluster.NormalizeManualUserTarget(true, "::ffff:10.1.2.3");
            // The call hold lasts 600 s and the address hold 60 s, both set at monotonic time 0.
            admission.SetManualHold(false, call, 600, "spam", "Sysop", 0, DateTime.UtcNow);
            admission.SetManualHold(true, ip, 60, "", "Sysop", 0, DateTime.UtcNow);

            var held = admission.Login(cfg, "G4ABC-2", Public, 1);
            Assert.False(held.Allowed);
            Assert.Equal("Manual user hold", held.PolicyProtection);
            // A call with a different suffix is held too; set at 0 for 600 s and checked at 1, 599
            // s remain.
            Assert.Equal(599, held.RetrySeconds);
            Assert.True(admission.Login(cfg, "G4ABD", Public, 1).Allowed);
            // The address hold refuses a private address, and only that exact address; it ends at
            // 60, so at 61 the address passes.
            Assert.False(admission.EarlyUserIp(cfg, "10.1.2.3", 1).Allowed);
            Assert.True(admission.EarlyUserIp(cfg, "10.1.2.4", 1).Allowed);
            Assert.True(admission.EarlyUserIp(cfg, "10.1.2.3", 61).Allowed);

            // Observe records the hold without refusing; clearing lifts it.
            cfg.LoginMode = SecurityMode.Observe;
            Assert.True(admission.Login(cfg, "G4ABC", Public, 2).Allowed);
            cfg.LoginMode = SecurityMode.Enforce;
            Assert.True(admission.ClearManualHold(false, call, 3));
            Assert.True(admission.Login(cfg, "G4ABC-2", Public, 3).Allowed);
            // A duration of 59 s is refused, while the 60 s hold above was accepted.
            Assert.Throws<ArgumentOutOfRangeException>(() => admission.SetManualHold(false, call, 59, "", "Sysop", 4, DateTime.UtcNow));
        }

        [Fact]
        public void PersistentIpAndCallsignRulesSurviveARestart()
        {
            // Points the process-wide data paths at this test's folder before any configuration is
            // created or read.
            ServerDataRuntime.Configure(ServerDataPaths.Legacy(root, "W1AW"));
            ArcServerCfg.CreateInitialConfiguration(ArcServerCfg.ConfigPath, new ServerIdentity { Call = "W1AW", Id = Guid.NewGuid() });
            var saved = ArcServerCfg.Init("W1AW");
            saved.Security.BlockedIps = Public;
            // The block is saved into the configuration and read back through a fresh Init, so it
            // comes from the stored file.
            saved.Save(true);
            // The setup data folder must exist before the policy file is written into it.
            Directory.CreateDirectory(ServerDataRuntime.SetupDataRoot);
            // The policy file holds one blocked call per line; the call is matched by its callbook
            // form, so a suffixed login is blocked too.
            LocalPolicyFiles.Save("ConnectBlock", "G4ABC\r\n", LocalPolicyFiles.Read("ConnectBlock", true));

            var security = ArcServerCfg.Init("W1AW").Security;
            var admission = new SecurityAdmission();
            Assert.False(admission.BlockedIp(security, Public, "login", 0).Allowed);
            var blocks = new ConnectBlockCache();
            Assert.True(blocks.IsBlocked(UtilsCallsign.GetTelnetUserCallbookCall("G4ABC-7")));
            Assert.False(blocks.IsBlocked("G4ABD"));
            Assert.False(admission.PersistentConnectionBlock("G4ABC", "G4ABC-7", Public, "local socket", 0).Allowed);
            // Refusing the blocked connection counts once as enforced under Connection block in
            // the snapshot summary.
            Assert.Contains(admission.Snapshot(security, 0).Summary, r => r.Protection == "Connection block" && r.Enforced == 1);
        }

        [Fact]
        public void ConcurrentSessionsAreLimitedPerBaseCallAndPublicIp()
        {
            // At most 2 sessions per base call and 3 per public address.
            var cfg = new SecurityCfg { SessionLimit = 2, IpSessionLimit = 3 };
            var admission = new SecurityAdmission();
            Guid s1 = Guid.NewGuid(), s2 = Guid.NewGuid(), s3 = Guid.NewGuid(), s4 = Guid.NewGuid(), s5 = Guid.NewGuid();
            Assert.True(admission.ReserveReplacingSession(cfg, s1, "G4ABC-1", Public, 0, null).Allowed);
            Assert.True(admission.ReserveReplacingSession(cfg, s2, "G4ABC-2", Public, 0, null).Allowed);

            // A third session for the same base call is refused even from another address, with
            // the identity C: plus the base call.
            Assert.Equal("C:G4ABC", admission.ReserveReplacingSession(cfg, s3, "G4ABC", "10.0.0.1", 0, null).Identity);
            // A session being replaced does not count against its replacement.
            Assert.True(admission.ReserveReplacingSession(cfg, s3, "G4ABC", "10.0.0.1", 0, s1).Allowed);
            Assert.True(admission.ReserveReplacingSession(cfg, s4, "K1ABC", Public, 0, null).Allowed);
            var overIp = admission.ReserveReplacingSession(cfg, s5, "K2ABC", Public, 0, null);
            Assert.False(overIp.Allowed);
            // The per-address limit reports CI: plus the address.
            Assert.Equal("CI:" + Public, overIp.Identity);

            admission.ReleaseSession(s2);
            // ReleaseSession frees s2's place, so the same reservation for s5 now passes.
            Assert.True(admission.ReserveReplacingSession(cfg, s5, "K2ABC", Public, 0, null).Allowed);
        }

        [Fact]
        public void ListenerPasswordFailuresDelayRetriesFromTheSixth()
        {
            var admission = new SecurityAdmission();
            var listener = Guid.NewGuid();
            for (var attempt = 1; attempt <= 5; attempt++)
            {
                // The first five failures, at times 1 to 5, add no delay.
                Assert.True(admission.ListenerPasswordFailure(listener, Public, attempt).Allowed);
            }
            // The sixth failure delays retries by 60 s, to t=66, for this listener and address
            // only: at 30 the address is refused, another passes.
            Assert.Equal(60, admission.ListenerPasswordFailure(listener, Public, 6).RetrySeconds);
            Assert.False(admission.ListenerPasswordStatus(listener, Public, 30).Allowed);
            Assert.True(admission.ListenerPasswordStatus(listener, "5.6.7.9", 30).Allowed);
            // The next failure after the delay raises it to 120 s; a success then clears the
            // record, so the address passes at 72.
            Assert.Equal(120, admission.ListenerPasswordFailure(listener, Public, 70).RetrySeconds);
            admission.ListenerPasswordSuccess(listener, Public, 71);
            Assert.True(admission.ListenerPasswordStatus(listener, Public, 72).Allowed);
        }

        [Fact]
        public void CheckpointRestoresHoldsQuarantinesAndCooldownsAfterRestart()
        {
            var cfg = QuarantineCfg();
            // The state file lives under this test's root, so each run starts with no checkpoint.
            var file = Path.Combine(root, "Security", "SecurityState.sqlite");
            var instance = Guid.NewGuid();
            var startUtc = new DateTime(2026, 12, 14, 4, 0, 0, DateTimeKind.Utc);
            double clock = 100;
            // The persistence gets this run's instance id, the configuration, a wall clock and a
            // monotonic clock. The wall clock is built so that monotonic 100 maps to startUtc,
            // keeping the two in step.
            using (var first = new SecurityStatePersistence(file, instance, () => cfg, () => startUtc.AddSeconds(clock - 100), () => clock))
            {
                var admission = first.Admission;
                // Two episodes from 100 end at 124, with quarantine from 113 to 713. K1ABC's
                // second login at 124 opens a 10 s cooldown, and both holds run 3600 s from 124.
                clock = Episode(admission, cfg, "W1XYZ", Public, Episode(admission, cfg, "W1XYZ", Public, clock));
                Assert.True(admission.Login(cfg, "K1ABC", "10.0.0.5", clock).Allowed);
                Assert.False(admission.Login(cfg, "K1ABC", "10.0.0.5", clock).Allowed);
                admission.SetManualHold(false, "G4ABC", 3600, "spam", "Sysop", clock, startUtc.AddSeconds(clock - 100));
                admission.SetManualHold(true, "10.1.2.3", 3600, "", "Sysop", clock, startUtc.AddSeconds(clock - 100));
            }
            // Disposing the first persistence leaves a state file behind.
            Assert.True(File.Exists(file));

            // A new process: its monotonic clock starts over, two seconds of wall time later.
            var restartUtc = startUtc.AddSeconds(clock - 100 + 2);
            // The restart's wall time is 2 s later and its monotonic clock reads 7. Each remaining
            // time is carried across and reduced by those 2 s.
            using (var second = new SecurityStatePersistence(file, instance, () => cfg, () => restartUtc, () => 7))
            {
                Assert.Null(second.Error);
                var admission = second.Admission;
                var quarantined = admission.EarlyUserIp(cfg, Public, 7);
                Assert.Equal("IQ:" + Public, quarantined.Identity);
                // 713 - 124 = 589 remained at shutdown, which is 600 - 11, and 2 more seconds have
                // passed: 587.
                Assert.Equal(600 - 11 - 2, quarantined.RetrySeconds);
                // The 10 s cooldown from 124 had all 10 s left at shutdown, so 8 remain after
                // restart; the holds likewise show 3600 - 2.
                Assert.Equal(10 - 2, admission.Login(cfg, "K1ABC", "10.0.0.5", 7).RetrySeconds);
                Assert.Equal(3600 - 2, admission.Login(cfg, "G4ABC-9", "10.0.0.6", 7).RetrySeconds);
                Assert.False(admission.EarlyUserIp(cfg, "10.1.2.3", 7).Allowed);
                Assert.Equal(2, admission.ManualHolds(7).Length);
            }

            // Another instance's file is refused and left as it is; its changes cannot be saved.
            var before = File.ReadAllBytes(file);
            using (var other = new SecurityStatePersistence(file, Guid.NewGuid(), () => cfg))
            {
                Assert.NotNull(other.Error);
                // With a different instance id the file is not loaded: the admission starts empty,
                // so a call held in the file is admitted.
                Assert.True(other.Admission.Login(cfg, "G4ABC", "10.0.0.6", 7).Allowed);
                // Changes that must be saved throw an IOException here, and the file's bytes stay
                // exactly as they were.
                Assert.Throws<IOException>(() => other.Admission.SetManualHold(false, "G4ABC", 60, "", "Sysop", 7, DateTime.UtcNow));
            }
            Assert.Equal(before, File.ReadAllBytes(file));
        }

        [Theory]
        [InlineData(ManagedIpFeedMode.Enforce, false)]
        [InlineData(ManagedIpFeedMode.Observe, true)]
        public void IpFeedDownloadedFromItsUrlRefusesOrObservesListedSources(ManagedIpFeedMode mode, bool allowed)
        {
            var cfg = new SecurityCfg();
            // The default slots name public hosts; only the test's slot is on.
            foreach (var slot in new[] { cfg.IpFeed1, cfg.IpFeed2, cfg.IpFeed3, cfg.IpFeed4, cfg.IpFeed6 })
            {
                slot.Mode = ManagedIpFeedMode.Off;
            }
            var folder = Path.Combine(root, "Security", "Feeds");
            var admission = new SecurityAdmission();
            // The body has a comment line, a single address and a /16 range followed by a ";"
            // comment.
            using (var server = new FeedServer("# test feed\n" + Public + "\n9.9.0.0/16 ; range\n"))
            {
                cfg.IpFeed5 = new ManagedIpFeedSettings { Name = "Test", Url = server.Url, Mode = mode, ExcludedSourceNetworks = "9.9.9.0/24" };
                var feeds = new ManagedIpFeeds(folder);
                // Before the first Refresh no list is loaded, so even the listed address passes.
                Assert.True(feeds.AdmitLogin(cfg, admission, "G4ABC", Public));
                feeds.Refresh(cfg, DateTime.UtcNow);

                Assert.Equal(allowed, feeds.AdmitLogin(cfg, admission, "G4ABC", "::ffff:9.9.1.2"));
                Assert.Contains(admission.Snapshot(cfg, 0).Summary, r => r.Protection == "Managed IP feed" && (allowed ? r.Observed : r.Enforced) == 1);
                Assert.True(feeds.AdmitLogin(cfg, admission, "G4ABC", "9.9.9.1"));
                Assert.True(feeds.AdmitLogin(cfg, admission, "G4ABC", "5.6.7.9"));

                // The next interval replaces the copy; a download that does not validate keeps
                // the last good one, which a restart loads.
                server.Body = "5.6.7.9\n";
                // A refresh 61 minutes later downloads again and replaces the list, so the old
                // address is no longer listed.
                feeds.Refresh(cfg, DateTime.UtcNow.AddMinutes(61));
                Assert.True(feeds.AdmitLogin(cfg, admission, "G4ABC", Public));
                server.Body = "not an address\n";
                feeds.Refresh(cfg, DateTime.UtcNow.AddMinutes(122));
                // Each of the three refreshes fetched once; the invalid body was downloaded but
                // not adopted.
                Assert.Equal(3, server.Requests);
                // The invalid download kept the last valid list, which still lists 5.6.7.9.
                Assert.Equal(allowed, feeds.AdmitLogin(cfg, admission, "G4ABC", "5.6.7.9"));
                var restarted = new ManagedIpFeeds(folder);
                // A new ManagedIpFeeds over the same folder loads that stored copy without any
                // download.
                restarted.LoadStored(cfg);
                Assert.Equal(allowed, restarted.AdmitLogin(cfg, admission, "G4ABC", "5.6.7.9"));
            }
        }

        /// <summary>
        /// Feed URLs must be HTTPS, so the feed comes from a one-request-per-connection HTTPS
        /// server on 127.0.0.1 with a fixed self-signed certificate, trusted by its hash only.
        /// </summary>
        private sealed class FeedServer : IDisposable
        {
            private readonly X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(CertificatePfx), "arc");
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            /// <summary>
            /// The process-wide validation callback is saved so Dispose can restore it for other
            /// code.
            /// </summary>
            private readonly RemoteCertificateValidationCallback previous = ServicePointManager.ServerCertificateValidationCallback;
            private readonly Thread thread;
            private int requests;

            internal FeedServer(string body)
            {
                Body = body;
                listener.Start();
                Url = "https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/feed.txt";
                // Accepts a chain with no errors, or a certificate whose hash equals this server's
                // own.
                ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) =>
                    errors == SslPolicyErrors.None || (cert != null && cert.GetCertHashString() == certificate.GetCertHashString());
                // A background thread lets the process end even if the accept loop is still
                // blocked.
                thread = new Thread(Serve) { IsBackground = true };
                thread.Start();
            }

            internal string Url { get; private set; }

            /// <summary>
            /// Body is volatile so a change made by the test thread is seen by the server thread's
            /// next response.
            /// </summary>
            internal volatile string Body;

            internal int Requests
            {
                // Read with Volatile because the server thread increments the count with
                // Interlocked.
                get { return Volatile.Read(ref requests); }
            }

            private void Serve()
            {
                try
                {
                    while (true)
                    {
                        using (var client = listener.AcceptTcpClient())
                        using (var ssl = new SslStream(client.GetStream()))
                        {
                            // TLS 1.2 only, with no client certificate and no revocation check.
                            ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                            var reader = new StreamReader(ssl, Encoding.ASCII);
                            // Reads header lines up to the first blank one, or to end of stream;
                            // the request itself is not inspected.
                            while (!string.IsNullOrEmpty(reader.ReadLine()))
                            {
                            }
                            Interlocked.Increment(ref requests);
                            var body = Encoding.ASCII.GetBytes(Body);
                            // Content-Length and Connection: close let the client read exactly the
                            // body and then see the connection end; every request gets the current
                            // Body.
                            var head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                            ssl.Write(head);
                            ssl.Write(body);
                            ssl.Flush();
                        }
                    }
                }
                catch (Exception)
                {
                    // The listener was stopped.
                }
            }

            public void Dispose()
            {
                // Stopping the listener makes the blocked accept throw, which ends Serve; Join
                // waits up to 2 s for that before the callback is restored.
                listener.Stop();
                thread.Join(2000);
                ServicePointManager.ServerCertificateValidationCallback = previous;
            }

            /// <summary>Self-signed RSA certificate for CN=127.0.0.1 with its key (PKCS#12, password "arc").</summary>
            private const string CertificatePfx =
            "MIIF/QIBAzCCBccGCSqGSIb3DQEHAaCCBbgEggW0MIIFsDCCAq8GCSqGSIb3DQEHBqCCAqAwggKcAgEAMIIClQYJKoZIhvcN" +
            "AQcBMBwGCiqGSIb3DQEMAQMwDgQIW0dMrRVY4sECAggAgIICaNNofOz/n1Oy/ZWN7mCnb25qdQq7Qm+hX3HtaCDgqEsvh0jw" +
            "KTPWZ0LPi7v+3wAuQu30tllxYbhT5MJRS0jjtzisHM2LzdFcKUpWWbKJRboCt/GQ2LQbxy1POJj0Yyxr+5HLhtbn3VhEb1Te" +
            "/WVGqIxI3WDtNCefD82Clu0DHQaYI4hTnN8CR1ma4WuvD4pvk0NPrMhA8BJBBCDr/kCac9Ie2Nuv/p2SdAuzKBXbAZBu4YYZ" +
            "tcvH5LT7QjzplMcem4Bvvk5JVvJ1VqY6BmEltuiUC+Hl/N1pnJookPPvlu+uuPipjeLHMsvWWxfcSHrIw43qUa91fryvkSoL" +
            "f2KfyggLYNpHJiAaFzp7M6HkYABJE765rJIPdlcUOJBv9tXPyx4wqtf1dxgsmPI1wKBdO79InUgw/1+t+Y1iCMGoqSmkt5ja" +
            "Ca5lu8pghcd7ejqEzANYkfa/lXKSIfYIoSg9/tu3q6l4usBoK2M6ROv0GtYODUvzJahnMI5W/WBTb/cszRBk93BAYU3PwSx2" +
            "A3k2Ygcntl+lVKBUfSkJ6MKyPLIIEq+tt5Db+vlTW7a3JxmHAa17S8/C4jpQR8CZuhZ7i5jun2VUeyy2P+CjsmGHQuO1svaw" +
            "rXWyFnO4yMjcg4ct1o74n40oVlbVZiskV7uUYEWXhde0XDPRcdLkJvqa+n0Au6SvYg5PP+9OEbCuLzZCrtNh/puD+koLr2nZ" +
            "vF63e5T8ICMp+vvtvAQYjmTNAMDVIIkLUHZL0z5fR5nneelOXb47DtkvtW8QWv0fUg7k2bpGtTCVT+KLbh6FBnQZKekQmM+H" +
            "8jE0OXUwggL5BgkqhkiG9w0BBwGgggLqBIIC5jCCAuIwggLeBgsqhkiG9w0BDAoBAqCCAqYwggKiMBwGCiqGSIb3DQEMAQMw" +
            "DgQICS5GJdhUIoYCAggABIICgOZGIIzU8GjFopRD3vwQlmBNfGxMNXgc2xrsKG9TSrNfCq4b25IfWyPdCV+rX8rIlfHe7bDt" +
            "MYNUDieHQRgoX4NzEoR10Td9uATn7rxAtyvZSmqVJD4HfYPHA4scmOfnU0zxJAZtkb7hOFi1hh2SOeGNbpSL1jo2c879fob/" +
            "69/w/y+jU41D/vP+NPeNSejC1LM/+g+9bDYHbj0iBlLC+z3GPdIYIEtfMWj6YmP+TLJ4EbYps7JX/EUIzOR15/RJy0L1g5bm" +
            "fl3i7Q3eaCfuWXpj3EUBQGWQ/HDZelWKQwZ9+juXAhWLMXszh2+gDrBzV38n1APNPreS5Z473egCNmPOcKGUwn8Ue8iXLqD4" +
            "JNLb6Gm1DMtD/KytQunaCjBHJDdPkE26L9nH+0deZ/n1QTj+ljhV7Qt7Y3v7c0LXUcclnW2OY4vVSbgB6sKd4TtgkeR1AK8W" +
            "W106OA0inGVLIPT7mzfjrfD1DO+7I5bX0HQ1XlzSAGvLhq+Z+GajLYoz4a39vCnU2DZLscdtEv85qC4TsV+QfVLiyEMIwdrP" +
            "UJoyIhkNkWUh1ARELxR1bbMMYeZ+hnGSb66UsuV75pj449fJvh0I/QwWyoWeLJAILo5z3Lga9J91/FK2CWrQF0jCfrIr+Gvb" +
            "+881HBcKncP9idOI1GzhsbUzc2smLp0HQ/yvzouW/IuEj5GhPVBtePSskYjOpgcHnubxyV9mWKLei3hpAESI2x0oEuKfHZfJ" +
            "hEaIrClz/MePrB093YGBT10jldBtOsU+DgyDLSmQAEn61aDygiabRAfW8EPrfolaegtB8o0IJBNxmGyxBIyX7cSFIDkJeAtk" +
            "wu8aWnaaFLswIJwxJTAjBgkqhkiG9w0BCRUxFgQUjbw1Iupq+L+D4Y/oKQQY8Jy55qEwLTAhMAkGBSsOAwIaBQAEFEfmWIIa" +
            "dKwTCx6sHXever9XLypuBAgSiCdimcMbXA==";
        }
    }
}
