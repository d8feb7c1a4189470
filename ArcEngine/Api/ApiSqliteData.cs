/*
 * Serves the read-only API's spot, spotter, status and propagation reads. Status, the spotter
 * directory, live recent spots and observations come from delegates given to the constructor,
 * while stored spots and propagation rows come from a SQLite database opened read-only for each
 * call. Recent-spot reads go through ApiRecentSpots, whose capture delegate merges live spots with
 * history restored by a background warmup. StartRecentWarmup queues that warmup once and
 * StopRecentWarmup cancels it. The restored array is shared between the warmup thread and readers
 * through volatile and interlocked access, and it is trimmed as entries pass the retention window.
 */
using ArcEngine.ArcDatabase.Sqlite;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ArcEngine.Api;

internal sealed class ApiSqliteData : IReadOnlyApiData, IApiSpotObservations
{
  private readonly string connectionString;
  private readonly System.Func<ApiStatus> status;
  private readonly System.Func<string, ApiReceiverLocation> location;
  private readonly ApiRecentSpots recent;
  private readonly System.Func<ApiSpotQuery, ApiSpot[]> liveRecent;
  /// <summary>
  /// Set by StartRecentWarmup before any history is published, so CaptureRecent only calls it once
  /// restoredSpots is non-empty.
  /// </summary>
  private System.Func<int> retentionMinutes;
  /// <summary>
  /// Holds warmup history sorted newest first by ReceivedUtc; CaptureRecent depends on that order
  /// to cut expired entries off as one tail.
  /// </summary>
  private ApiSpot[] restoredSpots = System.Array.Empty<ApiSpot>();
  /// <summary>
  /// Goes from 0 to 1 on the first StartRecentWarmup call, so any later call returns without
  /// queueing a second warmup.
  /// </summary>
  private int warmupQueued;
  private readonly System.Threading.CancellationTokenSource warmupStop = new System.Threading.CancellationTokenSource();
  internal const int RecentWarmupRowLimit = 100000;
  /// <summary>
  /// ReadSpot reads these by position as columns 0 to 14, and LoadRecentHistory appends Grid as
  /// column 15. Text is truncated by substr. Column 12 is 1 when the Skimmer flag is non-zero or
  /// the spotter ends in '-#', else 0.
  /// </summary>
  private const string SpotColumns = "SELECT Dts,DtsRx,Freq,substr(Call,1,32),substr(Spotter,1,32),substr(SpotterNode,1,32),substr(Cty,1,16),substr(SpotterCty,1,16),substr(SpotterCont,1,2),substr(SpotterState,1,16),substr(Comment,1,1024),substr(Mode,1,16),CASE WHEN COALESCE(Skimmer,0)<>0 OR substr(COALESCE(Spotter,''),-2)='-#' THEN 1 ELSE 0 END,SkimDupe,SkimValid ";
  private readonly System.Func<ApiSpotQuery, string, ApiSpotObservations> observations;
  private readonly System.Func<ApiSpotters> directoryProvider;
  private readonly object directoryGate = new object();
  private ApiSpotters directory;
  private System.DateTime directoryExpires;

  /// <summary>
  /// True only when an observations delegate was passed in; ApiEndpoint answers 404 for
  /// spot-observations otherwise.
  /// </summary>
  bool IApiSpotObservations.HasObservations => observations != null;
  ApiSpotObservations IApiSpotObservations.Observations(ApiSpotQuery query, string cursor)
  {
    var result = observations(query, cursor);
    // The return value is not needed because WithLocations sets SpotterLocation on the spot
    // objects held by result.
    WithLocations(result.Observations.Select(item => item.Spot).ToArray());
    return result;
  }
  internal ApiSqliteData(string connectionString, System.Func<ApiStatus> status, System.Func<ApiSpotQuery, ApiSpot[]> recentProvider = null, System.Func<ApiSpotters> directoryProvider = null, System.Func<string, ApiReceiverLocation> location = null, System.Func<ApiSpotQuery, string, ApiSpotObservations> observations = null)
  {
    this.connectionString = connectionString;
    this.status = status;
    this.location = location;
    this.liveRecent = recentProvider;
    // Passing CaptureRecent instead of the provider itself is what merges warmup history into
    // recent reads; with no provider, ApiRecentSpots gets null.
    this.recent = new ApiRecentSpots(recentProvider == null ? null : new System.Func<ApiSpotQuery, ApiSpot[]>(CaptureRecent), null);
    this.directoryProvider = directoryProvider;
    this.observations = observations;
  }

  /// <summary>
  /// Sets SpotterLocation on each spot in place and returns the same array. After 750 ms the loop
  /// stops, and the remaining spots keep whatever location they already had, so slow lookups cap
  /// the request time instead of failing it.
  /// </summary>
  private ApiSpot[] WithLocations(ApiSpot[] spots)
  {
    var watch = System.Diagnostics.Stopwatch.StartNew();
    if (location != null)
      foreach (var spot in spots)
      {
        if (watch.ElapsedMilliseconds >= 750)
          break;
        spot.SpotterLocation = location(spot.Spotter);
      }
    return spots;
  }

  public ApiSpots RecentSpots(ApiSpotQuery query)
  {
    var result = recent.Read(query);
    // Locations are written to the results of Copy rather than to the spot objects that
    // recent.Read returned.
    result.Spots = WithLocations(result.Spots.Select(spot => spot.Copy()).ToArray()).ToList();
    return result;
  }

  public ApiStatus Status()
  {
    return status();
  }

  /// <summary>
  /// Returns a directory cached for 10 seconds, guarded by directoryGate. A caller that cannot take
  /// the gate within 100 ms gets InvalidOperationException, as does any refresh with no provider;
  /// ApiEndpoint turns both into 503.
  /// </summary>
  public ApiSpotters Spotters()
  {
    if (!System.Threading.Monitor.TryEnter(directoryGate, 100))
      throw new System.InvalidOperationException();
    try
    {
      if (directory == null || directoryExpires <= System.DateTime.UtcNow)
      {
        if (directoryProvider == null)
          throw new System.InvalidOperationException();
        directory = directoryProvider();
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // Only the first 512 spotters get a location lookup, and the loop also stops at 750 ms.
        if (location != null)
          foreach (var spotter in directory.Spotters.Take(512))
          {
            if (watch.ElapsedMilliseconds >= 750)
              break;
            spotter.Location = location(spotter.Callsign);
          }
        // The 10-second lifetime is counted from after the location lookups, not from the provider
        // call.
        directoryExpires = System.DateTime.UtcNow.AddSeconds(10);
      }
      return directory;
    }
    finally
    {
      System.Threading.Monitor.Exit(directoryGate);
    }
  }

  /// <summary>
  /// Builds a fresh unpooled read-only connection on each call. An empty or ":memory:" data source
  /// is refused, since an in-memory SQLite database would be a new empty one.
  /// </summary>
  private SqliteConnection Open()
  {
    SqliteStore.InitializeProvider();
    var cb = new SqliteConnectionStringBuilder(connectionString);
    if (string.IsNullOrWhiteSpace(cb.DataSource) || cb.DataSource == ":memory:")
      throw new System.InvalidOperationException();
    cb.Mode = SqliteOpenMode.ReadOnly;
    cb.Pooling = false;
    cb.DefaultTimeout = 1;
    var connection = new SqliteConnection(cb.ToString());
    try
    {
      connection.Open();
      // Pooling is off, so this configuration runs again on every connection before any command
      // executes.
      SqliteLegacyTextContract.Configure(connection);
      SqliteFilterFunctions.ConfigureDates(connection);
      using (var pragma = connection.CreateCommand())
      {
        // query_only rejects writes on this connection, and busy_timeout waits up to 1000 ms on a
        // locked database.
        pragma.CommandText = "PRAGMA query_only=ON; PRAGMA busy_timeout=1000;";
        pragma.ExecuteNonQuery();
      }
      return connection;
    }
    catch
    {
      // Disposes the connection when opening or configuration fails, so it is not left open before
      // the error is rethrown.
      connection.Dispose();
      throw;
    }
  }

  internal void StartRecentWarmup(System.DateTime startupUtc, System.Func<int> retention, System.Action<string> info, System.Action<string> warn)
  {
    if (System.Threading.Interlocked.Exchange(ref warmupQueued, 1) != 0)
      return;
    retentionMinutes = retention;
    var stop = warmupStop.Token;
    System.Threading.ThreadPool.QueueUserWorkItem(_ =>
    {
      var watch = System.Diagnostics.Stopwatch.StartNew();
      // Retention is read once, when the work item starts, and that value bounds the whole load.
      var minutes = retention();
      try
      {
        var loaded = LoadRecentHistory(startupUtc, minutes, RecentWarmupRowLimit, stop, out var scanned);
        // After cancellation the loaded spots are not published, even if the load finished.
        if (stop.IsCancellationRequested)
          return;
        // The volatile write publishes the finished array to CaptureRecent readers on other
        // threads.
        System.Threading.Volatile.Write(ref restoredSpots, loaded);
        info("DX recent spot cache warmup: loaded=" + loaded.Length.ToString(CultureInfo.InvariantCulture) +
          ", scanned=" + scanned.ToString(CultureInfo.InvariantCulture) +
          ", retentionMinutes=" + minutes.ToString(CultureInfo.InvariantCulture) +
          ", rowLimit=" + RecentWarmupRowLimit.ToString(CultureInfo.InvariantCulture) +
          ", elapsedMs=" + watch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));
      }
      catch (System.Exception error)
      {
        // Failures after StopRecentWarmup are not logged.
        if (!stop.IsCancellationRequested)
          warn("DX recent spot cache warmup unavailable: " + error.GetType().Name +
            ", elapsedMs=" + watch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));
      }
    });
  }

  internal void StopRecentWarmup()
  {
    warmupStop.Cancel();
  }

  /// <summary>
  /// Returns spots received in [now minus minutes, startupUtc), newest first, from at most rowLimit
  /// rows. Example: with minutes 60 and startup 10 minutes ago, the window covers 50 minutes. With
  /// startup 70 minutes ago, oldest is already at or past startupUtc and nothing loads.
  /// </summary>
  internal ApiSpot[] LoadRecentHistory(System.DateTime startupUtc, int minutes, int rowLimit, System.Threading.CancellationToken stop, out int scanned)
  {
    scanned = 0;
    if (minutes <= 0 || stop.IsCancellationRequested)
      return System.Array.Empty<ApiSpot>();
    var oldest = System.DateTime.UtcNow.AddMinutes(-minutes);
    if (oldest >= startupUtc)
      return System.Array.Empty<ApiSpot>();
    var lowerUtc = ApiTime.Utc(oldest);
    var upperUtc = ApiTime.Utc(startupUtc);
    var spots = new List<ApiSpot>();
    using (var connection = Open())
    using (var command = connection.CreateCommand())
    {
      // SQL bounds rows by Dts ticks, but the loop below filters again on ReceivedUtc, which falls
      // back to TimeUtc when DtsRx is NULL.
      command.CommandText = SpotColumns + ",substr(Grid,1,8) FROM Dx INDEXED BY IX_ARC6_Dx_Dts_Ticks WHERE ARC_DATE(Dts)>=@oldest AND ARC_DATE(Dts)<@startup ORDER BY ARC_DATE(Dts) DESC LIMIT @limit";
      command.Parameters.AddWithValue("@oldest", oldest.Ticks);
      command.Parameters.AddWithValue("@startup", startupUtc.Ticks);
      command.Parameters.AddWithValue("@limit", rowLimit);
      using (var reader = command.ExecuteReader())
        while (!stop.IsCancellationRequested && reader.Read())
        {
          // Counts every row read, including rows ReadSpot rejects and rows outside the window.
          scanned++;
          var spot = ReadSpot(reader);
          if (spot == null)
            continue;
          spot.ReceivedUtc = spot.ReceivedUtc ?? spot.TimeUtc;
          // Ordinal string comparison of ApiTime.Utc values. The upper bound is exclusive and the
          // lower bound inclusive.
          if (string.CompareOrdinal(spot.ReceivedUtc, upperUtc) >= 0 || string.CompareOrdinal(spot.ReceivedUtc, lowerUtc) < 0)
            continue;
          spot.Grid = Text(reader, 15);
          spots.Add(spot);
        }
    }
    // Re-sorted by ReceivedUtc because the query orders by Dts, and CaptureRecent's tail cut needs
    // ReceivedUtc order.
    return spots.OrderByDescending(spot => spot.ReceivedUtc, StringComparer.Ordinal).ToArray();
  }

  /// <summary>
  /// Live spots come first, then restored spots that match the query, capped at 5000 in total.
  /// Because restored is newest first, the first entry older than the cutoff starts the stale tail.
  /// Example: 10 restored spots with index 6 the first expired keep indexes 0 to 5. A negative
  /// retention counts as 0.
  /// </summary>
  private ApiSpot[] CaptureRecent(ApiSpotQuery query)
  {
    var live = liveRecent(query);
    var restored = System.Threading.Volatile.Read(ref restoredSpots);
    if (restored.Length == 0)
      return live;
    var cutoff = ApiTime.Utc(System.DateTime.UtcNow.AddMinutes(-System.Math.Max(0, retentionMinutes())));
    var expired = System.Array.FindIndex(restored, spot => string.CompareOrdinal(spot.ReceivedUtc, cutoff) < 0);
    if (expired >= 0)
    {
      var retained = new ApiSpot[expired];
      System.Array.Copy(restored, retained, expired);
      // Replaces the shared array only if no other thread swapped it in the meantime; either way
      // this call goes on with its own trimmed copy.
      System.Threading.Interlocked.CompareExchange(ref restoredSpots, retained, restored);
      restored = retained;
    }
    return live.Concat(restored.Where(query.Matches)).Take(5000).ToArray();
  }

  /// <summary>
  /// Returns null for a NaN, infinite, zero or negative frequency, and every caller skips null
  /// rows.
  /// </summary>
  private static ApiSpot ReadSpot(SqliteDataReader reader)
  {
    var frequency = reader.GetDouble(2);
    if (double.IsNaN(frequency) || double.IsInfinity(frequency) || frequency <= 0)
      return null;
    var spotter = Text(reader, 4);
    var spot = new ApiSpot
    {
      TimeUtc = Date(reader, 0),
      ReceivedUtc = Date(reader, 1),
      FrequencyKhz = frequency,
      Callsign = Text(reader, 3),
      Spotter = spotter,
      SpotterNode = Text(reader, 5),
      Country = Text(reader, 6),
      SpotterCountry = Text(reader, 7),
      SpotterContinent = Text(reader, 8),
      SpotterState = Text(reader, 9),
      Comment = Text(reader, 10),
      StoredMode = Text(reader, 11)
    };
    // A spot is "skimmer" when column 12 is non-zero or the spotter ends in "-#" in any letter
    // case; otherwise it is "human".
    spot.Source = !reader.IsDBNull(12) && reader.GetInt64(12) != 0 || spotter.EndsWith("-#", System.StringComparison.OrdinalIgnoreCase) ? "skimmer" : "human";
    spot.SkimmerDuplicate = !reader.IsDBNull(13) && reader.GetInt64(13) != 0;
    spot.SkimValid = !reader.IsDBNull(14) && reader.GetInt64(14) != 0;
    // Mode is derived last because it is computed from the fully populated spot.
    spot.Mode = ApiSpotPresentation.Mode(spot);
    return spot;
  }

  /// <summary>
  /// Reads the newest 5000 rows by Dts and filters them in memory. Skimmer de-duplication runs
  /// before the offset, and the offset counts matching spots. Example: offset 10 and limit 20 skip
  /// matches 0 to 9, add 10 to 29, and any further match sets HasMore.
  /// </summary>
  public ApiSpots Spots(ApiSpotQuery query)
  {
    var result = new ApiSpots { CapturedUtc = ApiTime.Utc(System.DateTime.UtcNow) };
    using (var connection = Open())
    using (var command = connection.CreateCommand())
    {
      command.CommandText = SpotColumns +
        "FROM Dx INDEXED BY IX_ARC6_Dx_Dts_Ticks ORDER BY ARC_DATE(Dts) DESC LIMIT 5000";
      var scanned = 0;
      var matched = 0;
      var seen = new HashSet<string>(StringComparer.Ordinal);
      using (var reader = command.ExecuteReader())
        while (reader.Read())
        {
          scanned++;
          var spot = ReadSpot(reader);
          if (spot == null || !query.Matches(spot))
            continue;
          if (query.DistinctSkimmers)
          {
            var key = ApiSpotPresentation.SkimmerKey(spot);
            // A null skimmer key is never de-duplicated.
            if (key != null && !seen.Add(key))
              continue;
          }
          if (matched++ < query.Offset)
            continue;
          if (result.Spots.Count < query.Limit)
            result.Spots.Add(spot);
          else
            result.HasMore = true;
        }
      // Compares the rows scanned with result.WindowLimit to report whether the scan reached the
      // row window.
      result.WindowFull = scanned == result.WindowLimit;
    }
    // Sets locations on the spots held in result.Spots; only the list copy made by ToArray is
    // discarded.
    WithLocations(result.Spots.ToArray());
    return result;
  }

  /// <summary>
  /// Returns the latest 4 WWV rows and 12 WCY rows, both read over one connection.
  /// </summary>
  public ApiPropagation Propagation()
  {
    var result = new ApiPropagation { CapturedUtc = ApiTime.Utc(System.DateTime.UtcNow) };
    using (var connection = Open())
    {
      using (var command = connection.CreateCommand())
      {
        command.CommandText = "SELECT Dts,substr(Sfi,1,16),substr(A,1,16),substr(K,1,16),substr(Forecast,1,1024),substr(Spotter,1,32),substr(SpotterNode,1,32) FROM Wwv INDEXED BY IX_ARC6_WWV_Dts_Ticks ORDER BY ARC_DATE(Dts) DESC LIMIT 4";
        using var reader = command.ExecuteReader();
        while (reader.Read())
          result.Wwv.Add(new ApiWwv { TimeUtc = Date(reader, 0), Sfi = Text(reader, 1), A = Text(reader, 2), K = Text(reader, 3), Forecast = Text(reader, 4), Spotter = Text(reader, 5), SpotterNode = Text(reader, 6) });
      }
      using (var command = connection.CreateCommand())
      {
        command.CommandText = "SELECT ReportDts,ReceivedDts,Sfi,A,K,ExpectedK,R,substr(SolarActivity,1,32),substr(GeomagneticField,1,32),substr(Aurora,1,32),substr(Spotter,1,32),substr(SpotterNode,1,32) FROM Wcy INDEXED BY IX_ARC6_Wcy_ReportDts_Ticks ORDER BY ARC_DATE(ReportDts) DESC LIMIT 12";
        using var reader = command.ExecuteReader();
        // The WCY numeric columns are read directly with GetInt32 rather than truncated as text.
        while (reader.Read())
          result.Wcy.Add(new ApiWcy { ReportUtc = Date(reader, 0), ReceivedUtc = Date(reader, 1), Sfi = reader.GetInt32(2), A = reader.GetInt32(3), K = reader.GetInt32(4), ExpectedK = reader.GetInt32(5), R = reader.GetInt32(6), SolarActivity = Text(reader, 7), GeomagneticField = Text(reader, 8), Aurora = Text(reader, 9), Spotter = Text(reader, 10), SpotterNode = Text(reader, 11) });
      }
    }
    return result;
  }

  private static string Text(SqliteDataReader reader, int column)
  {
    // NULL becomes an empty string, so text fields are never null.
    return reader.IsDBNull(column) ? "" : reader.GetString(column);
  }

  private static string Date(SqliteDataReader reader, int column)
  {
    // NULL stays null. Any other value must parse with the round-trip "O" format, and a
    // FormatException reaches the caller, where ApiEndpoint returns 503.
    return reader.IsDBNull(column) ? null : ApiTime.Utc(System.DateTime.ParseExact(reader.GetString(column), "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
  }
}
