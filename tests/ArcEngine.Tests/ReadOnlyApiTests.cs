/*
 * Runs the read-only HTTP API over loopback against a temporary SQLite database and a live
 * DxCache. The constructor builds the data source from delegates over the cache's table, wraps it
 * in a host factory, and starts it with runtime.Apply. Each test then sends real HTTP requests
 * with Request and decodes JSON bodies with Read. Dispose stops the runtime and clears SQLite
 * pools before deleting the temporary folder. Every test class instance gets its own folder, port
 * and runtime.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Text;
using ArcEngine.Api;
using ArcEngine.ArcCaches;
using ArcEngine.ArcDatabase;
using ArcEngine.ArcServerConfig;
using ArcInterfaces.Spots;
using Xunit;

namespace ArcEngine.Tests
{
    /// <summary>
    /// The read-only API as ObjectManager.ApplyReadOnlyApi joins it: ReadOnlyApiCfg (DPAPI token)
    /// through ReadOnlyApiRuntime to ReadOnlyApiHost on 127.0.0.1, over ApiSqliteData reading a
    /// fresh history database and the live DX cache.
    /// </summary>
    public class ReadOnlyApiTests : IDisposable
    {
        /// <summary>
        /// The two tokens are distinct 64-character values; each route accepts only the token of
        /// its own class.
        /// </summary>
        private const string Token = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
        private const string DiagnosticsToken = "fedcba9876543210fedcba9876543210fedcba9876543210fedcba9876543210";
        /// <summary>
        /// A fresh folder per test instance keeps database files from different tests apart.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "arc-api-" + Guid.NewGuid().ToString("N"));
        private readonly ArcServerCfg cfg = new ArcServerCfg();
        private readonly DxCache dx;
        private readonly ReadOnlyApiRuntime runtime;
        private readonly int port;

        public ReadOnlyApiTests()
        {
            Directory.CreateDirectory(root);
            cfg.Configuration.DbConnect = "Data Source=" + Path.Combine(root, "ArClusterDb.sqlite");
            FreshDatabaseCreation.EnsureMissing(cfg.Configuration.DbConnect, "Data Source=" + Path.Combine(root, "ArClusterLocalDb.sqlite"), root);
            dx = new DxCache(cfg);
            // Status, recent spots, spotters and observations are delegates over the live cache
            // table; only the committed spot history and propagation come from the database named
            // by the connection string.
            var data = new ApiSqliteData(cfg.Configuration.DbConnect,
                () => new ApiStatus { Callsign = "W1AW", CapturedUtc = ApiTime.Utc(DateTime.UtcNow) },
                query => ApiRecentSpots.Copy(dx.DataSet.Tables[0], query), () => ApiSpotterDirectory.Copy(dx.DataSet.Tables[0]), null,
                (query, cursor) => ApiRecentSpots.ReadObservations(dx.DataSet.Tables[0], dx.ObservationEpoch, () => dx.ObservationSequence, query, cursor));
            runtime = new ReadOnlyApiRuntime(settings => new ReadOnlyApiHost(settings, data,
                route => route == "feeds" ? new ApiDiagnostics { SampleUtc = ApiTime.Utc(DateTime.UtcNow), EnabledFeeds = 1 } : null));
            // Picks a free loopback port for the API by binding port 0 and releasing it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            cfg.ReadOnlyApi.Port = port;
            cfg.ReadOnlyApi.Enabled = true;
            cfg.ReadOnlyApi.ReadOnlyToken = Token;
            cfg.ReadOnlyApi.DiagnosticsToken = DiagnosticsToken;
            // Apply returns null when the settings start the host and an error message otherwise.
            Assert.Null(runtime.Apply(cfg.ReadOnlyApi));
        }

        public void Dispose()
        {
            runtime.Dispose();
            // Pooled SQLite connections keep the database files open, which would stop the
            // directory delete that follows.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(root, true);
        }

        [Theory]
        [InlineData("status", "GET", null, null, 401, "unauthorized")]
        [InlineData("status", "GET", "Bearer " + DiagnosticsToken, null, 401, "unauthorized")]
        [InlineData("status", "GET", "Bearer " + Token, "http://example.invalid", 403, "browser_origin_denied")]
        [InlineData("status", "POST", "Bearer " + Token, null, 405, "get_required")]
        [InlineData("feeds", "GET", "Bearer " + Token, null, 401, "unauthorized")]
        [InlineData("spots?limit=0", "GET", "Bearer " + Token, null, 400, "invalid_query")]
        [InlineData("nothing", "GET", "Bearer " + Token, null, 404, "not_found")]
        public void RequestsBreakingTheRulesAreRefused(string path, string method, string authorization, string origin, int status, string error)
        {
            var reply = Request(path, authorization, method, origin);
            Assert.Equal(status, reply.Status);
            // Every refusal has a JSON body holding only an error code. For example, a status
            // request carrying the diagnostics token still gets 401, and a browser Origin header
            // gets 403 even with a valid token.
            Assert.Equal("{\"error\":\"" + error + "\"}", reply.Body);
        }

        [Fact]
        public void DiagnosticsRoutesAnswerTheDiagnosticsToken()
        {
            var reply = Request("feeds", "Bearer " + DiagnosticsToken);
            Assert.Equal(200, reply.Status);
            Assert.Equal(1, Read<ApiDiagnostics>(reply).EnabledFeeds);
        }

        [Fact]
        public void StatusNamesTheNode()
        {
            var reply = Request("status", "Bearer " + Token);
            Assert.Equal(200, reply.Status);
            Assert.Equal("W1AW", Read<ApiStatus>(reply).Callsign);
        }

        [Fact]
        public void SpotsListWhatUsersPostedOnceSaved()
        {
            dx.AddSpot(Spot(1, "K1ABC", 14025.0f, "N0CALL"));
            dx.AddSpot(Spot(2, "DL1XYZ", 7010.5f, "N0CALL"));
            // spots reads the saved history, so the spots exist only after SaveToDb.
            dx.SaveToDb();

            // bands=20 keeps the 14025 kHz spot and drops the 7010.5 kHz one.
            var spots = Read<ApiSpots>(Request("spots?bands=20", "Bearer " + Token));

            Assert.Equal("committed", spots.History);
            var spot = Assert.Single(spots.Spots);
            Assert.Equal("K1ABC", spot.Callsign);
            Assert.Equal("N0CALL", spot.Spotter);
            // FrequencyKhz is compared to one decimal place because the spot's frequency began as
            // a float.
            Assert.Equal(14025.0, spot.FrequencyKhz, 1);
        }

        [Fact]
        public void RecentSpotsAndSpottersReadTheLiveCache()
        {
            // No SaveToDb here: recent-spots and spotters read the cache table directly.
            dx.AddSpot(Spot(1, "K1ABC", 14025.0f, "N0CALL"));

            var recent = Read<ApiSpots>(Request("recent-spots", "Bearer " + Token));
            var spotters = Read<ApiSpotters>(Request("spotters", "Bearer " + Token));

            Assert.Equal("recent", recent.History);
            Assert.Equal("K1ABC", Assert.Single(recent.Spots).Callsign);
            var spotter = Assert.Single(spotters.Spotters);
            Assert.Equal("N0CALL", spotter.Callsign);
            // The spotter posted by hand, so its sources are reported as HUMAN.
            Assert.Equal("HUMAN", spotter.Sources);
        }

        [Fact]
        public void ObservationsFollowTheCursorAndReportAGap()
        {
            // A request with no cursor returns no observations, only a cursor marking the current
            // end of the cache.
            var start = Read<ApiSpotObservations>(Request("spot-observations", "Bearer " + Token));
            Assert.Empty(start.Observations);
            dx.AddSpot(Spot(1, "K1ABC", 14025.0f, "N0CALL"));
            dx.AddSpot(Spot(2, "DL1XYZ", 7010.5f, "N0CALL"));

            var next = Read<ApiSpotObservations>(Request("spot-observations?cursor=" + start.NextCursor, "Bearer " + Token));
            // Observations come back in the order the spots were added.
            Assert.Equal(new[] { "K1ABC", "DL1XYZ" }, next.Observations.ConvertAll(o => o.Spot.Callsign));

            // The first spot after the cursor leaves the cache before the client comes back.
            var table = dx.DataSet.Tables[0];
            // The row is removed under the rows' SyncRoot, the same lock object the observation
            // reader may take. The old cursor then points before a spot that is gone, and the
            // server answers 409 rather than silently skipping it.
            lock (table.Rows.SyncRoot) table.Rows.RemoveAt(0);
            var gap = Request("spot-observations?cursor=" + start.NextCursor, "Bearer " + Token);
            Assert.Equal(409, gap.Status);
            Assert.Equal("{\"error\":\"observation_cursor_gap\"}", gap.Body);
        }

        [Fact]
        public void PropagationShowsSavedWwvAndWcyReports()
        {
            // The WWV and WCY caches are built on the same configuration and so write to the same
            // database as the API reads.
            var wwv = new WwvCache(cfg);
            wwv.AddSpot(new WwvSpot { Sfi = "150", A = "7", K = "2", Forecast = "No storms", Spotter = "W1AW", SpotterNode = "W1AW-2", DupeKey = "wwv1", Dts = DateTime.UtcNow });
            wwv.SaveToDb();
            var wcy = new WcyCache(cfg);
            // The WCY report time is truncated to the whole current hour and marked UTC.
            var hour = DateTime.UtcNow.Date.AddHours(DateTime.UtcNow.Hour);
            wcy.AddSpot(new WcySpot { ReportDts = DateTime.SpecifyKind(hour, DateTimeKind.Utc), ReceivedDts = DateTime.UtcNow, Sfi = 151, A = 8, K = 3, ExpectedK = 2, R = 90, Spotter = "DK0WCY", SpotterNode = "DB0SUE-7" });
            wcy.SaveToDb();

            var propagation = Read<ApiPropagation>(Request("propagation", "Bearer " + Token));

            Assert.Equal("150", Assert.Single(propagation.Wwv).Sfi);
            Assert.Equal(151, Assert.Single(propagation.Wcy).Sfi);
        }

        [Theory]
        [InlineData("127.0.0.1", 80, true, "API port must be between 1024 and 65535.")]
        [InlineData("0.0.0.0", 0, true, "API requires an explicit unicast local IP address.")]
        [InlineData("192.0.2.1", 0, true, "Non-loopback API binding requires HTTPS.")]
        [InlineData("127.0.0.1", 0, false, "API token unavailable for this Windows account; configure a new token.")]
        public void SetupErrorsStopTheApi(string address, int badPort, bool withToken, string message)
        {
            // badPort 0 means use the working port, so only the named rule fails. For example,
            // port 80 breaks the 1024 to 65535 range.
            var next = new ReadOnlyApiCfg { Enabled = true, Address = address, Port = badPort == 0 ? port : badPort };
            if (withToken) next.ReadOnlyToken = Token;

            Assert.Equal(message, runtime.Apply(next));
            // A failed Apply leaves nothing listening, not even the host started by the
            // constructor; Request reports that as status 0.
            Assert.Equal(0, Request("status", "Bearer " + Token).Status);
        }

        private static DxSpot Spot(int id, string call, float freq, string spotter)
        {
            var now = DateTime.UtcNow;
            // DupeKey joins call and frequency, so two spots on different calls never count as
            // duplicates.
            return new DxSpot { Id = id, Call = call, Freq = freq, Mode = "CW", Comment = "CQ", Spotter = spotter, SpotterNode = "W1AW", Dts = now, DtsRx = now, DupeKey = call + freq };
        }

        private static T Read<T>(Reply reply)
        {
            // Any status other than 200 fails here, before the body is parsed as JSON.
            Assert.Equal(200, reply.Status);
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(reply.Body)))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        /// <summary>Status 0 means nothing answered on the port.</summary>
        private Reply Request(string path, string authorization, string method = "GET", string origin = null)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/api/v1/" + path);
            request.Method = method;
            request.Timeout = 4000;
            // The header is left out entirely when authorization is null, which is how the 401
            // case without a token is sent.
            if (authorization != null) request.Headers["Authorization"] = authorization;
            if (origin != null) request.Headers["Origin"] = origin;
            // A POST with no body still needs ContentLength 0 set, or the request cannot be sent.
            if (method == "POST") request.ContentLength = 0;
            HttpWebResponse response;
            // Error statuses arrive as WebException carrying the response, and its body is read
            // like a success. Without a response, as when nothing listens, Status stays 0.
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
            catch (WebException) { return new Reply(); }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return new Reply { Status = (int)response.StatusCode, Body = reader.ReadToEnd() };
        }

        private sealed class Reply
        {
            internal int Status;
            internal string Body;
        }
    }
}
