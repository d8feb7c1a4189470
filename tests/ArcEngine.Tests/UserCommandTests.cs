/*
 * Drives the engine end to end over real loopback Telnet sockets. The Node fixture is built once
 * for the class. It copies the installed Cfg folder into a temp root, configures data paths and
 * identity for W1AW, and saves a configuration with one enabled Telnet listener on a free port and
 * all IP feeds off. It then creates a TelnetServerIo on the shared ObjectManager.Instance. Tests
 * connect User clients, which send ASCII lines and poll the received text for phrases; Login waits
 * for the banner that carries the normalized call. Some tests call Factory commands, caches or
 * exporters directly on the same ObjectManager, and every test uses its own calls because all of
 * them share one engine.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ArcEngine.ArcCmds.UserProcessor;
using ArcEngine.ArcIo.Telnet;
using ArcEngine.ArcServerConfig;
using ArcInterfaces.Io;
using ArcShared.ArcUtils;
using Xunit;

namespace ArcEngine.Tests
{
    /// <summary>
    /// Telnet users as the engine serves them: ObjectManager with its Telnet listener on
    /// 127.0.0.1, login in ArcConnect, UserCmdProcessor, Factory, the command classes and
    /// Publisher. The engine is built once per process, so this class owns it.
    /// </summary>
    [Collection("ServerDataRuntime")]
    public partial class UserCommandTests : IClassFixture<UserCommandTests.Node>
    {
        /// <summary>
        /// One Node instance is shared by every test in the class through IClassFixture.
        /// </summary>
        private readonly Node node;

        public UserCommandTests(Node node)
        {
            this.node = node;
        }

        /// <summary>A node W1AW in a temp folder with one Telnet listener and no outside feeds.</summary>
        public sealed class Node : IDisposable
        {
            /// <summary>
            /// A GUID-named root, so each test run writes into a fresh folder.
            /// </summary>
            private readonly string root = Path.Combine(Path.GetTempPath(), "arc-users-" + Guid.NewGuid().ToString("N"));
            private readonly TelnetServerIo telnetIo;
            public readonly int Port;

            public Node()
            {
                // The installation's Cfg folder (login texts, setup data) as the build lays it out.
                string installed = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cfg");
                // Copies files recursively, keeping relative paths: Substring(installed.Length +
                // 1) drops the Cfg folder and its separator, so ".../Cfg/Texts/a.txt" becomes
                // root/Cfg/Texts/a.txt.
                foreach (var file in Directory.GetFiles(installed, "*", SearchOption.AllDirectories))
                {
                    string target = Path.Combine(root, "Cfg", file.Substring(installed.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                }
                // Paths and identity are configured before the draft is built and saved, so the
                // configuration file is written under this root.
                ServerDataRuntime.Configure(ServerDataPaths.Legacy(root, "W1AW"));
                var identity = new ServerIdentity { Call = "W1AW", Id = Guid.NewGuid() };
                ServerIdentityRuntime.Configure(identity);
                var cfg = ArcServerCfg.CreateInitialDraft(identity);
                // Binding port 0 lets the OS choose a free port; the listener is stopped again at
                // once, so the engine's Telnet server can bind that port.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                // First throws if the draft has no Telnet entry; draft listeners start disabled,
                // so this one is enabled here.
                var telnet = cfg.IoDevices.Server.List.First(d => d.Type == ServerIoType.Telnet);
                telnet.Enabled = true;
                telnet.Port = Port;
                // All six managed IP feeds are switched off, so the node uses no outside lists.
                foreach (var feed in new[] { cfg.Security.IpFeed1, cfg.Security.IpFeed2, cfg.Security.IpFeed3,
                    cfg.Security.IpFeed4, cfg.Security.IpFeed5, cfg.Security.IpFeed6 })
                {
                    feed.Mode = ManagedIpFeedMode.Off;
                }
                // The parent folder is created before saving; SaveToFileOrThrow throws on failure,
                // which fails the fixture.
                Directory.CreateDirectory(Path.GetDirectoryName(ArcServerCfg.ConfigPath));
                cfg.SaveToFileOrThrow(ArcServerCfg.ConfigPath);
                // The listener IoDevices would start for this entry; other tests share the engine.
                telnetIo = new TelnetServerIo(ObjectManager.Instance, telnet);
            }

            public void Dispose()
            {
                // The listener is stopped first; an IOException from the delete is swallowed, so a
                // folder still in use does not fail disposal.
                telnetIo.IoServer.Stop();
                try { Directory.Delete(root, true); } catch (IOException) { }
            }
        }

        /// <summary>A scripted telnet user.</summary>
        private sealed class User : IDisposable
        {
            private readonly TcpClient client;
            private readonly NetworkStream stream;
            /// <summary>
            /// Holds all text received over the connection's lifetime, so every WaitFor searches
            /// from the first byte and matches a phrase that arrived earlier too.
            /// </summary>
            private readonly StringBuilder seen = new StringBuilder();

            public User(int port)
            {
                client = new TcpClient("127.0.0.1", port);
                stream = client.GetStream();
            }

            public void Send(string line)
            {
                // Each line ends in CRLF, as a Telnet user's would.
                var bytes = Encoding.ASCII.GetBytes(line + "\r\n");
                stream.Write(bytes, 0, bytes.Length);
            }

            /// <summary>Text received until it holds expected (then true) or the time is up.</summary>
            public bool WaitFor(string expected, int milliseconds = 3000)
            {
                // Polls without blocking: it reads only when DataAvailable, sleeps 20 ms
                // otherwise, returns false after the timeout or when Read returns 0 because the
                // server closed, and otherwise appends what it read and checks again.
                var clock = Stopwatch.StartNew();
                var buffer = new byte[4096];
                while (seen.ToString().IndexOf(expected, StringComparison.Ordinal) < 0)
                {
                    if (clock.ElapsedMilliseconds > milliseconds) return false;
                    if (!stream.DataAvailable) { Thread.Sleep(20); continue; }
                    int read = stream.Read(buffer, 0, buffer.Length);
                    if (read == 0) return false;
                    seen.Append(Encoding.ASCII.GetString(buffer, 0, read));
                }
                return true;
            }

            /// <summary>True when the server closed the connection within the time.</summary>
            public bool Closed(int milliseconds = 3000)
            {
                // ReceiveTimeout makes a blocking Read throw IOException when the time runs out,
                // which gives false; reading to end of stream (Read returns 0) gives true, and
                // anything read is kept in Text.
                client.ReceiveTimeout = milliseconds;
                try
                {
                    var buffer = new byte[4096];
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) seen.Append(Encoding.ASCII.GetString(buffer, 0, read));
                    return true;
                }
                catch (IOException) { return false; }
            }

            public string Text { get { return seen.ToString(); } }

            public void Dispose() { client.Close(); }
        }

        /// <summary>
        /// Waits for the prompt, sends the call, then expects "CALL de W1AW " with the call trimmed
        /// and upper-cased, e.g. "w2dup" expects "W2DUP de W1AW ".
        /// </summary>
        private User Login(string call)
        {
            var user = new User(node.Port);
            Assert.True(user.WaitFor("login: "));
            user.Send(call);
            Assert.True(user.WaitFor(call.Trim().ToUpperInvariant() + " de W1AW "), user.Text);
            return user;
        }

        [Theory]
        [InlineData("BYE")]
        [InlineData("quit")]
        [InlineData("Exit")]
        public void BadCallGetsTheLoginErrorAndEndCommandsLogOff(string end)
        {
            using (var user = new User(node.Port))
            {
                Assert.True(user.WaitFor("login: "));
                // A digits-only call is rejected with a new prompt; the padded lowercase call with
                // an SSID is then accepted and greeted as K1LOW-5.
                user.Send("12345");
                Assert.True(user.WaitFor("Please enter a valid callsign: "), user.Text);
                user.Send("  k1low-5 ");
                Assert.True(user.WaitFor("Hello K1LOW-5, welcome to W1AW."), user.Text);
                user.Send(end);
                // All three end words close the connection, and the farewell "73 de W1AW" arrives
                // before the close.
                Assert.True(user.Closed(), user.Text);
                Assert.Contains("73 de W1AW", user.Text);
            }
        }

        [Fact]
        public void SecondLoginOfACallReplacesTheFirstSession()
        {
            // The same call logs in twice; the first session is told it was reconnected and is
            // closed, while the second stays usable.
            using (var first = Login("W2DUP"))
            using (var second = Login("W2DUP"))
            {
                Assert.True(first.WaitFor("Reconnected as W2DUP"), first.Text);
                Assert.True(first.Closed(), first.Text);
                second.Send("SH/USERS");
                Assert.True(second.WaitFor("W2DUP de W1AW", 3000));
            }
        }

        [Fact]
        public void SpotReachesUsersWhoseFilterPassesItAndTalkOnlyItsTarget()
        {
            using (var a = Login("K1AAA"))
            using (var b = Login("K2BBB"))
            using (var c = Login("K3CCC"))
            {
                // Only K3CCC has a filter; Freq>14000 passes the 14025.0 spot and rejects the
                // 7005.0 spot, which K2BBB, with no filter, still receives.
                c.Send("SET DX FILTER Freq>14000");
                Assert.True(c.WaitFor("DX filter set to: Freq>14000"), c.Text);

                a.Send("DX JA1XYZ 7005.0 forty");
                Assert.True(b.WaitFor("JA1XYZ       forty"), b.Text);
                a.Send("DX VK2ABC 14025.0 twenty");
                // The 14025.0 spot reaching K3CCC shows that the earlier spot was processed too,
                // so its absence from K3CCC's text is meaningful.
                Assert.True(c.WaitFor("VK2ABC       twenty"), c.Text);
                Assert.DoesNotContain("JA1XYZ", c.Text);

                // The talk is addressed to K2BBB only; the announcement that follows reaches K3CCC
                // after the talk, so "hello bob" missing from K3CCC's text means it was never sent
                // there.
                a.Send("TALK K2BBB hello bob");
                Assert.True(b.WaitFor("K1AAA de W1AW: hello bob"), b.Text);
                a.Send("ANN hello all");
                Assert.True(c.WaitFor("To Local de K1AAA"), c.Text);
                Assert.DoesNotContain("hello bob", c.Text);
            }
        }

        [Fact]
        public void ArPcOptInAndAnotherStationsNeedsAnswerAsTheirHelpSays()
        {
            using (var other = Login("K4NED"))
            {
                // K4NED stores a CW need and disconnects; the need must stay in its stored profile
                // for another user to see.
                other.Send("SET STATION NEEDS +cw VP8");
                Assert.True(other.WaitFor("CW needs: VP8"), other.Text);
            }
            using (var user = Login("K5ASK"))
            {
                // K5ASK opts in and sets its own CW need, 3Y0J, so K4NED's VP8 must be found in
                // the part of the reply that starts at "for: K4NED", not in K5ASK's own settings.
                user.Send("SET DX_ARPC ON");
                Assert.True(user.WaitFor("DX ArPc enabled"), user.Text);
                user.Send("SET STATION NEEDS +cw 3Y0J");
                user.Send("SH/STATION K4NED");
                // The RTTY line is used as the marker that the station listing has arrived.
                Assert.True(user.WaitFor("RTTY needs: "), user.Text);
                Assert.Contains("CW needs: VP8", user.Text.Substring(user.Text.IndexOf("for: K4NED", StringComparison.Ordinal)));
            }
        }

        [Fact]
        public void WeatherReachesOtherUsersAndShowWxListsIt()
        {
            using (var a = Login("K6WXA"))
            using (var b = Login("K7WXB"))
            {
                // The text between "<" and ">" in the WX line is not checked, so the line is
                // matched in two parts.
                a.Send("WX heavy rain here");
                Assert.True(b.WaitFor("WX de K6WXA <"), b.Text);
                Assert.True(b.WaitFor("> : heavy rain here"), b.Text);
                b.Send("SH/WX");
                Assert.True(b.WaitFor("  de K6WXA: heavy rain here"), b.Text);
            }
        }

        [Fact]
        public void StationNameIsShownAfterAReconnect()
        {
            using (var user = Login("K8NAM"))
            {
                // The name must survive BYE and a new login, so it has to come from the stored
                // profile, not from the session.
                user.Send("SET/STATION NAME Hiram Maxim");
                Assert.True(user.WaitFor("Name set to: Hiram Maxim"), user.Text);
                user.Send("BYE");
                Assert.True(user.Closed(), user.Text);
            }
            using (var user = Login("K8NAM"))
            {
                user.Send("SH/STATION");
                Assert.True(user.WaitFor("Name: Hiram Maxim"), user.Text);
            }
        }

        [Fact]
        public void AUserIsPlacedByItsOwnCallAndShSunUsesItsStoredPosition()
        {
            using (var user = Login("G4USR"))
            {
                // Single throws unless exactly one connection has this call; the G4 call alone
                // places the user in EU/G.
                var connect = ObjectManager.Instance.ThisNode.ArcConnects.Values.Single(c => c.Call == "G4USR");
                Assert.Equal("EU/G", connect.Cont + "/" + connect.Cty);
                // The reply shows the coordinates with four decimals; SH/SUN for the same call
                // then reads the stored longitude back.
                user.Send("SET/STATION/LATLON 10.5 20.25");
                Assert.True(user.WaitFor("Longitude set to: 20.2500"), user.Text);
                user.Send("SH/SUN G4USR");
                Assert.True(user.WaitFor("Lon: 20.2500"), user.Text);
            }
        }

        [Theory]
        [InlineData("SET/WWV/DEFAULT", "WWV configuration options:")]
        [InlineData("SET/WX/DEFAULT", "WX configuration options:")]
        [InlineData("SET/ANN/DEFAULT", "Announce configuration options:")]
        public void DefaultCommandsListTheOptionsOnce(string command, string options)
        {
            // The shared counter gives each run its own call: the first Increment returns 1, so
            // the call is "K0DFB".
            using (var user = Login("K0DF" + (char)('A' + Interlocked.Increment(ref familyUsers))))
            {
                user.Send(command);
                // SH/DATE is sent after the command as an end marker: once its reply has arrived,
                // the options text is complete.
                user.Send("SH/DATE");
                Assert.True(user.WaitFor("AR-Cluster node date-time: "), user.Text);
                // Split gives one part more than there are occurrences, so Skip(1) leaves one
                // element per occurrence; twice gives three parts, two after the skip, and fails
                // Single.
                Assert.Single(user.Text.Split(new[] { options }, StringSplitOptions.None).Skip(1));
            }
        }

        [Fact]
        public void AnnounceDefaultsAreSavedWithTheProfile()
        {
            using (var user = Login("K0ANN"))
            {
                // The count is set to 5 first, so the default's value of 20 in the stored profile
                // shows that DEFAULT both reset and saved it.
                user.Send("SET/ANN/COUNT 5");
                Assert.True(user.WaitFor("Announcement count set to 5"), user.Text);
                user.Send("SET/ANN/DEFAULT");
                Assert.True(user.WaitFor("Announce configuration options:"), user.Text);
                var om = ObjectManager.Instance;
                // The profile is read from the user cache for a new ArcConnect of the same call,
                // not from the live session.
                Assert.Equal(20, om.Caches.User.GetUserCfg(new ArcObjs.ArcConnect(om, "K0ANN")).Ann.NmbrSpots);
            }
        }

        [Fact]
        public void SkimCtyListsTheLastSkimmerOfAFullRow()
        {
            // Seven skimmers report the same 3Y0J spot straight into the Ct1boh cache, bypassing
            // the socket.
            foreach (var skimmer in new[] { "K1AA-#", "K1AB-#", "K1AC-#", "K1AD-#", "K1AE-#", "K1AF-#", "K1AG-#" })
            {
                var dx = new ArcInterfaces.Spots.DxSpot { Spotter = skimmer, Freq = 14025.0f, Call = "3Y0J", Cty = "3Y/b", Comment = "CW 20 dB 22 WPM CQ", Dts = DateTime.UtcNow };
                ArcCaches.Ct1bohSpotProcessor.Apply(dx, ObjectManager.Instance.Caches.SkimmerCt1boh);
            }
            using (var user = Login("K0SKM"))
            {
                user.Send("SH/SKIMCTY 20");
                // SH/SKIMCTY must list K1AF-# and K1AG-#, the last two of the seven reporters.
                Assert.True(user.WaitFor("K1AF-#"), user.Text);
                Assert.True(user.WaitFor("K1AG-#"), user.Text);
            }
        }

        /// <summary>Each setter leaves the stored profile as the user now has it.</summary>
        [Theory]
        [InlineData("SetDxCount", "SET/DX/COUNT 5", "SetDxDefault", "SET/DX/DEFAULT", null, null)]
        [InlineData("SetWxCount", "SET/WX/COUNT 5", "SetWxDefault", "SET/WX/DEFAULT", null, null)]
        [InlineData("SetWwvCount", "SET/WWV/COUNT 5", "SetWwvDefault", "SET/WWV/DEFAULT", null, null)]
        [InlineData("SetWxCount", "SET/WX/COUNT 5", "SetWxMode", "SET/WX/MODE DEBUG", null, null)]
        [InlineData("SetTalkOutput", "SET/TALK/OUTPUT OFF", "SetTalkDefault", "SET/TALK/DEFAULT", null, null)]
        [InlineData("SetDxCount", "SET/DX/COUNT 5", "SetStationClub", "SET/STATION/CLUB Radio Club", "Radio Club", null)]
        [InlineData("SetStationClub", "SET/STATION/CLUB Radio Club", "SetStationClub", "SET/STATION/CLUB", null, "Radio Club")]
        [InlineData("SetDxCount", "SET/DX/COUNT 5", "SetStationBuddyList", "SET/STATION/BUDDYLIST K1ABC,W2XYZ", "K1ABC,W2XYZ", null)]
        [InlineData("SetStationBuddyList", "SET/STATION/BUDDYLIST K1ABC", "SetStationBuddyList", "SET/STATION/BUDDYLIST", null, "K1ABC")]
        public void EachSettingIsSavedWithTheProfile(string setup, string setupLine, string command, string line, string kept, string cleared)
        {
            // The shared counter gives each case its own call, so profiles from other cases do not
            // interfere.
            string call = "K0PR" + (char)('A' + Interlocked.Increment(ref familyUsers));
            using (Login(call))
            {
                var om = ObjectManager.Instance;
                var connect = om.ThisNode.ArcConnects.Values.Single(c => c.Call == call);
                var factory = new Factory();
                // Runs the setup command and then the tested one through the Factory on the live
                // connection, each given its full command line as Rx.Msg.
                factory.GetNodeUserCommand(setup).Exec(new ArcCmds.NodeUserCmd(connect) { Rx = { Msg = setupLine } });
                factory.GetNodeUserCommand(command).Exec(new ArcCmds.NodeUserCmd(connect) { Rx = { Msg = line } });
                // The cached profile for a new ArcConnect of the same call, serialized as XML,
                // must equal the live connect.Cfg, so every in-memory change was saved.
                string saved = XmlSerializationHelper.Serialize(om.Caches.User.GetUserCfg(new ArcObjs.ArcConnect(om, call)));
                Assert.Equal(XmlSerializationHelper.Serialize(connect.Cfg), saved);
                // kept must be in the saved profile, and cleared must be gone, e.g. a bare
                // SET/STATION/CLUB after setting "Radio Club" removes it.
                if (kept != null) Assert.Contains(kept, saved);
                if (cleared != null) Assert.DoesNotContain(cleared, saved);
            }
        }

        [Fact]
        public void ShDxHistoryQueryConvertsAField()
        {
            using (var user = Login("K0CNV"))
            {
                // The spot comes first, so the history holds a 14027.0 spot by K0CNV for the
                // query.
                user.Send("DX 14027.0 3Y0K convert test");
                Assert.True(user.WaitFor("3Y0K"), user.Text);
                // CONVERT turns Freq into text so that LIKE '14027*' can match it, and the
                // matching spot shows K0CNV in angle brackets.
                user.Send("SH/DX CONVERT(Freq,'System.String') LIKE '14027*'");
                Assert.True(user.WaitFor("<K0CNV>"), user.Text);
            }
        }

        [Fact]
        public void CallHistoryExportLeavesTheNodePositionAsConfigured()
        {
            // Lat and Lon are saved before the N1MM call history export runs, and must match
            // exactly afterwards.
            var station = ObjectManager.Instance.ThisNode.Cfg.Station;
            float lat = station.Lat, lon = station.Lon;
            new ContestProcessing.N1mmCallHist().Process(ObjectManager.Instance);
            Assert.Equal(lat, station.Lat);
            Assert.Equal(lon, station.Lon);
        }

        /// <summary>
        /// A static counter shared by three theories; Interlocked.Increment gives each case its own
        /// value.
        /// </summary>
        private static int familyUsers;

        /// <summary>One phrase (or a short setup and the phrase) per remaining command family.</summary>
        [Theory]
        [InlineData("(no wwv records found)", "SH/WWV")]
        [InlineData("(no wcy records found)", "SH/WCY")]
        [InlineData("Cluster Configuration:", "SH/CLUSTER")]
        [InlineData("Users connected to AR-Cluster node:W1AW", "SH/USERS")]
        [InlineData("AR-Cluster node date-time: ", "SH/DATE")]
        [InlineData("AR-Cluster version: ", "SH/VERSION")]
        [InlineData("Help WWV:", "HELP WWV")]
        [InlineData("DX count set to 20", "SET/DX COUNT 20")]
        [InlineData("DX filter 'contest' saved.", "SET DX FILTER Freq>14000", "SAVE/DX/FILTER contest")]
        public void EachFamilyAnswersThroughTheDispatcher(string expected, params string[] phrases)
        {
            // Each case gets a call from the shared counter; every phrase is sent before waiting,
            // as in the filter case, which sets a filter and then saves it as "contest".
            using (var user = Login("K9FA" + (char)('A' + Interlocked.Increment(ref familyUsers))))
            {
                foreach (var phrase in phrases) user.Send(phrase);
                Assert.True(user.WaitFor(expected), user.Text);
                // Besides the expected reply, neither generic failure text may appear anywhere in
                // the session.
                Assert.DoesNotContain("Command failed", user.Text);
                Assert.DoesNotContain("Error processing", user.Text);
            }
        }
    }
}
