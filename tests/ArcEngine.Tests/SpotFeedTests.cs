/*
 * Tests the spot feed path from raw text to marked spots. TelnetSpotParser turns "DX de" lines
 * into DxSpot values and resolves each time against a reception clock. Ct1bohSpotProcessor marks
 * skimmer spots against a cache that every Mark call shares, so each spot is judged against the
 * spots added before it and the order of calls matters. Loopback sockets drive ReverseBeaconClient
 * and MircIo through login and line delivery, using the Write and Next helpers. RbnFeedPolicy is
 * checked for classifying feeds, validating them, deciding whether they may start and saving feed
 * choices.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ArcEngine.ArcCaches;
using ArcEngine.ArcCmds.Dx;
using ArcEngine.ArcIo.Mirc;
using ArcEngine.ArcServerConfig;
using ArcEngine.ArcServerConfig.Io;
using ArcInterfaces.Io;
using ArcInterfaces.Spots;
using ArcShared;
using ArcShared.ArcIo.Telnet;
using Xunit;

namespace ArcEngine.Tests
{
    /// <summary>
    /// Spot feeds as IoDevices.AddClientIo and ArcConnect.OnRx join them: the RBN/telnet feed
    /// client (login prompt, DX de lines), TelnetSpotParser as DxSpotTelnet calls it, the IRC
    /// client MircIo, the CT1BOH skimmer marks, and the RBN feed policy.
    /// </summary>
    public class SpotFeedTests
    {
        /// <summary>
        /// Fixed reception clock for parsing: a "1234Z" time is before 13:00, so the spot stays on
        /// the same day as this value.
        /// </summary>
        private static readonly DateTime Received = new DateTime(2026, 12, 14, 13, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The rows cover a line with text before "DX de", CW, RTTY and FT8 skimmer lines, and a
        /// plain spotter line with a locator after the time. The comment always ends before the
        /// time field.
        /// </summary>
        [Theory]
        [InlineData("AR99 DX de K3ZO:      14020.0  5R8ABC       up 2                          1234Z", "K3ZO", 14020.0, "5R8ABC", "up 2", null, 0, 0)]
        [InlineData("DX de W3LPL-#:     14025.0  K1ABC          CW    25 dB  22 WPM  CQ      1234Z", "W3LPL-#", 14025.0, "K1ABC", "CW    25 dB  22 WPM  CQ", "CW", 25, 22)]
        [InlineData("DX de K9LC-#:      14080.0  DL1ABC         RTTY  18 dB  45 BPS  CQ      1234Z", "K9LC-#", 14080.0, "DL1ABC", "RTTY  18 dB  45 BPS  CQ", "RTTY", 18, 0)]
        [InlineData("DX de VE6WZ-#:     21074.0  ZL2ABC         FT8   -8 dB  RF72  CQ        1234Z", "VE6WZ-#", 21074.0, "ZL2ABC", "FT8   -8 dB  RF72  CQ", "FT8", -8, 0)]
        [InlineData("DX de F5XYZ:       50313.0  CT1ABC         FT8 JN18 -> IM58             1234Z JN18", "F5XYZ", 50313.0, "CT1ABC", "FT8 JN18 -> IM58", null, 0, 0)]
        public void FeedLinesBecomeSpots(string line, string spotter, double freq, string call, string comment, string mode, int db, int wpm)
        {
            // The skimmer output is null when the comment has no mode and dB fields; the fourth
            // output is not checked here.
            Assert.True(TelnetSpotParser.TryParse(line, Received, out DxSpot spot, out string time, out SkimmerCommentDat skimmer, out _));
            Assert.Equal(spotter, spot.Spotter);
            Assert.Equal((float)freq, spot.Freq);
            Assert.Equal(call, spot.Call);
            Assert.Equal(comment, spot.Comment);
            Assert.Equal("1234", time);
            // Only the hour and minute come from the line; the date is taken from Received.
            Assert.Equal(new DateTime(2026, 12, 14, 12, 34, 0), spot.Dts);
            // The skimmer flag follows only the "-#" suffix on the spotter.
            Assert.Equal(spotter.EndsWith("-#"), spot.Skimmer);
            Assert.Equal(mode, skimmer?.Mode);
            // The non-skimmer rows stop here because there are no skimmer values to compare.
            if (skimmer == null) return;
            Assert.Equal(db, skimmer.Db);
            // The RTTY row gives BPS rather than WPM, so Wpm stays 0 there.
            Assert.Equal(wpm, skimmer.Wpm);
            // Only the FT8 row has a token after the dB value, and it lands in Grid.
            Assert.Equal(mode == "FT8" ? "RF72" : null, skimmer.Grid);
        }

        /// <summary>
        /// Rows in order: no time, hour 25, zero frequency, a bare '#' spotter, an FT skimmer line
        /// without its dB fields, and a line that is not a DX line.
        /// </summary>
        [Theory]
        [InlineData("DX de K3ZO:      14020.0  5R8ABC       up 2")]                        // no time
        [InlineData("DX de K3ZO:      14020.0  5R8ABC       up 2             2561Z")]      // no such time
        [InlineData("DX de K3ZO:          0.0  5R8ABC       up 2             1234Z")]      // no frequency
        [InlineData("DX de #:         14020.0  5R8ABC       up 2             1234Z")]      // '#' without a skimmer call
        [InlineData("DX de VE6WZ-#:   21074.0  ZL2ABC       FT8 weak         1234Z")]      // FT skimmer line without its data
        [InlineData("WWV de W1AW <18>:   SFI=150, A=5, K=1, No Storms -> No Storms")]
        public void LinesThatAreNoSpotAreRejected(string line)
        {
            // A rejected line yields a null spot, never a partial one.
            Assert.False(TelnetSpotParser.TryParse(line, Received, out DxSpot spot, out _));
            Assert.Null(spot);
        }

        [Fact]
        public void ATimeAheadOfTheClockIsYesterday()
        {
            // Reception is at 00:01, so 23:58 would lie ahead of the clock and is moved to the
            // previous day. Single spaces between the fields are enough.
            Assert.True(TelnetSpotParser.TryParse("DX de K3ZO: 14020.0 5R8ABC up 2 2358Z", new DateTime(2026, 12, 14, 0, 1, 0), out DxSpot spot, out _));
            Assert.Equal(new DateTime(2026, 12, 13, 23, 58, 0), spot.Dts);
        }

        [Fact]
        public void SkimmerSpotsGetTheirQualityMarks()
        {
            // Trace with one cache: the first and second spotters of the same call each get " ?";
            // the third, 0.1 kHz lower, makes the spot valid with a count of 3. A call one letter
            // off at the same frequency is marked busted, and its flag names the established call
            // followed by "B". The first spotter 6 kHz higher gets " Q", and a spot at 5000 kHz
            // gets " ?".
            var cache = new SkimmerCt1bohCache();
            Assert.Equal(" ?", Mark(cache, "W3LPL-#", 14025.0f, "K1ABC").SkimQualityFlag);
            Assert.Equal(" ?", Mark(cache, "DL1XX-#", 14025.1f, "K1ABC").SkimQualityFlag);
            DxSpot valid = Mark(cache, "G4ZZ-#", 14024.9f, "K1ABC");
            Assert.True(valid.IsSkimValid);
            Assert.Equal(" V", valid.SkimQualityFlag);
            Assert.Equal(3, valid.SkimCtyCnt);
            DxSpot busted = Mark(cache, "N4ZR-#", 14025.0f, "K1ABD");
            Assert.True(busted.IsSkimBusted);
            Assert.Equal("K1ABC B", busted.SkimQualityFlag);
            Assert.Equal(" Q", Mark(cache, "W3LPL-#", 14031.0f, "K1ABC").SkimQualityFlag);
            Assert.Equal(" ?", Mark(cache, "W3LPL-#", 5000.0f, "K1ABC").SkimQualityFlag);
        }

        private static DxSpot Mark(SkimmerCt1bohCache cache, string spotter, float freq, string call)
        {
            var dx = new DxSpot { Spotter = spotter, Freq = freq, Call = call, Cty = "K", Comment = "  CW    20 dB  22 WPM  CQ", Dts = DateTime.UtcNow };
            Ct1bohSpotProcessor.Apply(dx, cache);
            Assert.Equal("CW 20 dB 22 WPM CQ", dx.Comment);
            return dx;
        }

        [Fact]
        public void RbnClientLogsInWithoutSsidAndDeliversDxLines()
        {
            // Port 0 lets the system pick a free port, which is read back for the client
            // configuration.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var cfg = new ClientIoCfg(ClientIoType.Telnet, "RBN", true, "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "CW1RBN", "W1AW-2", string.Empty) { RbnFeedRole = "CwRtty" };
            var received = new BlockingCollection<string>();
            var client = new ReverseBeaconClient(cfg);
            try
            {
                Assert.Equal("W1AW", client.IoCfg.ConnectAs);
                // The client raises OnRxEvent from its own receive path; BlockingCollection lets
                // the test wait for each line across threads.
                client.OnRxEvent += received.Add;
                client.Connect();
                using (var server = listener.AcceptTcpClient())
                {
                    var stream = server.GetStream();
                    // The bytes ahead of the greeting do not reach the delivered text. The prompt
                    // without a line end is still handed over as a line of its own.
                    Write(stream, "\xff\xfb\x01Welcome\r\nPlease enter your call: ");
                    Assert.Equal("Welcome", Next(received));
                    Assert.Equal("Please enter your call: ", Next(received));
                    // A DX line cut after the spotter's colon waits for its line end.
                    Write(stream, "DX de W3LPL-#:");
                    Write(stream, "     14025.0  K1ABC          CW    25 dB  22 WPM  CQ      1234Z\r\n");
                    // The two writes arrive as one line with its CRLF removed.
                    Assert.Equal("DX de W3LPL-#:     14025.0  K1ABC          CW    25 dB  22 WPM  CQ      1234Z", Next(received));
                }
            }
            finally
            {
                // The finally block closes the client and the listener even when an assertion
                // throws.
                client.Dispose();
                listener.Stop();
            }
        }

        [Fact]
        public void IrcClientJoinsTheChannelAndHandsOverItsSpotText()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // ConnectTo names the channel to join; here the nick keeps the SSID.
            var cfg = new ClientIoCfg(ClientIoType.Mirc, "IRC", true, "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "#CQDX", "W1AW-2", string.Empty);
            var received = new BlockingCollection<string>();
            var client = new MircIo(cfg);
            try
            {
                client.OnRxEvent += received.Add;
                client.Connect();
                using (var server = listener.AcceptTcpClient())
                {
                    var stream = server.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    // The read timeout makes a missing client line fail the test instead of
                    // blocking it.
                    stream.ReadTimeout = 5000;
                    Assert.Equal("NICK W1AW-2", reader.ReadLine());
                    Assert.Equal("USER W1AW-2 0 * :W1AW-2", reader.ReadLine());
                    Write(stream, ":irc.local 433 * W1AW-2 :Nickname is already in use\r\n:irc.local 001 W1AW-2_ :Welcome\r\nPING :irc.local\r\n");
                    Assert.Equal("NICK W1AW-2_", reader.ReadLine());
                    Assert.Equal("JOIN #CQDX", reader.ReadLine());
                    Assert.Equal("PONG :irc.local", reader.ReadLine());
                    // Fixed columns: 5 + 20 + 12 + 30 + 4 = 71 characters.
                    string spot = "DXSPT" + "K1ABC-@ 14025.0".PadRight(20) + "JA1XYZ".PadRight(12) + "CQ DX up 1".PadRight(30) + "1234";
                    // The first message goes to another channel and must produce nothing. The
                    // second targets the channel in lower case and wraps the text in control
                    // characters.
                    Write(stream, ":bot!b@h PRIVMSG #other :elsewhere\r\n:bot!b@h PRIVMSG #cqdx :\x02" + spot.Substring(0, 5) + "\u000304,01" + spot.Substring(5) + "\x0F\r\n");
                    // Getting the spot as the first line shows the other channel was ignored, the
                    // channel match ignores case and the control characters were removed.
                    string text = Next(received);
                    Assert.Equal(spot, text);
                    // DxSpotMirc reads the 66 columns after "AR98 " and the five-character prefix.
                    Assert.Equal(66, ("AR98 " + text).Substring(10).Length);
                }
            }
            finally
            {
                client.Dispose();
                listener.Stop();
            }
        }

        /// <summary>
        /// ISO-8859-1 turns each char up to \xff into exactly one byte. The pause gives the client
        /// time to read each write on its own, so the split DX line really arrives in two pieces.
        /// </summary>
        private static void Write(NetworkStream stream, string text)
        {
            byte[] bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
            System.Threading.Thread.Sleep(100);
        }

        private static string Next(BlockingCollection<string> received)
        {
            // Waits up to five seconds so a silent client fails with a message instead of hanging.
            Assert.True(received.TryTake(out string text, 5000), "no line within 5 s");
            return text;
        }

        /// <summary>
        /// The feed host name gives CwRtty on 7000 and FtModes on 7001 or 7002, ignoring case, a
        /// trailing dot and the missing "telnet." label. A lookalike host, another port or another
        /// address gives None. An explicit role wins over the address, but only in its exact
        /// spelling: "cwrtty" gives None.
        /// </summary>
        [Theory]
        [InlineData("telnet.reversebeacon.net", 7000, null, RbnFeedKind.CwRtty)]
        [InlineData("TELNET.reversebeacon.net.", 7001, null, RbnFeedKind.FtModes)]
        [InlineData("reversebeacon.net", 7002, null, RbnFeedKind.FtModes)]
        [InlineData("xreversebeacon.net", 7000, null, RbnFeedKind.None)]
        [InlineData("telnet.reversebeacon.net", 7300, null, RbnFeedKind.None)]
        [InlineData("127.0.0.1", 7000, null, RbnFeedKind.None)]
        [InlineData("127.0.0.1", 24700, "CwRtty", RbnFeedKind.CwRtty)]
        [InlineData("telnet.reversebeacon.net", 7000, "FtModes", RbnFeedKind.FtModes)]
        [InlineData("127.0.0.1", 24700, "cwrtty", RbnFeedKind.None)]
        public void FeedRoleComesFromTheRoleOrTheAddress(string host, int port, string role, RbnFeedKind kind)
        {
            Assert.Equal(kind, RbnFeedEndpoint.Kind(Feed(host, port, role, true)));
        }

        [Fact]
        public void OneEnabledFeedPerRoleAndEndpoint()
        {
            var cfg = new ArcServerCfg();
            // Two feeds with different roles on one host, plus a cluster client that has no feed
            // role.
            ClientIoCfg cw = Feed("127.0.0.1", 24700, "CwRtty", true), ft = Feed("127.0.0.1", 24701, "FtModes", true);
            ClientIoCfg other = new ClientIoCfg(ClientIoType.Telnet, "cluster", true, "127.0.0.1", 24700, "CLFEED", "W1AW", string.Empty);
            cfg.IoDevices.Client.List.AddRange(new[] { cw, ft, other });
            Assert.True(RbnFeedPolicy.CanStart(cfg, cw));
            Assert.True(RbnFeedPolicy.CanStart(cfg, other));
            // With one feed per role and no pending review, nothing needs review.
            Assert.False(RbnFeedPolicy.ReviewNeeded(cfg));

            // While a review is pending, the CwRtty feed may still start but the FtModes feed may
            // not.
            cfg.RbnReviewPending = true;
            Assert.True(RbnFeedPolicy.CanStart(cfg, cw));
            Assert.False(RbnFeedPolicy.CanStart(cfg, ft));
            cfg.RbnReviewPending = false;

            // A second CwRtty feed on another address. The duplicate is reported as 7000 even
            // though the configured ports are 24700 and 24702, so duplicates are found per role,
            // not per configured port.
            ClientIoCfg secondCw = Feed("127.0.0.2", 24702, "CwRtty", true);
            cfg.IoDevices.Client.List.Add(secondCw);
            Assert.Equal(new[] { 7000 }, RbnFeedPolicy.DuplicatePorts(cfg.IoDevices.Client.List));
            // Once its role is duplicated the CwRtty feed is blocked, while the FtModes feed still
            // starts.
            Assert.False(RbnFeedPolicy.CanStart(cfg, cw));
            Assert.True(RbnFeedPolicy.CanStart(cfg, ft));
            Assert.Throws<InvalidOperationException>(() => RbnFeedPolicy.ValidateEnable(cfg.IoDevices.Client.List, secondCw));
            Assert.Throws<InvalidOperationException>(() => RbnFeedPolicy.Validate(cfg.IoDevices.Client.List));

            // Moving the FtModes feed onto the CwRtty endpoint makes Validate refuse two roles
            // sharing one host and port.
            ft.Port = 24700;
            Assert.Contains("different endpoints", Assert.Throws<InvalidOperationException>(() =>
                RbnFeedPolicy.Validate(new[] { cw, ft })).Message);
        }

        [Fact]
        public void SavingFeedChoicesMovesFeedsOutOfTheListenersAndRollsBackOnFailure()
        {
            // Start state: review pending and an old feed still among the server listeners.
            var cfg = new ArcServerCfg { RbnReviewPending = true };
            cfg.IoDevices.Server.List.Add(new ServerIoCfg { Type = ServerIoType.Telnet, Description = "old feed", Enabled = true, IpAddress = "telnet.reversebeacon.net", Port = 7000, ConnectTo = "CW1RBN", ConnectAs = "W1AW" });
            Assert.True(RbnFeedPolicy.ReviewNeeded(cfg));
            var oldClients = cfg.IoDevices.Client.List;
            var choice = new System.Collections.Generic.List<ClientIoCfg> { Feed("127.0.0.1", 24700, "CwRtty", true) };
            // A ConnectTo with a space is refused before the save callback runs.
            choice[0].ConnectTo = "CW 1";
            Assert.Throws<InvalidOperationException>(() => RbnFeedPolicy.PersistChoices(cfg, choice, () => { }));
            choice[0].ConnectTo = "CW1RBN";
            Assert.Throws<IOException>(() => RbnFeedPolicy.PersistChoices(cfg, choice, () => throw new IOException("disk full")));
            Assert.Same(oldClients, cfg.IoDevices.Client.List);
            Assert.Single(cfg.IoDevices.Server.List);
            Assert.True(cfg.RbnReviewPending);

            RbnFeedPolicy.PersistChoices(cfg, choice, () => { });
            // A successful save installs the choice list itself, empties the server listeners and
            // clears the review.
            Assert.Same(choice, cfg.IoDevices.Client.List);
            Assert.Empty(cfg.IoDevices.Server.List);
            Assert.False(RbnFeedPolicy.ReviewNeeded(cfg));
        }

        /// <summary>
        /// Builds the description and ConnectTo from the port, and uses a ConnectAs without an
        /// SSID.
        /// </summary>
        private static ClientIoCfg Feed(string host, int port, string role, bool enabled)
        {
            return new ClientIoCfg(ClientIoType.Telnet, "RBN " + port, enabled, host, port, "RBN" + port, "W1AW", string.Empty) { RbnFeedRole = role };
        }
    }
}
