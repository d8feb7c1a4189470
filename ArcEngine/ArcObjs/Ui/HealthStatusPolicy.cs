/*
 * Classifies each health sample as Healthy, Warning, Failure or Unknown with a reason text.
 * Evaluate keeps per-feed timing state across ticks, keyed by feed id, to apply grace periods: 120
 * seconds after a feed is enabled, 10 seconds after a connect, 60 seconds before a disconnect
 * counts, and 300 seconds without spots for RBN feeds. CurrentStatus then turns the stored result
 * into Unknown when the sample is missing, errored or stale, and sets the activity alert.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ArcEngine.ArcServerConfig;
using ArcInterfaces.Ui;

namespace ArcEngine.ArcObjs.Ui {
    /// <summary>Status policy, evaluated once per sampler tick.</summary>
    internal sealed class HealthStatusPolicy {
        /// <summary>
        /// Must persist across Evaluate calls because the grace periods compare times between
        /// samples.
        /// </summary>
        readonly Dictionary<Guid, State> states = new Dictionary<Guid, State>();

        internal void Evaluate(HealthSample sample, HealthMonitorCfg config) {
            sample.Status = HealthStatus.Healthy;
            var reasons = new List<string>();
            bool grace = false;
            int peers = 0, peerReady = 0, peerAllDown = 0;
            int rbn = 0, rbnConnected = 0, rbnAllDown = 0;

            var seen = new System.Collections.Generic.HashSet<Guid>();
            foreach (HealthFeed feed in sample.Upstreams) {
                if (!feed.Enabled) { states.Remove(feed.Id); continue; }
                seen.Add(feed.Id);
                State state;
                // A new feed or a changed configuration key restarts all its timers, so a
                // reconfigured feed gets a fresh 120-second startup grace.
                if (!states.TryGetValue(feed.Id, out state) ||
                    state.ConfigurationKey != feed.ConfigurationKey) {
                    state = new State { EnabledSince = sample.Seconds, DisconnectedSince = sample.Seconds,
                        ConnectedSince = sample.Seconds, Connected = feed.Connected,
                        Session = feed.SessionUtc, ConnectedUtc = sample.Utc,
                        ConfigurationKey = feed.ConfigurationKey };
                    states[feed.Id] = state;
                }
                // A new session while still connected counts as a reconnect and restarts the
                // connect timer.
                if (state.Connected != feed.Connected ||
                    (feed.Connected && state.Session != feed.SessionUtc)) {
                    state.Connected = feed.Connected;
                    state.Session = feed.SessionUtc;
                    if (feed.Connected) { state.ConnectedSince = sample.Seconds;
                        state.ConnectedUtc = sample.Utc; }
                    else state.DisconnectedSince = sample.Seconds;
                }
                bool startup = sample.Seconds - state.EnabledSince < 120;
                if (feed.Connected && sample.Seconds - state.ConnectedSince < 10) grace = true;
                // Example: enabled at 0 and disconnected at 150, the feed is still in grace at
                // second 200 and counts as down from 210.
                bool downGrace = !feed.Connected && !startup &&
                    sample.Seconds - state.DisconnectedSince >= 60;
                if (feed.IsPeer) {
                    peers++;
                    if (feed.Connected && feed.ProtocolReady) peerReady++;
                    if (downGrace) peerAllDown++;
                } else {
                    rbn++;
                    if (feed.Connected) rbnConnected++;
                    if (downGrace) rbnAllDown++;
                }
                if (!feed.Connected) {
                    if (downGrace)
                        reasons.Add(feed.Name + ": disconnected for at least 60 seconds");
                    else grace = true;
                    continue;
                }
                if (feed.IsPeer && !feed.ProtocolReady) {
                    if (startup) grace = true;
                    else reasons.Add(feed.Name + ": socket connected, peer handshake incomplete");
                    continue;
                }
                if (!feed.IsPeer) {
                    // Silence is measured from the later of the last spot and the session opening,
                    // so a spot from an earlier session doesn't count.
                    DateTime opened = feed.SessionUtc ?? state.ConnectedUtc;
                    DateTime reference = feed.LastSpotUtc.HasValue && feed.LastSpotUtc.Value >= opened
                        ? feed.LastSpotUtc.Value : opened;
                    // Example: connected at 1000 with the session opened then and no spots, the
                    // feed warns at 1300; until its first spot of this session it keeps grace set.
                    if (sample.Seconds - state.ConnectedSince >= 300 &&
                        (sample.Utc - reference).TotalSeconds >= 300) {
                        reasons.Add(feed.Name + ": connected, no recent valid spots (5 minutes)");
                    } else if (!feed.LastSpotUtc.HasValue || feed.LastSpotUtc.Value < opened)
                        grace = true;
                }
            }
            // Drops state for feeds absent from the sample, not only for disabled ones.
            foreach (Guid disabled in states.Keys.Where(id => !seen.Contains(id)).ToArray())
                states.Remove(disabled);
            // Failure requires every feed of the kind to be past its down grace, and none connected
            // or ready.
            if (peers > 0 && peerAllDown == peers && peerReady == 0) {
                sample.Status = HealthStatus.Failure;
                reasons.Add("All enabled peer connections are disconnected");
            }
            if (rbn > 0 && rbnAllDown == rbn && rbnConnected == 0) {
                sample.Status = HealthStatus.Failure;
                reasons.Add("All enabled RBN feeds are disconnected");
            }
            int minimumPeers = config.EffectivePeerMinimum(peers);
            // The peer minimum is not enforced while any feed is in grace.
            if (peerReady < minimumPeers && !grace)
                reasons.Add("Logged-in peers below the effective minimum (" + minimumPeers +
                    "; configured " + config.NodeCntThreshold + ")");
            if (config.UserCntThreshold > 0 &&
                sample.Users < config.UserCntThreshold)
                reasons.Add("Connected users below the configured activity minimum");
            // The DX rate check waits until sample.Seconds reaches 600, the length of the
            // ten-minute rate window.
            if (config.MinimumDxPerMinute > 0 && sample.Seconds >= 600 &&
                sample.TotalDxPerMinute < config.MinimumDxPerMinute)
                reasons.Add("Accepted DX spots/min below the configured activity minimum");
            // A Failure from an all-down kind is kept; otherwise any reason gives Warning, and
            // grace or no feeds at all gives Unknown.
            if (sample.Status != HealthStatus.Failure)
                sample.Status = reasons.Count > 0 ? HealthStatus.Warning :
                    (grace || peers + rbn == 0 ? HealthStatus.Unknown : HealthStatus.Healthy);
            if (reasons.Count == 0)
                reasons.Add(peers + rbn == 0 ? "No upstream peer or RBN connections enabled" :
                    (grace ? "Waiting for connection or feed activity" :
                    "Enabled upstream connections are working"));
            sample.StatusReason = string.Join("; ", reasons);
        }

        /// <summary>
        /// Derives the displayed status from the latest completed sample; a
        /// missing, failed or stale sample reports Unknown.
        /// </summary>
        internal static void CurrentStatus(HealthData data) {
            data.Status = data.Current == null ? HealthStatus.Unknown : data.Current.Status;
            data.StatusReason = data.Current == null ? "Waiting for first health sample" : data.Current.StatusReason;
            // Samples older than 15 seconds, or that errored, override any computed status,
            // including Failure.
            if (data.Current == null || data.SampleError != null || data.SampleAgeSeconds > 15 ||
                data.Current.ConnectionError != null) {
                data.Status = HealthStatus.Unknown;
                data.StatusReason = "Health connection information is unavailable or stale";
            } else {
                // The operation is matched by its exact name, and a save without a completion time
                // is ignored.
                HealthOperation dxSave = data.Operations.FirstOrDefault(
                    op => op.Name == "DX history save");
                // A failed DX history save is raised to Failure only when the sample itself is
                // current.
                if (dxSave != null && dxSave.CompletedUtc.HasValue && dxSave.Result == "Failed") {
                    data.Status = HealthStatus.Failure;
                    data.StatusReason += "; latest DX history save failed";
                }
            }
            // Only Warning and Failure raise the alert; Unknown does not.
            data.ActivityAlert = data.Status == HealthStatus.Warning ||
                data.Status == HealthStatus.Failure;
        }

        /// <summary>
        /// The three Since fields hold sample.Seconds values; ConnectedUtc is the wall-clock
        /// connect time, used when the feed reports no session start.
        /// </summary>
        sealed class State {
            internal double EnabledSince, DisconnectedSince, ConnectedSince;
            internal bool Connected;
            internal DateTime? Session;
            internal DateTime ConnectedUtc;
            internal string ConfigurationKey;
        }
    }
}
