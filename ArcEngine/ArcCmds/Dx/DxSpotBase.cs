/*
 * Takes one parsed DX spot, checks it, enriches it and turns it into the outgoing transmission
 * held on the command. ProcessSpot calls ScrubIn first, because the duplicate key, validity checks
 * and block checks all read the scrubbed call, spotter and time. It then runs persistent policy,
 * the duplicate cache, validity and security admission, and fills in country, callbook, band and
 * mode data. ScrubOut trims the fields before AddSpot stores the spot, and the user line, PC11 and
 * AR17 strings, extension message and XML are built. ProcessRbnPlaybackSpot follows the same path
 * without the policy, duplicate and admission steps, and does not add the spot to the cache.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

using log4net;
using ArcInterfaces;
using ArcInterfaces.Spots;
using ArcShared;
using ArcShared.ArcUtils;
using ArcShared.ExtensionMethods;

using ArcEngine.ArcCaches;

namespace ArcEngine.ArcCmds.Dx
{
    /// <summary>
    /// Holds one spot in Dx, plus the derived values built while it is processed, so each instance
    /// serves a single spot. The skimmer parse and the normalized spotter are computed at most once
    /// and then reused by ScrubIn, IsValid, ScrubOut and the health check.
    /// </summary>
    public class DxSpotBase
    {
        private static readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Shared by all instances. It is only advanced through Interlocked.Increment, so
        /// concurrent spots each get a distinct, increasing Id.
        /// </summary>
        private static int _id = 0;
        /// <summary>
        /// These pairs of value and "known" flag cache a lookup whose result may legitimately be
        /// null or empty. The flag, not the value, records whether the lookup has already run.
        /// </summary>
        private SkimmerCommentDat _skimmerData;
        private bool _skimmerDataKnown;
        /// <summary>
        /// Set at the end of ScrubOut. It is then passed to AddSpot and copied into the extension
        /// message.
        /// </summary>
        private bool _beacon;
        private string _normalizedSkimmerSpotter;
        private bool _normalizedSkimmerSpotterKnown;

        public DxSpot Dx { get; set; }
        /// <summary>
        /// When true, the finished spot goes only to matching echo requesters instead of all
        /// connected clients. It also bypasses security admission.
        /// </summary>
        protected bool IsEchoRequestOnly { get; set; }
        /// <summary>
        /// Date is passed through unchanged by ScrubDate. Time keeps its raw form for the user line
        /// and the PC11/AR17 strings, while ScrubbedTime is used for date validation.
        /// </summary>
        protected string Date { get; set; }
        protected string Time { get; set; }

        private string ScrubbedTime { get; set; }
        private string ScrubbedCall { get; set; }
        private string ScrubbedSpotter { get; set; }

        /// <summary>
        /// Formats the frequency with one decimal place and the invariant culture, so the decimal
        /// point is always '.'; for example, 7012.34 becomes "7012.3".
        /// </summary>
        private string FreqString
        {
            get
            {
                return this.Dx.Freq.ToString("#########.0", CultureInfo.InvariantCulture);
            }
        }

        public DxSpotBase()
        {
            this.Dx = new DxSpot();
        }

        /// <summary>
        /// Lets the ingress path hand over an already parsed skimmer comment and normalized
        /// spotter. Later calls to GetSkimmerData and TryGetNormalizedSkimmerSpotter then return
        /// these values instead of computing them, even when the values are null.
        /// </summary>
        internal void SetIngressMetadata(SkimmerCommentDat skimmerData, string normalizedSkimmerSpotter)
        {
            _skimmerData = skimmerData;
            _skimmerDataKnown = true;
            _normalizedSkimmerSpotter = normalizedSkimmerSpotter;
            _normalizedSkimmerSpotterKnown = true;
        }

        /// <summary>
        /// Only DxLocal skips node XML. ScrubOut sets that type for every skimmer spot, so skimmer
        /// spots carry client XML only.
        /// </summary>
        internal static bool RequiresNodeSerialization(MsgType messageType)
        {
            return messageType != MsgType.DxLocal;
        }

        /// <summary>
        /// Parses the comment only when the spot is flagged as a skimmer spot; otherwise it caches
        /// null. Because the flag is set on the first call, a spot that becomes a skimmer spot
        /// after that call keeps the cached null.
        /// </summary>
        private SkimmerCommentDat GetSkimmerData()
        {
            if (!_skimmerDataKnown)
            {
                _skimmerData = this.Dx.Skimmer ? SkimmerCommentDat.GetSkimmerData(this.Dx.Comment) : null;
                _skimmerDataKnown = true;
            }
            return _skimmerData;
        }

        private bool TryGetNormalizedSkimmerSpotter(out string normalizedSpotter)
        {
            if (!_normalizedSkimmerSpotterKnown)
            {
                // The flag is set before the lookup, so a lookup that fails is not retried. Any
                // later call returns the same empty or null result and reports false.
                _normalizedSkimmerSpotterKnown = true;
                UtilsCallsign.TryGetSkimmerBaseCall(this.Dx.Spotter, out _normalizedSkimmerSpotter);
            }
            normalizedSpotter = _normalizedSkimmerSpotter;
            return !string.IsNullOrEmpty(normalizedSpotter);
        }

        /// <summary>
        /// Cuts comments to 30 characters and replaces an empty comment with a single space. For
        /// example, a 40-character comment keeps its first 30 characters and "" becomes " ".
        /// </summary>
        private static string ScrubComment(string comment)
        {
            if (comment.Length > 30)
            {
                return comment.Substring(0, 30);
            }

            if (comment.Length == 0)
            {
                return " ";
            }

            return comment;
        }

        private static string ScrubDate(string date)
        {
            return date;
        }

        /// <summary>
        /// Drops every 'Z' and inserts a colon only when exactly four characters remain. For
        /// example, "1234Z" becomes "12:34"; "12:34" and "123" are returned as they are.
        /// </summary>
        private static string ScrubTime(string time)
        {
            time = time.Replace("Z", string.Empty);
            if (time.Length == 4)
            {
                time = time.Substring(0, 2) + ":" + time.Substring(2, 2);
            }
            return time;
        }

        /// <summary>
        /// Must run before GetDupeKey, IsValid and PassesPersistentPolicy, because they read the
        /// scrubbed values or the skimmer flag set here. It can run more than once on the same
        /// spot; HasAcceptedDuplicate calls it too.
        /// </summary>
        private void ScrubIn()
        {
            this.ScrubbedCall = UtilsCallsign.GetNoSsidCall(this.Dx.Call);
            this.ScrubbedSpotter = UtilsCallsign.GetNoSsidCall(this.Dx.Spotter);
            this.ScrubbedTime = ScrubTime(this.Time);
            this.Date = ScrubDate(this.Date);

            // A spotter ending in "-#" is what marks a skimmer spot here. When a normalized base
            // call can be obtained, it replaces the scrubbed spotter used for lookups and block
            // checks.
            if (this.Dx.Spotter.EndsWith("-#", StringComparison.Ordinal))
            {
                this.Dx.Skimmer = true;
                string normalizedSpotter;
                if (TryGetNormalizedSkimmerSpotter(out normalizedSpotter))
                {
                    this.ScrubbedSpotter = normalizedSpotter;
                }

                // Skimmer comments are trimmed and prefixed with two spaces before the skimmer
                // data is parsed from them. For FT spots the parsed mode and TX offset override
                // the spot's own values.
                this.Dx.Comment = "  " + this.Dx.Comment.Trim();
                SkimmerCommentDat skimmerData = GetSkimmerData();
                if (skimmerData != null && skimmerData.IsFt)
                {
                    this.Dx.Mode = skimmerData.Mode;
                    this.Dx.TXOffset = skimmerData.TXOffset;
                }
            }
        }

        /// <summary>
        /// Called after the country, callbook and band data have been filled in. It trims every
        /// field to a fixed width, for example the call to 12 characters, the spotter node to 28
        /// and the route to 255. It also stamps the receive time and applies the skimmer data and
        /// the cache-based flags.
        /// </summary>
        private void ScrubOut(NodeUserCmd cmd)
        {
            this.Dx.Call = UtilsString.ScrubLength(this.Dx.Call, 12);
            this.Dx.SpotterNode = UtilsString.ScrubLength(this.Dx.SpotterNode, 28);

            SkimmerCommentDat skimmerData = GetSkimmerData();
            if (skimmerData != null && skimmerData.IsFt)
            {
                // For FT skimmer spots the comment is trimmed and then passed through ScrubSpaces
                // before the 30-character cut. As a result, the two-space prefix added in ScrubIn
                // is removed again here.
                this.Dx.Comment = UtilsString.ScrubSpaces(this.Dx.Comment.Trim());
            }
            this.Dx.Comment = ScrubComment(this.Dx.Comment);

            this.Dx.Cont = UtilsString.ScrubLength(this.Dx.Cont, 2);
            this.Dx.Cty = UtilsString.ScrubLength(this.Dx.Cty, 5);
            this.Dx.SpotterCty = UtilsString.ScrubLength(this.Dx.SpotterCty, 5);
            this.Dx.Mode = UtilsString.ScrubLength(this.Dx.Mode, 4);
            this.Dx.State = UtilsString.ScrubLength(this.Dx.State, 2);
            this.Dx.SpotterState = UtilsString.ScrubLength(this.Dx.SpotterState, 2);

            this.Dx.Route = UtilsString.ScrubLength(this.Dx.Route, 255);

            this.Dx.DtsRx = DateTime.UtcNow;

            if (this.Dx.Skimmer)
            {
                if (skimmerData != null)
                {
                    this.Dx.SkimDb = (short)skimmerData.Db;
                    this.Dx.SkimWpm = (byte)skimmerData.Wpm;
                    this.Dx.Mode = skimmerData.Mode;

                    if (skimmerData.IsFt)
                    {
                        this.Dx.Grid = skimmerData.Grid;
                        this.Dx.SkimCq = skimmerData.Cq;
                        this.Dx.TXOffset = skimmerData.TXOffset;
                    }
                }

                // Every skimmer spot is switched to DxLocal, and RequiresNodeSerialization then
                // leaves NodeXml unset for it.
                cmd.Tx.MsgType = MsgType.DxLocal;

                if (skimmerData == null || !skimmerData.IsFt)
                {
                    // Ct1boh processing runs only for skimmer spots without FT data, and only when
                    // the server configuration enables it.
                    if (cmd.Requester.Om.ArcServerCfg.SpotProcessing.EnableCt1bohProcessing)
                    {
                        Ct1bohSpotProcessor.Apply(this.Dx, cmd.Requester.Om.Caches.SkimmerCt1boh);
                    }
                }
            }

            // The "CQ" text check is skipped for FT skimmer spots, whose CQ flag was already taken
            // from the parsed data. For other spots it sets SkimCq on skimmer spots and Cq on all
            // others.
            if (skimmerData == null || !skimmerData.IsFt)
            {
                if (this.Dx.Comment.Contains("CQ"))
                {
                    if (this.Dx.Skimmer)
                    {
                        this.Dx.SkimCq = true;
                    }
                    else
                    {
                        this.Dx.Cq = true;
                    }
                }
            }

            this.Dx.Top100 = cmd.Requester.Om.Caches.Top100.IsTop100(this.Dx.Cty);
            this.Dx.Foc = cmd.Requester.Om.Caches.Foc.IsMember(this.Dx.Call);
            this.Dx.Master = cmd.Requester.Om.Caches.MasterCall.IsInMasterCall(this.Dx.Call);
            // Runs after BandMode has set Dx.Band, so the unique count is keyed by the resolved
            // band.
            this.Dx.Unique = cmd.Requester.Om.Caches.DxSpotUnique.GetUniqueCnt(this.Dx.Call, this.Dx.Band, this.Dx.Spotter);

            this._beacon = BeaconSpotPolicy.IsBeacon(this.Dx.Call, this.Dx.Comment);
        }

        /// <summary>
        /// The key joins the call, the spotter passed through GetNoSsidCall and the frequency's
        /// default ToString. Skimmer spots in FT4 or FT8 mode add ":" plus the mode. Non-skimmer
        /// spots add up to the first 10 comment characters. For example, a user spot of "K1ABC" by
        /// "W2XYZ" on 14025 with comment "CQ TEST UP 1" ends with "CQ TEST UP" before ScrubKey is
        /// applied.
        /// </summary>
        private string GetDupeKey()
        {
            string spotter = UtilsCallsign.GetNoSsidCall(this.Dx.Spotter);
            string key = this.Dx.Call + spotter + this.Dx.Freq.ToString();
            if (this.Dx.Skimmer)
            {
                if (this.Dx.Mode == "FT4" || this.Dx.Mode == "FT8")
                {
                    key += ":" + this.Dx.Mode;
                }
            }
            if (!this.Dx.Skimmer)
            {
                string comment = this.Dx.Comment;
                if (comment.Length > 10)
                {
                    comment = comment.Substring(0, 10);
                }
                key += comment;
            }
            return UtilsString.ScrubKey(key);
        }

        /// <summary>
        /// Scrubs the spot and asks the duplicate cache about its key, with no rejection message
        /// and no change to the command.
        /// </summary>
        protected bool HasAcceptedDuplicate(NodeUserCmd cmd)
        {
            ScrubIn();
            return cmd.Requester.Om.Caches.Dx.IsDupe(GetDupeKey(), this.Dx.Dts);
        }

        /// <summary>
        /// Each step that fails leaves its own rejection or suppression text in cmd.Tx and returns
        /// false. Only a spot that passes every step returns true with the full transmission built.
        /// </summary>
        public bool ProcessSpot(NodeUserCmd cmd)
        {
            // A spotter of a disallowed length is dropped before the receipt is counted, and no
            // reply is produced.
            if (!TelnetSpotParser.IsSpotterLengthAllowed(this.Dx.Spotter))
            {
                return false;
            }

            this.Dx.IsDupe = false;
            cmd.CountDxReceipt();

            ScrubIn();

            if (!PassesPersistentPolicy(cmd))
            {
                return false;
            }

            this.Dx.DupeKey = GetDupeKey();

            // This is for HealthMonitor
            //
            string normalizedSpotter;
            // Repeats the core of IsValid (ham band, age, call and spotter checks) without
            // recording a rejection. This way the health monitor counts well-formed spots even
            // when they later turn out to be duplicates.
            if (cmd.Requester.Io != null && IsHam() && !IsSpotOld() && UtilsCallsign.IsValidCall(this.ScrubbedCall) &&
                (((this.Dx.Spotter.IndexOf('#') >= 0) ? TryGetNormalizedSkimmerSpotter(out normalizedSpotter) :
                    UtilsCallsign.IsValidCall(this.ScrubbedSpotter) || UtilsCallsign.TryNormalizeTelnetUserCall(this.Dx.Spotter, out normalizedSpotter))))
            {
                cmd.Requester.HealthReceivedSpot();
            }
            // This first duplicate check runs before admission, so a repeated spot is rejected as
            // a duplicate rather than counted against submission limits.
            if (cmd.Requester.Om.Caches.Dx.IsDupe(this.Dx.DupeKey, this.Dx.Dts))
            {
                SetupRejectedSpot(cmd, "Rejected [dupe1] - ");
                this.Dx.IsDupe = true;
                return false;
            }

            CtyInfo ctyInfo;
            CtyInfo spotterCtyInfo;
            cmd.Requester.Om.Caches.Cty.ResolvePair(this.ScrubbedCall, this.ScrubbedSpotter, out ctyInfo, out spotterCtyInfo);
            // InCb is true only when a US or Canadian callbook record was found for the spotted
            // call.
            this.Dx.InCb = ComputeCtyCallbookInfo(cmd, ctyInfo);

            if (IsValid(cmd))
            {
                // Admission runs only for spots that already passed validation, and it comes
                // before the band, mode and route are added.
                if (!AdmitSpot(cmd)) { return false; }
                ComputeSpotterCtyCallbookInfo(cmd, spotterCtyInfo);

                this.Dx.Lotw = cmd.Requester.Om.Caches.Lotw.IsLotw(this.ScrubbedCall);

                float band = 0;
                string mode = string.Empty;
                cmd.Requester.Om.Caches.BandMode.GetBandMode(this.Dx.Freq, ref band, ref mode);
                this.Dx.Band = band;
                this.Dx.Mode = mode;

                // Prefixes this node's call to the route. The result is trimmed to 255 characters
                // later in ScrubOut.
                this.Dx.Route = cmd.Requester.Om.ThisNode.Call + "." + this.Dx.Route;
                this.Dx.Bob = IsBottomOfBand();
                this.Dx.Ham = IsHam();

                this.Dx.Id = Interlocked.Increment(ref _id);

                // IMPORTANT - don't scrub before here or database gets scrubbed data
                //
                ScrubOut(cmd);

                // Add to database
                // This returns true if it's a dupe. If dupe then tell source there was a problem
                // and return
                //
                if (cmd.Requester.Om.Caches.Dx.AddSpot(this.Dx, this._beacon))
                {
                    SetupRejectedSpot(cmd, "Rejected [dupe2] - ");
                    this.Dx.IsDupe = true;
                    return false;
                }

                // The order matters: the three builders read the fields already trimmed by
                // ScrubOut, and the PC11/AR17 strings come from the same values as the user line.
                cmd.Tx.Msg.Add(GetUserString(cmd));
                BuildAr17Pc11Strings(cmd);
                BuildDxCmdMsgExt(cmd);

                cmd.Tx.Id = this.Dx.Id;
                // Reads MsgType after ScrubOut, which may have switched skimmer spots to DxLocal.
                if (DxSpotBase.RequiresNodeSerialization(cmd.Tx.MsgType)) { cmd.Tx.NodeXml = this.Dx.SerializeNode(); }
                cmd.Tx.ClientXml = this.Dx.SerializeClient();
                cmd.Tx.DistroType = this.IsEchoRequestOnly ? DistroType.ToMatchingEchoReqt : DistroType.ToConnectedClientsOnly;

                return true;
            }

            return false;
        }

        // Package production spots through normalized admission and local origin evidence.
        private bool AdmitSpot(NodeUserCmd cmd)
        {
            // Skimmer spots, echo-only requests and servers with no Security section are admitted
            // with no checks or records.
            var om = cmd.Requester.Om;
            if (this.Dx.Skimmer || this.IsEchoRequestOnly || om.ArcServerCfg.Security == null)
            {
                return true;
            }

            // Only local Telnet, ARC6 client and AGW/BPQ users count as a local submitter. Every
            // other connection is treated as a spot relayed from another node, with the IP taken
            // from PC61 or PC92 data.
            bool local = cmd.Requester.ConnectState == ConnectStateType.TelnetUser ||
                cmd.Requester.ConnectState == ConnectStateType.ArxClient ||
                cmd.Requester.ConnectState == ConnectStateType.AgwBpqUser;
            // For local sessions the IP is the socket endpoint; otherwise it is the PC61 value
            // carried on the command. When neither gives an IP and Pc9x is present, the origin
            // reported through PC92 data is tried, and provenance records which source supplied
            // it.
            string ip = local && cmd.Requester.Io != null ? cmd.Requester.Io.EndPoint : cmd.Pc9xSpotterIp;
            string provenance = local ? "socket" : ip == null ? "unknown" : "PC61 reported";
            if (!local && ip == null && om.Pc9x != null)
            {
                ip = om.Pc9x.ReportedSpotterIp(this.Dx.SpotterNode, this.Dx.Spotter);
                if (ip != null) { provenance = "PC92 origin reported"; }
            }

            // The admission key is the duplicate key plus the spot time in UTC ticks, so the same
            // spot resubmitted at a different time gets a different key.
            string key = this.Dx.DupeKey + "|" + this.Dx.Dts.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
            string actor = local ? cmd.Requester.Call : this.Dx.Spotter;
            // Elapsed time in seconds as a double, taken from the monotonic Stopwatch counter
            // rather than the wall clock.
            double time = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
            // Registration and probation apply only to Telnet user sessions, not to ARC6 client
            // or AGW/BPQ sessions and not to remote spots.
            if (cmd.Requester.ConnectState == ConnectStateType.TelnetUser)
            {
                ArcEngine.ArcObjs.SecurityAdmission.Decision unregistered = om.SecurityAdmission.Registration(om.ArcServerCfg.Security, actor, time);
                if (!ApplyAdmission(cmd, unregistered, om.ArcServerCfg.Security.RegistrationMode, true, ip, provenance)) { return false; }
                ArcEngine.ArcObjs.SecurityAdmission.Decision probationDecision = om.SecurityAdmission.Probation(
                    om.ArcServerCfg.Security, cmd.Requester.Id, actor, cmd.Requester.LocalLoginTime, time);
                if (!ApplyAdmission(cmd, probationDecision, om.ArcServerCfg.Security.ProbationMode, true, ip, provenance)) { return false; }
            }

            // The checks run in a fixed order: registration and probation (Telnet users only),
            // blocked IP, IP lockout, sender membership (remote spots only), spot rate and spotted
            // station. The first decision that is not allowed ends admission.
            ArcEngine.ArcObjs.SecurityAdmission.Decision blocked = om.SecurityAdmission.BlockedIp(om.ArcServerCfg.Security, ip, "spot", time);
            if (!ApplyAdmission(cmd, blocked, om.ArcServerCfg.Security.IpBlockMode, local, ip, provenance)) { return false; }
            // The lockout cache is consulted only when an IP is known and IP blocking is not Off.
            // A match is turned into an evidence decision under the IP block mode with an identity
            // starting "BL:spot:".
            if (ip != null && om.ArcServerCfg.Security.IpBlockMode != ArcEngine.ArcServerConfig.SecurityMode.Off && om.Caches.IpLockout.IsIpLockout(ip))
            {
                blocked = om.SecurityAdmission.Evidence(
                    om.ArcServerCfg.Security.IpBlockMode, "BL:spot:" + ip, "reference IP lockout match", time);
                if (!ApplyAdmission(cmd, blocked, om.ArcServerCfg.Security.IpBlockMode, local, ip, provenance)) { return false; }
            }

            // Checked only for relayed spots. It applies when the sender mode is on and the origin
            // node's topology lacks the spotter, and it attaches the membership evidence from Pc9x
            // before the decision is applied.
            if (!local && om.Pc9x != null &&
                om.ArcServerCfg.Security.SenderMode != ArcEngine.ArcServerConfig.SecurityMode.Off &&
                om.Pc9x.SenderStatus(this.Dx.SpotterNode, this.Dx.Spotter) == ArcEngine.ArcCmds.Node.Pc.SenderMembership.Missing)
            {
                ArcEngine.ArcObjs.SecurityAdmission.Decision absent = om.SecurityAdmission.Evidence(
                    om.ArcServerCfg.Security.SenderMode,
                    "V:" + this.Dx.SpotterNode + ":" + ArcEngine.ArcObjs.SecurityAdmission.BaseCall(this.Dx.Spotter),
                    "spotter absent from origin topology",
                    time);
                absent.Evidence = om.Pc9x.SenderEvidence(this.Dx.SpotterNode, this.Dx.Spotter);
                if (!ApplyAdmission(cmd, absent, om.ArcServerCfg.Security.SenderMode, false, ip, provenance)) { return false; }
            }

            ArcEngine.ArcObjs.SecurityAdmission.Decision spotResult = om.SecurityAdmission.Spot(
                om.ArcServerCfg.Security, this.Dx.SpotterNode, actor, ip, key, false, time);
            if (!ApplyAdmission(cmd, spotResult, om.ArcServerCfg.Security.SpotMode, local, ip, provenance)) { return false; }

            ArcEngine.ArcObjs.SecurityAdmission.Decision stationResult = om.SecurityAdmission.Station(
                om.ArcServerCfg.Security, this.Dx.Call, this.Dx.Freq, this.Dx.Comment, key, false, time);
            return ApplyAdmission(cmd, stationResult, om.ArcServerCfg.Security.StationMode, local, ip, provenance);
        }

        // Apply a bounded rejection only in enforcement and record intended enforcement.
        private bool ApplyAdmission(NodeUserCmd cmd, ArcEngine.ArcObjs.SecurityAdmission.Decision result, ArcEngine.ArcServerConfig.SecurityMode mode, bool local, string ip, string provenance)
        {
            string brake = result.Identity.StartsWith("V:", StringComparison.Ordinal) ? "Sender verification" :
                result.Identity.StartsWith("R:", StringComparison.Ordinal) ? "Registration" :
                result.Identity.StartsWith("P:", StringComparison.Ordinal) ? "Spot probation" :
                result.Identity.StartsWith("B", StringComparison.Ordinal) ? "IP block" :
                result.Identity.StartsWith("D:", StringComparison.Ordinal) || result.Identity.StartsWith("Q:", StringComparison.Ordinal) || result.Identity.StartsWith("T:", StringComparison.Ordinal) ? "Spotted station" : "Spot rate";
            cmd.Requester.Om.SecurityAdmission.Record(brake, mode, result, this.Dx.Spotter, this.Dx.SpotterNode, cmd.Requester.Call, ip, provenance);
            if (result.Log)
            {
                _log.WarnFormat("Spot admission: mode={0}, reason={1}, identity={2}, spotter={3}, origin={4}, via={5}, ip={6}, provenance={7}, count={8}, retry-seconds={9}, action={10}, dx={11}, frequency={12}, evidence={13}.",
                    mode, result.Reason, result.Identity,
                    this.Dx.Spotter, this.Dx.SpotterNode, cmd.Requester.Call, ArcEngine.ArcObjs.SecurityAdmission.PublicIp(ip) ?? "unknown/nonpublic", provenance, result.Count, result.RetrySeconds,
                    result.Allowed ? "observe" : "suppress", this.Dx.Call, this.Dx.Freq, result.Evidence);
            }
            if (result.Allowed) { return true; }

            cmd.Tx.Msg.Add(result.Reason == "local spot registration required" ? "Spot submission requires registration; contact the sysop." :
                result.Reason == "local spot probation" ? "Spot submission is warming up; retry in " + result.RetrySeconds + " seconds." :
                "Spot temporarily suppressed by submission limits; retry later.");
            // Local submitters get the reply through echo matching; a relayed spot's reply goes
            // back only to the source connection.
            cmd.Tx.DistroType = local ? DistroType.ToMatchingEchoReqt : DistroType.ToSourceOnly;
            this.Dx.IsDupe = true;
            return false;
        }

        /// <summary>
        /// Rejections are counted and the message is left in Msg, but the distribution type ToNil
        /// stops the spot itself from going out.
        /// </summary>
        private void SetupRejectedSpot(NodeUserCmd cmd, string reason)
        {
            cmd.Tx.Msg.Add(reason + GetUserString(cmd));
            cmd.CountDxRejection();
            cmd.Tx.DistroType = DistroType.ToNil;
        }

        /// <summary>
        /// Country fields are copied only when the lookup returned data. US and Canadian spotters
        /// also get a state from the callbook, looked up by the spotter call from
        /// GetCallbookSpotterCall.
        /// </summary>
        private void ComputeSpotterCtyCallbookInfo(NodeUserCmd cmd, CtyInfo ctyInfo)
        {
            if (ctyInfo != null)
            {
                this.Dx.SpotterCty = ctyInfo.Cty;
                this.Dx.SpotterCont = ctyInfo.Continent;
                this.Dx.SpotterCqZone = ctyInfo.CqZone;
                this.Dx.SpotterItuZone = ctyInfo.ItuZone;
            }

            if (this.Dx.SpotterCty == "K" || this.Dx.SpotterCty == "VE")
            {
                CallbookData cbData = cmd.Requester.Om.Caches.UsVeCallbook.Search(UtilsCallsign.GetCallbookSpotterCall(this.ScrubbedSpotter), this.Dx.SpotterCty);
                if (cbData != null)
                {
                    this.Dx.SpotterState = cbData.State;
                }
            }
        }

        /// <summary>
        /// Returns true only when the country is K or VE and the callbook has an entry. For K it
        /// also fills in county, ARRL section and grid; for VE it fills in state and name only.
        /// </summary>
        private bool ComputeCtyCallbookInfo(NodeUserCmd cmd, CtyInfo ctyInfo)
        {
            if (ctyInfo != null)
            {
                this.Dx.CqZone = ctyInfo.CqZone;
                this.Dx.ItuZone = ctyInfo.ItuZone;
                this.Dx.Cont = ctyInfo.Continent;
                this.Dx.Cty = ctyInfo.Cty;

                if (this.Dx.Cty == "K" || this.Dx.Cty == "VE")
                {
                    CallbookData cbData = cmd.Requester.Om.Caches.UsVeCallbook.Search(this.ScrubbedCall, this.Dx.Cty);
                    if (cbData != null)
                    {
                        this.Dx.State = cbData.State;
                        this.Dx.Name = cbData.FirstName;
                        if (this.Dx.Cty == "K")
                        {
                            this.Dx.Name = cbData.FirstName;
                            this.Dx.County = cbData.County;
                            this.Dx.ArrlSec = cbData.ArrlSection;
                            this.Dx.Grid = cbData.Grid;
                        }

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Checks run in a fixed order: ham band, age, call length, call format, spotter, date and
        /// time, then an all-numeric call. Only the first failure is reported, through its own
        /// rejection text.
        /// </summary>
        public bool IsValid(NodeUserCmd cmd)
        {
            if (!IsHam())
            {
                SetupRejectedSpot(cmd, "Rejected [out of ham band] - ");
                return false;
            }

            if (IsSpotOld())
            {
                SetupRejectedSpot(cmd, "Rejected [spot age] - ");
                return false;
            }

            if (this.Dx.Call.Length < 3)
            {
                SetupRejectedSpot(cmd, "Rejected [call length] - ");
                return false;
            }

            if (!UtilsCallsign.IsValidCall(this.ScrubbedCall))
            {
                SetupRejectedSpot(cmd, "Rejected [invalid call] - ");
                return false;
            }

            string normalizedSpotter;
            // A spotter containing '#' is valid only if a skimmer base call can be derived from
            // it. Other spotters need either a valid scrubbed call or a successful Telnet user
            // normalization.
            bool spotterDisplayIsValid = this.Dx.Spotter.IndexOf('#') >= 0 ?
                TryGetNormalizedSkimmerSpotter(out normalizedSpotter) :
                UtilsCallsign.IsValidCall(this.ScrubbedSpotter) || UtilsCallsign.TryNormalizeTelnetUserCall(this.Dx.Spotter, out normalizedSpotter);
            if (!spotterDisplayIsValid)
            {
                SetupRejectedSpot(cmd, "Rejected [invalid spotter call] - ");
                return false;
            }

            // Joins the date with the scrubbed time, so a raw "1234Z" is checked as "12:34".
            if (!UtilsDate.IsDate(this.Date + " " + this.ScrubbedTime))
            {
                SetupRejectedSpot(cmd, "Rejected [date time] - ");
                return false;
            }

            if (UtilsNumeric.IsNumeric(this.ScrubbedCall))
            {
                SetupRejectedSpot(cmd, "Rejected [call all numeric] - ");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The bad-word check is skipped for skimmer spots, whose comments are machine generated.
        /// The spotted call, spotter and spotter node are then each checked against the block
        /// lists.
        /// </summary>
        private bool PassesPersistentPolicy(NodeUserCmd cmd)
        {
            if (!this.Dx.Skimmer)
            {
                if (!cmd.Requester.Om.Caches.BadWord.IsOk(Dx.Comment))
                {
                    SetupRejectedSpot(cmd, "Rejected [bad comment] - ");
                    return false;
                }
            }

            if (cmd.Requester.Om.Caches.DxSpotBlock.IsBlocked(this.ScrubbedCall))
            {
                SetupRejectedSpot(cmd, "Rejected [call blocked] - ");
                return false;
            }

            if (cmd.Requester.Om.Caches.CallBlock.IsBlocked(this.ScrubbedCall))
            {
                SetupRejectedSpot(cmd, "Rejected [spotter blocked] - ");
                return false;
            }

            if (cmd.Requester.Om.Caches.CallBlock.IsBlocked(this.ScrubbedSpotter))
            {
                SetupRejectedSpot(cmd, "Rejected [user blocked] - ");
                return false;
            }

            if (cmd.Requester.Om.Caches.CallBlock.IsBlocked(this.Dx.SpotterNode))
            {
                SetupRejectedSpot(cmd, "Rejected [spotter node blocked] - ");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Both past and future times count: a spot more than 20 minutes from now either way is
        /// old. For example, a time 25 minutes ahead is old, while exactly 20 minutes is not.
        /// </summary>
        private bool IsSpotOld()
        {
            TimeSpan ts = this.Dx.Dts.Subtract(DateTime.UtcNow);
            if (Math.Abs(ts.TotalMinutes) > 20)
            {
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Lays out the fixed-width user line. The spotter plus ':' is padded to 11 characters, and
        /// a longer value gets a trailing space so it does not run into the frequency. Then come
        /// the frequency right-aligned in 7, two spaces, the call in 13, the comment in 31 and the
        /// raw Time followed by 'Z'.
        /// </summary>
        private string GetUserString(NodeUserCmd cmd)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("DX de ");
            string spotter = (this.Dx.Spotter + ":").PadRight(11);
            sb.Append((spotter.Length > 11) ? (spotter + " ") : spotter);

            sb.Append(this.FreqString.PadLeft(7));
            sb.Append("  ");
            sb.Append(this.Dx.Call.PadRight(13));
            sb.Append(this.Dx.Comment.PadRight(31));
            sb.Append(this.Time);
            sb.Append('Z');

            return sb.ToString();
        }

        /// <summary>
        /// An empty ARRL section or county is shown as "?". For skimmer spots the whole DxSpot
        /// object is attached as the skimmer report.
        /// </summary>
        private void BuildDxCmdMsgExt(NodeUserCmd cmd)
        {
            DxCmdMsgExt msg = new DxCmdMsgExt
            {
                Lotw = this.Dx.Lotw,
                SkimmerQuality = this.Dx.SkimQualityFlag,
                Cty = this.Dx.Cty,
                State = this.Dx.State.Length == 0 ? string.Empty : this.Dx.State,
                ArrlSection = this.Dx.ArrlSec.Length == 0 ? "?" : this.Dx.ArrlSec,
                County = this.Dx.County.Length == 0 ? "?" : this.Dx.County,
                Mode = this.Dx.Mode,
                CqZone = this.Dx.CqZone,
                ItuZone = this.Dx.ItuZone,
                Name = this.Dx.Name,
                Grid = this.Dx.Grid,
                SpotterCty = this.Dx.SpotterCty,
                SpotterState = this.Dx.SpotterState.Length == 0 ? string.Empty : this.Dx.SpotterState,
                Beacon = this._beacon,
            };

            msg.Skimmer = this.Dx.Skimmer;
            if (this.Dx.Skimmer)
            {
                msg.SkimmerReport = this.Dx;
            }

            msg.SpotterCont = this.Dx.SpotterCont.Length == 0 ? string.Empty : this.Dx.SpotterCont;

            cmd.Tx.DxCmdMsgExt = msg;
        }

        /// <summary>
        /// Builds the caret-separated PC11 line, then copies it into an AR17 line whose header is
        /// replaced by "AR17^1^". The AR17 line also gets country, band, mode, zones, a literal 0
        /// and the spotter's country and state. Both lines end with the same "^H99^~" suffix.
        /// </summary>
        private void BuildAr17Pc11Strings(NodeUserCmd cmd)
        {
            PrecisionTimer pt = new PrecisionTimer();
            pt.Start();

            StringBuilder sb = new StringBuilder();
            sb.Append("PC11^");
            sb.Append(this.Dx.Freq.ToString("0.0", CultureInfo.InvariantCulture));
            sb.Append('^');
            sb.Append(this.Dx.Call);
            sb.Append('^');
            sb.Append(this.Date);
            sb.Append('^');
            sb.Append(this.Time);
            sb.Append("Z^");
            sb.Append(this.Dx.Comment);
            sb.Append('^');
            sb.Append(this.Dx.Spotter);
            sb.Append('^');
            sb.Append(this.Dx.SpotterNode);

            StringBuilder ar17 = new StringBuilder();
            ar17.Append(sb);
            ar17.Replace("PC11^", "AR17^1^");

            ar17.Append('^');
            ar17.Append(this.Dx.Cty);
            ar17.Append('^');
            ar17.Append(this.Dx.Band);
            ar17.Append('^');
            ar17.Append(this.Dx.Mode);
            ar17.Append('^');
            ar17.Append(this.Dx.CqZone);
            ar17.Append('^');
            ar17.Append(this.Dx.ItuZone);
            ar17.Append("^0^");
            ar17.Append(this.Dx.SpotterCty);
            ar17.Append('^');
            ar17.Append(this.Dx.SpotterState);

            sb.Append("^H99^~");
            cmd.Tx.Pcxx = sb.ToString();

            ar17.Append("^H99^~");
            cmd.Tx.Arxx = ar17.ToString();

            pt.Stop();
        }

        /// <summary>
        /// Uses exact equality, so only a frequency equal to a listed band edge counts; for
        /// example, 14000 is true and 14000.1 is false.
        /// </summary>
        private bool IsBottomOfBand()
        {
            return this.Dx.Freq == 1800 || this.Dx.Freq == 3500 || this.Dx.Freq == 7000 ||
                this.Dx.Freq == 10100 || this.Dx.Freq == 14000 || this.Dx.Freq == 18068 ||
                this.Dx.Freq == 21000 || this.Dx.Freq == 24890 || this.Dx.Freq == 28000 ||
                this.Dx.Freq == 50000 || this.Dx.Freq == 144000;
        }

        /// <summary>
        /// Any range that contains the frequency returns true, so the order of the tests does not
        /// change the result. Supplemental bands are checked first, and everything at 275000000 or
        /// above is accepted. For example, 14025 falls in 14000 to 14350.
        /// </summary>
        private bool IsHam()
        {
            if (AmateurBandPlan.IsSupplementalBand(this.Dx.Freq)) { return true; }
            if (this.Dx.Freq >= 1800 && this.Dx.Freq <= 2000) { return true; }
            if (this.Dx.Freq >= 3500 && this.Dx.Freq <= 4000) { return true; }
            if (this.Dx.Freq >= 7000 && this.Dx.Freq <= 7300) { return true; }
            if (this.Dx.Freq >= 10100 && this.Dx.Freq <= 10150) { return true; }
            if (this.Dx.Freq >= 14000 && this.Dx.Freq <= 14350) { return true; }
            if (this.Dx.Freq >= 18068 && this.Dx.Freq <= 18168) { return true; }
            if (this.Dx.Freq >= 21000 && this.Dx.Freq <= 21450) { return true; }
            if (this.Dx.Freq >= 24890 && this.Dx.Freq <= 24990) { return true; }
            if (this.Dx.Freq >= 28000 && this.Dx.Freq <= 30000) { return true; }
            if (this.Dx.Freq >= 50000 && this.Dx.Freq <= 54000) { return true; }
            if (this.Dx.Freq >= 144000 && this.Dx.Freq <= 148000) { return true; }
            if (this.Dx.Freq >= 420000 && this.Dx.Freq <= 450000) { return true; }
            if (this.Dx.Freq >= 219000 && this.Dx.Freq <= 225000) { return true; }
            if (this.Dx.Freq >= 902000 && this.Dx.Freq <= 928000) { return true; }
            if (this.Dx.Freq >= 1240000 && this.Dx.Freq <= 1300000) { return true; }
            if (this.Dx.Freq >= 2300000 && this.Dx.Freq <= 2310000) { return true; }
            if (this.Dx.Freq >= 2390000 && this.Dx.Freq <= 2450000) { return true; }
            if (this.Dx.Freq >= 3300000 && this.Dx.Freq <= 3500000) { return true; }
            if (this.Dx.Freq >= 5650000 && this.Dx.Freq <= 5925000) { return true; }
            if (this.Dx.Freq >= 10000000 && this.Dx.Freq <= 10500000) { return true; }
            if (this.Dx.Freq >= 24000000 && this.Dx.Freq <= 24250000) { return true; }
            if (this.Dx.Freq >= 47000000 && this.Dx.Freq <= 47200000) { return true; }
            if (this.Dx.Freq >= 76000000 && this.Dx.Freq <= 81000000) { return true; }
            if (this.Dx.Freq >= 122250000 && this.Dx.Freq <= 123000000) { return true; }
            if (this.Dx.Freq >= 134000000 && this.Dx.Freq <= 141000000) { return true; }
            if (this.Dx.Freq >= 241000000 && this.Dx.Freq <= 250000000) { return true; }
            if (this.Dx.Freq >= 70000 && this.Dx.Freq <= 70500) { return true; }
            if (this.Dx.Freq >= 275000000) { return true; }

            return false;
        }

        /// <summary>
        /// Handles playback spots. It skips receipt counting, persistent policy, both duplicate
        /// checks and admission, and never calls AddSpot. It still computes the duplicate key and
        /// runs validation, enrichment and ScrubOut before building the same outputs as
        /// ProcessSpot.
        /// </summary>
        public bool ProcessRbnPlaybackSpot(NodeUserCmd cmd)
        {
            if (!TelnetSpotParser.IsSpotterLengthAllowed(this.Dx.Spotter))
            {
                return false;
            }

            if (cmd.Requester.Io != null)
            {
                // Increments slot 59 of the requester's DxSpotRate array, and only when the
                // requester has an I/O connection.
                cmd.Requester.Io.DxSpotRate[59]++;
            }

            ScrubIn();
            this.Dx.DupeKey = GetDupeKey();

            string normalizedSpotter;
            if (cmd.Requester.Io != null && IsHam() && !IsSpotOld() && UtilsCallsign.IsValidCall(this.ScrubbedCall) &&
                (((this.Dx.Spotter.IndexOf('#') >= 0) ? TryGetNormalizedSkimmerSpotter(out normalizedSpotter) :
                    UtilsCallsign.IsValidCall(this.ScrubbedSpotter) || UtilsCallsign.TryNormalizeTelnetUserCall(this.Dx.Spotter, out normalizedSpotter))))
            {
                cmd.Requester.HealthReceivedSpot();
            }

            CtyInfo ctyInfo;
            CtyInfo spotterCtyInfo;
            cmd.Requester.Om.Caches.Cty.ResolvePair(this.ScrubbedCall, this.ScrubbedSpotter, out ctyInfo, out spotterCtyInfo);
            this.Dx.InCb = ComputeCtyCallbookInfo(cmd, ctyInfo);

            if (IsValid(cmd))
            {
                ComputeSpotterCtyCallbookInfo(cmd, spotterCtyInfo);

                this.Dx.Lotw = cmd.Requester.Om.Caches.Lotw.IsLotw(this.ScrubbedCall);

                float band = 0;
                string mode = string.Empty;
                cmd.Requester.Om.Caches.BandMode.GetBandMode(this.Dx.Freq, ref band, ref mode);
                this.Dx.Band = band;
                this.Dx.Mode = mode;
                this.Dx.Route = cmd.Requester.Om.ThisNode.Call + "." + this.Dx.Route;
                this.Dx.Bob = IsBottomOfBand();
                this.Dx.Ham = IsHam();

                this.Dx.Id = Interlocked.Increment(ref _id);

                // IMPORTANT - don't scrub before here or database gets scrubbed data
                //
                ScrubOut(cmd);
                cmd.Tx.Msg.Add(GetUserString(cmd));
                BuildAr17Pc11Strings(cmd);
                BuildDxCmdMsgExt(cmd);

                cmd.Tx.Id = this.Dx.Id;
                if (DxSpotBase.RequiresNodeSerialization(cmd.Tx.MsgType)) { cmd.Tx.NodeXml = this.Dx.SerializeNode(); }
                cmd.Tx.ClientXml = this.Dx.SerializeClient();

                cmd.Tx.DistroType = this.IsEchoRequestOnly ? DistroType.ToMatchingEchoReqt : DistroType.ToConnectedClientsOnly;

                return true;
            }
            return false;
        }
    }
}
