/*
 * Handles the HTTP side of the read-only API. ApiSettings keeps the route prefix and SHA-256
 * digests of the access and diagnostics tokens. ApiEndpoint checks each request in a fixed order
 * and dispatches it to an IReadOnlyApiData source, and ApiReply serializes the result to JSON
 * capped at 1 MiB. ReadOnlyApiRuntime owns the listener and replaces it under a lock when Apply
 * receives settings that differ from the running ones. Most request and configuration failures
 * come back as status codes or messages rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;
using System.Threading;
using ArcEngine;
using ArcEngine.ArcServerConfig;

namespace ArcEngine.Api;

internal sealed class ApiSettings
{
  internal readonly string Prefix;
  /// <summary>
  /// Only digests are kept. diagnosticsHash stays null without a diagnostics token, and then
  /// Authorizes always refuses diagnostics routes.
  /// </summary>
  private readonly byte[] tokenHash, diagnosticsHash;
  internal ApiSettings(string prefix, string token, string diagnosticsToken = null)
  {
    Prefix = prefix;
    using var hash = SHA256.Create();
    tokenHash = hash.ComputeHash(Encoding.ASCII.GetBytes(token));
    if (diagnosticsToken != null) diagnosticsHash = hash.ComputeHash(Encoding.ASCII.GetBytes(diagnosticsToken));
  }
  /// <summary>
  /// Settings match when the prefixes and token digests are equal and the diagnostics digests are
  /// either both absent or equal; Apply uses this to keep a running listener.
  /// </summary>
  internal bool Same(ApiSettings other)
  {
    return other != null && Prefix == other.Prefix && Equal(tokenHash, other.tokenHash) &&
      (diagnosticsHash != null ? other.diagnosticsHash != null && Equal(diagnosticsHash, other.diagnosticsHash) : other.diagnosticsHash == null);
  }
  internal bool Authorizes(string header, bool diagnostics = false)
  {
    var token = diagnostics ? diagnosticsHash : tokenHash;
    // Constant-length check precedes hashing so that only fixed-length
    // Bearer input reaches SHA-256. Its 32-byte digests are then compared
    // without a data-dependent early exit.
    if (token == null || header == null || header.Length != 71 || !header.StartsWith("Bearer ", StringComparison.Ordinal))
      return false;
    byte[] presented;
    // After the 7-character "Bearer " prefix, the 71-character header leaves exactly 64 token
    // characters to hash.
    using (var hash = SHA256.Create())
      presented = hash.ComputeHash(Encoding.ASCII.GetBytes(header.Substring(7)));
    return Equal(token, presented);
  }
  /// <summary>
  /// ORs together the XOR of every byte pair and the XOR of the lengths. Arrays of different
  /// lengths therefore never compare equal, and the loop stops at the shorter length.
  /// </summary>
  private static bool Equal(byte[] a, byte[] b)
  {
    var difference = a.Length ^ b.Length;
    for (var i = 0; i < a.Length && i < b.Length; i++)
      difference |= a[i] ^ b[i];
    return difference == 0;

  }
}

internal sealed class ApiReply
{
  internal readonly int Status;
  internal readonly byte[] Body;
  /// <summary>
  /// The body is serialized once, at construction. A serialization failure inside Handle's try
  /// block turns into a 503 reply.
  /// </summary>
  internal ApiReply(int status, object body)
  {
    Status = status;
    using var output = new LimitedJsonStream();
    new DataContractJsonSerializer(body.GetType()).WriteObject(output, body);
    Body = output.ToArray();
  }
  /// <summary>
  /// Write checks before it writes, so the buffer never exceeds 1048576 bytes. Example: with Length
  /// at 1048570, a 10-byte write throws.
  /// </summary>
  private sealed class LimitedJsonStream : MemoryStream
  {
    public override void Write(byte[] buffer, int offset, int count)
    {
      if (Length + count > 1048576)
        throw new InvalidDataException("API response bound exceeded.");
      base.Write(buffer, offset, count);
    }

    public override void WriteByte(byte value)
    {
      if (Length >= 1048576)
        throw new InvalidDataException("API response bound exceeded.");
      base.WriteByte(value);
    }
  }
}

internal sealed class ApiEndpoint
{
  private readonly ApiSettings settings;
  private readonly IReadOnlyApiData data;
  private readonly Func<string, object> diagnostics;
  private static readonly log4net.ILog ScanLog = log4net.LogManager.GetLogger(typeof(ApiEndpoint));
  /// <summary>
  /// Stopwatch timestamp before which scan warnings are suppressed. It is static, so the limit
  /// applies across all endpoint instances.
  /// </summary>
  private static long nextScanWarning;
  internal ApiEndpoint(ApiSettings settings, IReadOnlyApiData data, Func<string, object> diagnostics = null)
  {
    this.settings = settings;
    this.data = data;
    this.diagnostics = diagnostics;
  }

  internal ApiReply Handle(string method, Uri url, string authorization, bool hasBody, string origin)
  {
    var diagnosticsPath = url?.AbsolutePath;
    var diagnosticsRoute = diagnosticsPath == "/api/v1/feeds" ||
      diagnosticsPath == "/api/v1/system-metrics" ||
      diagnosticsPath == "/api/v1/connections" ||
      diagnosticsPath == "/api/v1/users";
    // Authorization comes first, so an unauthenticated request gets 401 whatever its method or
    // path. Diagnostics paths are checked against the diagnostics token.
    if (!settings.Authorizes(authorization, diagnosticsRoute)) return Error(401, "unauthorized");
    // Any Origin header, whatever its value, is refused.
    if (origin != null) return Error(403, "browser_origin_denied");
    if (method != "GET") return Error(405, "get_required");
    if (hasBody) return Error(400, "body_not_supported");
    if (url == null || url.PathAndQuery.Length > 2048) return Error(414, "request_too_long");
    if (!url.AbsolutePath.StartsWith("/api/v1/", StringComparison.Ordinal)) return Error(404, "not_found");
    var endpoint = url.AbsolutePath.Substring("/api/v1/".Length);
    NameValueCollection query;
    try
    {
      query = ParseQuery(url.Query);
      if (diagnosticsRoute)
      {
        // Diagnostics routes take no query. A missing delegate or a null reply gives 503.
        if (query.Count != 0) return Error(400, "invalid_query");
        var diagnosticsReply = diagnostics?.Invoke(endpoint);
        return diagnosticsReply == null ? Error(503, "temporarily_unavailable") : new ApiReply(200, diagnosticsReply);
      }
      switch (endpoint)
      {
        case "status":
          if (query.Count != 0) return Error(400, "invalid_query");
          return new ApiReply(200, data.Status());
        case "spotters":
          if (query.Count != 0) return Error(400, "invalid_query");
          return new ApiReply(200, data.Spotters());
        case "recent-spots":
          return new ApiReply(200, data.RecentSpots(ApiSpotQuery.Parse(query, true)));
        case "spot-observations":
          if (!(data is IApiSpotObservations observationsSource) || !observationsSource.HasObservations)
            return Error(404, "not_found");
          // These parameters are rejected here. The cursor is removed before ApiSpotQuery.Parse so
          // the parser does not see it.
          if (query["offset"] != null || query["snapshot"] != null || query["distinctSkimmers"] != null)
            return Error(400, "invalid_query");
          var cursor = query["cursor"];
          query.Remove("cursor");
          return new ApiReply(200, observationsSource.Observations(ApiSpotQuery.Parse(query, true), cursor));
        case "spots":
          return new ApiReply(200, data.Spots(ApiSpotQuery.Parse(query, false)));
        case "propagation":
          if (query.Count != 0) return Error(400, "invalid_query");
          return new ApiReply(200, data.Propagation());
        default:
          return Error(404, "not_found");
      }
    }
    catch (ApiRecentSpotScanException error)
    {
      var now = Stopwatch.GetTimestamp();
      var deadline = Interlocked.Read(ref nextScanWarning);
      // Logs at most once per 60 seconds. Only the thread whose CompareExchange moves the deadline
      // it read will log, and the initial 0 lets the first failure through.
      if (now >= deadline && Interlocked.CompareExchange(ref nextScanWarning, now + Stopwatch.Frequency * 60, deadline) == deadline)
        ScanLog.Warn("Read-only API recent-spots scan unavailable: " + error.Message);
      return Error(503, "temporarily_unavailable");
    }
    catch (ApiObservationGapException) { return Error(409, "observation_cursor_gap"); }
    catch (ArgumentException) { return Error(400, "invalid_query"); }
    catch { return Error(503, "temporarily_unavailable"); }
  }

  /// <summary>
  /// Expects Uri.Query form, either empty or starting with "?". Every pair needs a non-empty key
  /// and an "=", keys compare ordinally and may not repeat, and more than 16 pairs are refused.
  /// Example: "?a=1&amp;a=2", "?=x" and "?a" all throw.
  /// </summary>
  internal static NameValueCollection ParseQuery(string query)
  {
    var values = new NameValueCollection(StringComparer.Ordinal);
    if (query.Length == 0) return values;
    foreach (var pair in query.Substring(1).Split('&'))
    {
      var equals = pair.IndexOf('=');
      if (equals <= 0) throw new ArgumentException();
      var key = Decode(pair.Substring(0, equals));
      if (values[key] != null) throw new ArgumentException();
      values.Add(key, Decode(pair.Substring(equals + 1)));
      if (values.Count > 16) throw new ArgumentException();
    }
    return values;
  }
  /// <summary>
  /// Throws when any "%" is not followed by two hex digits, such as a trailing "%2". Only then does
  /// it turn "+" into a space and unescape.
  /// </summary>
  private static string Decode(string value)
  {
    for (var i = 0; i < value.Length; i++)
      if (value[i] == '%' && (i + 2 >= value.Length || !Uri.IsHexDigit(value[i + 1]) || !Uri.IsHexDigit(value[i + 2])))
        throw new ArgumentException();
    return Uri.UnescapeDataString(value.Replace('+', ' '));
  }
  internal static ApiReply Error(int code, string error) { return new ApiReply(code, new ApiError(error)); }
}

internal sealed class ReadOnlyApiRuntime : IDisposable
{
  private readonly Func<ApiSettings, IApiListener> create;
  /// <summary>
  /// Serializes Apply and Dispose, so listener replacement and shutdown never overlap.
  /// </summary>
  private readonly object gate = new object();
  private IApiListener listener;
  private ApiSettings applied;
  private bool disposed;
  internal ReadOnlyApiRuntime(Func<ApiSettings, IApiListener> create) { this.create = create; }
  /// <summary>
  /// Returns null on success or when nothing changed, and otherwise a message for the operator. A
  /// null config stops the listener, and invalid config also stops the running one.
  /// </summary>
  internal string Apply(ReadOnlyApiCfg config)
  {
    lock (gate)
    {
      if (disposed) return "API is stopped for node shutdown.";
      ApiSettings next;
      // When stopping fails, its message takes precedence over the configuration error.
      try { next = config == null ? null : config.Snapshot(); }
      catch (ArgumentException error) { return Stop() ?? error.Message; }
      catch { return Stop() ?? "API configuration unavailable; existing node processing continues."; }
      if (next != null && listener != null && listener.Running && next.Same(applied)) return null;
      var stopError = Stop();
      // Stop leaves listener and applied set when Dispose throws, so the next Apply tries the
      // drain again before starting anything new.
      if (stopError != null) return stopError;
      if (next == null) return null;
      try
      {
        listener = create(next);
        // If Start throws, the catch below disposes the listener that was just created.
        listener.Start();
        // Recorded only after Start succeeds, so Same compares only against settings that are
        // actually running.
        applied = next;
        return null;
      }
      catch { return Stop() ?? "API could not start. Check its address, unique port, scoped URL reservation and HTTPS binding; node processing continues."; }
    }
  }
  private string Stop()
  {
    try { if (listener != null) listener.Dispose(); }
    catch { return "API worker drain incomplete; new listener deferred. Existing node processing continues."; }
    listener = null;
    applied = null;
    return null;
  }
  /// <summary>
  /// Can be called more than once. Afterwards Apply refuses to start a listener, and errors from
  /// stopping are ignored here.
  /// </summary>
  public void Dispose()
  {
    lock (gate)
    {
      if (disposed) return;
      disposed = true;
      Stop();
    }
  }
}
