/*
 * Checks the node-link path piece by piece. A raw PC line becomes an RxNodeUserCmd whose CmdKey
 * selects both a table entry and a handler. PC51 pings and PC11 spots are parsed on their own,
 * ARC6 login objects round-trip through their XML form, and ARC4 frames are rebuilt from a growing
 * StringBuilder. The socket test then joins these: a Peer client logs in to a PcxxServerIo
 * listener and exchanges init lines. It then polls the process-wide ObjectManager with Wait until
 * the queued lines show up in its connect tables and DX cache.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ArcEngine.ArcCmds;
using ArcEngine.ArcCmds.Node.Pc;
using ArcEngine.ArcCmds.NodeProcessor;
using ArcEngine.ArcIo.Arc4;
using ArcEngine.ArcIo.Pcxx;
using ArcEngine.ArcObjs;
using ArcInterfaces.Arcx;
using ArcShared;
using ArcShared.ExtensionMethods.Login;
using Xunit;

namespace ArcEngine.Tests
{
    /// <summary>
    /// Node links: PC lines to their handlers, PC51 and PC11 reading, the ARC6 login frames and
    /// node tags, and ARC4 framing. The PCxx peer test on PcxxServerIo is below, in
    /// UserCommandTests, whose fixture owns the one engine of the process.
    /// </summary>
    public class NodeLinkTests
    {
        [Theory]
        [InlineData("PC16^N9XYZ^N9AAA - 1^H27^", "PcxxNetCmdQueue", "AddUserPc16")]
        [InlineData("PC17^N9AAA^N9XYZ^H27^", "PcxxNetCmdQueue", "DeleteUserPc17")]
        [InlineData("PC19^1^N9XYZ^0^5457^H27^", "PcxxNetCmdQueue", "AddNodePc19")]
        [InlineData("PC21^N9XYZ^Gone^H27^", "PcxxNetCmdQueue", "DeleteNodePc21")]
        [InlineData("PC51^W1AW^N9XYZ^1^", "Pc51Ping", "PingPc51")]
        public void PcLinesReachTheirHandlerClass(string line, string codeName, string handler)
        {
            // Table lines go through the PCxx queue, whose worker asks the factory by key.
            var rx = new RxNodeUserCmd { Msg = line };
            // Both lookups take the same CmdKey, which RxNodeUserCmd derives from Msg. A line the
            // table knows but the factory does not map still fails at the next assert, not here.
            Assert.Equal(codeName, new NodeCmdLookup().GetCmdTag(rx.CmdKey).CodeName);
            Assert.Equal(handler, new Factory().GetNodeUserCommand(rx.CmdKey).GetType().Name);
        }

        [Theory]
        [InlineData("PC51^W1AW^N9XYZ^1^", "PC51^N9XYZ^W1AW^0^")]
        [InlineData("PC51^w1aw^N9XYZ^1^", "PC51^N9XYZ^W1AW^0^")]
        [InlineData("PC51^K1TTT^N9XYZ^1^", null)]   // for another node
        [InlineData("PC51^W1AW^N9XYZ^0^", null)]    // an answer, not a ping
        [InlineData("PC51^W1AW^^1^", null)]
        public void PingsForThisNodeAreAnswered(string ping, string pong)
        {
            // The return value must be true exactly when a pong is expected. For the first case
            // the two call fields swap and the trailing 1 becomes 0; a lower-case target still
            // matches the local call and comes back upper-cased. A target that is another node, a
            // flag of 0 (already an answer) or an empty sender field gives false and a null
            // response.
            Assert.Equal(pong != null, PingPc51.TryBuildResponse(ping, "W1AW", out string response));
            Assert.Equal(pong, response);
        }

        [Fact]
        public void Pc11FieldsAreRead()
        {
            // Field order is frequency, spotted call, date, time, comment, spotter, origin node
            // and hop count. Timestamp joins the date field with the HHMM time, so "0432Z" gives
            // 04:32.
            Assert.True(ArcEngine.ArcCmds.Dx.Pc11SpotData.TryPc11("PC11^14025.0^JA1XYZ^14-Dec-2026^0432Z^cq test^N9AAA^N9XYZ^H27^~", out var spot));
            Assert.Equal(14025.0f, spot.Frequency);
            Assert.Equal("JA1XYZ", spot.Call);
            Assert.Equal(new DateTime(2026, 12, 14, 4, 32, 0), spot.Timestamp);
            Assert.Equal("cq test", spot.Comment);
            Assert.Equal("N9AAA", spot.Spotter);
            Assert.Equal("N9XYZ", spot.Origin);
            // A frequency that does not parse as a number refuses the whole line.
            Assert.False(ArcEngine.ArcCmds.Dx.Pc11SpotData.TryPc11("PC11^x^JA1XYZ^14-Dec-2026^0432Z^cq^N9AAA^N9XYZ^H27^~", out _));
            // Here the comment, spotter and origin fields are absent, so the line has too few
            // fields and is refused.
            Assert.False(ArcEngine.ArcCmds.Dx.Pc11SpotData.TryPc11("PC11^14025.0^JA1XYZ^14-Dec-2026^0432Z^H27^~", out _));
        }

        [Fact]
        public void Arc6LoginRequestAndResponseRoundTrip()
        {
            var rqst = new ArcLogInRqst("W1AW", "Connection Registered", "ArcNode")
            {
                ArcVersion = "6.6.141.0", Capabilities = "ARC_TAGS_1,ARC_WCY_1,ARC_PC9X_1"
            };
            // The serialized form is XML whose root is the request element, with Call as its first
            // child.
            string wire = rqst.SerializeNode();
            Assert.StartsWith("<WELVONEX_LoginRqst><Call>W1AW</Call>", wire);
            var read = new ArcLogInRqst();
            read.DeserializeNode(wire);
            Assert.Equal(new[] { "W1AW", "Connection Registered", "ArcNode", "6.6.141.0" }, new[] { read.Call, read.Msg, read.Type, read.ArcVersion });
            // Capabilities is a comma-separated token list; each Supports check looks for its own
            // token, so a list holding only the WCY token has no ARC tags.
            Assert.True(ArxProtocol.SupportsArcTags(read.Capabilities));
            Assert.True(ArxProtocol.SupportsWcy(read.Capabilities));
            Assert.False(ArxProtocol.SupportsArcTags("ARC_WCY_1"));

            var resp = new ArcLogInResp("K1TTT", "TTT", "Connection Registered", "ArcNode") { ArcVersion = "6.6.141.0" };
            var back = new ArcLogInResp();
            back.DeserializeNode(resp.SerializeNode());
            Assert.Equal(new[] { "K1TTT", "TTT", "ArcNode", "6.6.141.0" }, new[] { back.Call, back.Alias, back.Type, back.ArcVersion });
            // A response's XML fed to a request reader throws FormatException instead of yielding
            // a half-filled request.
            Assert.Throws<FormatException>(() => new ArcLogInRqst().DeserializeNode(resp.SerializeNode()));
        }

        [Theory]
        [InlineData("<WELVONEX_Node_Dx><Call>K1ABC</Call></WELVONEX_Node_Dx>", true, "<ARC_Node_Dx><Call>K1ABC</Call></ARC_Node_Dx>")]
        [InlineData("<WELVONEX_Node_Wcy><K>2</K></WELVONEX_Node_Wcy>", true, "<ARC_Node_Wcy><K>2</K></ARC_Node_Wcy>")]
        [InlineData("<WELVONEX_Node_Dx><Call>K1ABC</Call></WELVONEX_Node_Dx>", false, "<WELVONEX_Node_Dx><Call>K1ABC</Call></WELVONEX_Node_Dx>")]
        [InlineData("<WELVONEX_Node_Talk>x</WELVONEX_Node_Talk>", true, "<WELVONEX_Node_Talk>x</WELVONEX_Node_Talk>")]
        public void Arc6NodeTagsFollowTheNegotiatedCapability(string xml, bool arcTags, string sent)
        {
            // With arcTags true, only the Dx and Wcy element names swap their prefix for the ARC
            // form; Talk keeps its original name. With arcTags false every tag is sent unchanged.
            Assert.Equal(sent, ArxProtocol.OutboundNodeTag(xml, arcTags));
            // What is sent is a tag the node command table knows.
            var rx = new RxNodeUserCmd { Msg = sent };
            // Whatever name is chosen must still resolve in NodeCmdLookup, or the receiving side
            // could not dispatch it; Talk is left out of this check.
            if (!sent.Contains("Talk")) Assert.NotNull(new NodeCmdLookup().GetCmdTag(rx.CmdKey));
        }

        [Fact]
        public void Arc4FramesEncodeAndDecode()
        {
            // EncodeOutbound takes the target call and newline-separated PC lines; the encoded
            // payload must not carry the PC text in the clear.
            string payload = V4NodeParser.GetInstance.EncodeOutbound("K1TTT", "PC19^1^W1AW^0^5960^H99^\nPC22^\n");
            Assert.DoesNotContain("PC19", payload);
            // A frame is Kind^To^From^Length^ followed by exactly Length characters of payload;
            // Length counts characters of the encoded payload.
            string frame = "AR1^K1TTT^W1AW^" + payload.Length + "^" + payload;
            // A handshake frame, then a data frame split across two reads.
            var pending = new StringBuilder("AR2^W1AW^K1TTT^0^AR1^W1AW^K1TTT^0^" + frame.Substring(0, 10));
            // The buffer holds an AR2 handshake and an AR1 frame, both with length 0, then only
            // the first 10 characters of the data frame. Read returns the two complete frames and
            // must leave the partial one in the buffer.
            var first = Arc4Frames.Read(pending);
            Assert.Equal(2, first.Count);
            Assert.Equal(new[] { "AR2", "W1AW", "K1TTT" }, new[] { first[0].Kind, first[0].To, first[0].From });
            // A zero-length AR1 frame decodes to no lines at all, not one empty line.
            Assert.Empty(first[1].Lines);
            pending.Append(frame.Substring(10));
            // Once the rest arrives the data frame is complete. Its payload decodes back to the
            // two PC lines without a trailing empty entry, and Read removes everything it
            // consumed.
            var data = Assert.Single(Arc4Frames.Read(pending));
            Assert.Equal(new[] { "AR1", "K1TTT", "W1AW" }, new[] { data.Kind, data.To, data.From });
            Assert.Equal(new[] { "PC19^1^W1AW^0^5960^H99^", "PC22^" }, data.Lines);
            Assert.Equal(0, pending.Length);
            // Noise before a frame is dropped; a bad length skips the frame start.
            pending.Append("xxAR1^K1TTT^W1AW^zz^AR2^K1TTT^W1AW^0^");
            // The leading "xx" is skipped as noise. The AR1 start whose length field is "zz" is
            // skipped as well, so scanning resumes and only the following AR2 frame is returned.
            Assert.Equal("AR2", Assert.Single(Arc4Frames.Read(pending)).Kind);
        }
    }

    public partial class UserCommandTests
    {
        /// <summary>
        /// A raw PCxx peer on the engine's own listener (PcxxServerIo, as IoDevices starts it):
        /// login prompt, PC18, init exchange, then user/node tables, a DX spot and a ping.
        /// </summary>
        [Fact]
        public void PcxxPeerLinksAndFillsTheTables()
        {
            var om = ObjectManager.Instance;
            // Takes an unused loopback port so the listener does not collide with another
            // listener.
            int port = FreePort();
            // Builds the listener against the process-wide ObjectManager, so every table checked
            // below is the engine's shared state.
            var listener = new PcxxServerIo(om, new ServerIoCfg
            {
                Id = Guid.NewGuid(), Type = ArcInterfaces.Io.ServerIoType.PCxx, Enabled = true, Port = port,
                Description = "test peers"
            });
            // The finally block stops the listener even when an assert throws, so the port and
            // accept loop do not outlive the test.
            try
            {
                using (var peer = new Peer(port))
                {
                    // The server's first prompt; the peer answers it with its own node call.
                    Assert.Equal("login:", peer.ReadUntil(l => l == "login:"));
                    peer.Send("N9XYZ");
                    // After the call the server announces itself with PC18; the version text after
                    // the prefix is not checked.
                    Assert.StartsWith("PC18^AR-Cluster Version: ", peer.ReadUntil(l => l.StartsWith("PC18^")));
                    // The peer sends its own node (PC19), two users behind it (PC16) and PC20. The
                    // server then replies with its own tables, read up to PC22.
                    peer.Send("PC19^1^N9XYZ^0^5457^H27^", "PC16^N9XYZ^N9AAA - 1^N9BBB - 1^H27^", "PC20^");
                    var init = peer.ReadAllUntil(l => l == "PC22^");
                    Assert.Contains("PC19^1^W1AW^0^5960^H99^", init);

                    // The peer becomes a child connect of this node, keyed by its call; Single
                    // fails if the call appears twice.
                    var node = om.ThisNode.ArcConnects.Values.Single(c => c.Call == "N9XYZ");
                    // Continent and country are filled in for the new node from its call.
                    Assert.Equal("NA/K", node.Cont + "/" + node.Cty);
                    Func<string[]> users = () => node.ArcConnects.Values.Select(c => c.Call).OrderBy(c => c).ToArray();
                    // PC lines are handled by a queue worker, so the user list is polled until
                    // both users appear or Wait gives up after 3 s.
                    Assert.Equal(new[] { "N9AAA", "N9BBB" }, Wait(users, u => u.Length == 2));

                    // PC17 removes one user and PC19 adds another node behind the peer; both land
                    // in the same child collection that the users function reads.
                    peer.Send("PC17^N9BBB^N9XYZ^H27^", "PC19^1^N9ZZZ^0^5457^H26^");
                    Assert.Equal(new[] { "N9AAA", "N9ZZZ" }, Wait(users, u => u.Contains("N9ZZZ") && !u.Contains("N9BBB")));
                    // PC21 deletes the node added above, leaving only the first user.
                    peer.Send("PC21^N9ZZZ^Gone^H27^");
                    Assert.Equal(new[] { "N9AAA" }, Wait(users, u => u.Length == 1));

                    // The date and time are the current UTC ones, so the spot is recent enough to
                    // be kept. InvariantCulture keeps the month abbreviation in English, and
                    // replacing the space turns "dd-MMM-yyyy HHmm" into the two fields, to which
                    // "Z" is appended.
                    peer.Send("PC11^14025.0^JA1XYZ^" + DateTime.UtcNow.ToString("dd-MMM-yyyy HHmm", System.Globalization.CultureInfo.InvariantCulture).Replace(" ", "^") + "Z^node test^N9AAA^N9XYZ^H27^~");
                    Func<string> lastDx = () =>
                    {
                        // Asks the DX cache for its single most recent row; null while the spot
                        // has not been stored yet.
                        DataTable dt = om.Caches.Dx.GetRecentDataTable(string.Empty, 1);
                        return dt.Rows.Count == 0 ? null : dt.Rows[0]["Call"] + " " + dt.Rows[0]["Spotter"];
                    };
                    Assert.Equal("JA1XYZ N9AAA", Wait(lastDx, s => s == "JA1XYZ N9AAA"));

                    peer.Send("PC51^W1AW^N9XYZ^1^");
                    // Only the peer's ping addressed to this node is answered, with the call
                    // fields swapped and flag 0.
                    Assert.Equal("PC51^N9XYZ^W1AW^0^", peer.ReadUntil(l => l.StartsWith("PC51^")));

                    // A local ANN/FULL goes to the peer addressed to everybody ("*").
                    using (var user = Login("K1ANN"))
                    {
                        user.Send("ANN/FULL hello peers");
                        // A local ANN/FULL goes out as PC12 from the local user, with "*" as the
                        // target field and the announcement text after it.
                        Assert.StartsWith("PC12^K1ANN^*^hello peers^", peer.ReadUntil(l => l.StartsWith("PC12^")));
                    }
                }
            }
            finally
            {
                listener.IoServer.Stop();
            }
        }

        /// <summary>
        /// Polls read every 20 ms for up to 3 s. It returns the last value read even when done
        /// never became true, so the caller's assert shows what was actually there instead of a
        /// timeout.
        /// </summary>
        private static T Wait<T>(Func<T> read, Func<T, bool> done)
        {
            var until = DateTime.UtcNow.AddSeconds(3);
            T value = read();
            while (!done(value) && DateTime.UtcNow < until)
            {
                Thread.Sleep(20);
                value = read();
            }
            return value;
        }

        /// <summary>
        /// Binding port 0 lets the OS pick a free loopback port; the probe is stopped at once so
        /// the port can be bound again by the listener.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>The peer side of a PCxx link: lines out with "\n", lines in split on "\n".</summary>
        private sealed class Peer : IDisposable
        {
            private readonly TcpClient client;
            private readonly NetworkStream stream;
            private readonly StringBuilder received = new StringBuilder();

            /// <summary>
            /// ReadTimeout of 3 s makes a missing server line end in an IOException instead of
            /// blocking the test forever.
            /// </summary>
            internal Peer(int port)
            {
                client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                stream = client.GetStream();
                stream.ReadTimeout = 3000;
            }

            /// <summary>
            /// Each line is written as ASCII with a bare "\n", one write per line, in argument
            /// order.
            /// </summary>
            internal void Send(params string[] lines)
            {
                foreach (var line in lines)
                {
                    var bytes = Encoding.ASCII.GetBytes(line + "\n");
                    stream.Write(bytes, 0, bytes.Length);
                }
            }

            internal string ReadUntil(Func<string, bool> wanted)
            {
                // Returns the matching line itself; lines before it are read and dropped.
                return ReadAllUntil(wanted).Last();
            }

            /// <summary>
            /// Returns every non-empty line up to and including the first that wanted accepts.
            /// Lines after that one stay in received for the next call.
            /// </summary>
            internal List<string> ReadAllUntil(Func<string, bool> wanted)
            {
                var lines = new List<string>();
                var buffer = new byte[4096];
                while (true)
                {
                    var text = received.ToString();
                    // Whole lines are taken from the buffer first; the socket is read only when no
                    // complete line is left.
                    var end = text.IndexOf('\n');
                    if (end >= 0)
                    {
                        received.Remove(0, end + 1);
                        // A trailing "\r" is dropped so CRLF and LF line ends compare alike, and
                        // blank lines are skipped without being offered to wanted.
                        var line = text.Substring(0, end).TrimEnd('\r');
                        if (line.Length == 0) continue;
                        lines.Add(line);
                        if (wanted(line)) return lines;
                        continue;
                    }
                    int count = stream.Read(buffer, 0, buffer.Length);
                    // A read of 0 bytes means the server closed the connection; the lines seen so
                    // far go into the message for diagnosis.
                    if (count == 0) throw new IOException("peer closed: " + string.Join(" | ", lines));
                    received.Append(Encoding.ASCII.GetString(buffer, 0, count));
                }
            }

            public void Dispose()
            {
                client.Close();
            }
        }
    }
}
