/*
 * Serves a read-only JSON API over HttpListener. Four background workers each take a request and
 * pass its method, URL, Authorization header, body flag and Origin to an ApiEndpoint, then write
 * the reply's status and body with fixed headers. ApiResponseEncoding uses Accept-Encoding to
 * decide whether a successful reply longer than 4096 bytes is sent gzip-compressed. Workers record
 * each in-flight context in a lock-guarded set, and a 5-second timer aborts any request that runs
 * longer. Dispose sets the stopping flag, aborts in-flight contexts, closes the listener and waits
 * up to 6 seconds in total for the workers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
namespace ArcEngine.Api
{
    internal static class ApiResponseEncoding
    {
        /// <summary>
        /// A body of exactly 4096 bytes is still sent uncompressed, because SelectBody compresses
        /// only bodies strictly longer than this.
        /// </summary>
        internal const int MinimumGzipBytes = 4096;
        /// <summary>
        /// An explicit gzip entry decides over a "*" entry, and repeated entries of the same kind
        /// must all be acceptable. For example, "gzip;q=0, *" gives false even though "*" alone
        /// would allow gzip, while "br, *;q=0.5" gives true through the wildcard.
        /// </summary>
        internal static bool AcceptsGzip(string header)
        {
            if (string.IsNullOrWhiteSpace(header)) return false;
            // Each of these stays null until an entry of its kind appears, so "not mentioned" can
            // be told apart from "refused".
            bool? exact = null, wildcard = null;
            foreach (string raw in header.Split(','))
            {
                string[] parts = raw.Trim().Split(';');
                bool exactCodec = parts[0].Trim().Equals("gzip",
                    StringComparison.OrdinalIgnoreCase);
                if (!exactCodec && parts[0].Trim() != "*") continue; bool acceptable = true;
                // An entry with more than one parameter counts as a refusal.
                if (parts.Length > 2) acceptable = false;
                else if (parts.Length == 2)
                {
                    string parameter = parts[1].Trim();
                    int q;
                    // A single parameter must be a valid q value above zero, so "gzip;level=1" and
                    // "gzip;q=0" are both refused.
                    acceptable = parameter.StartsWith("q=", StringComparison.OrdinalIgnoreCase) &&
                        Quality(parameter.Substring(2), out q) && q > 0;
                }
                // Combining with the earlier value means one refusing duplicate outweighs any
                // accepting ones.
                if (exactCodec) exact = (exact ?? true) && acceptable;
                else wildcard = (wildcard ?? true) && acceptable;
            }
            return exact ?? wildcard ?? false;
        }
        /// <summary>
        /// Parses an HTTP quality value into thousandths, with at most three decimals. For "0.25",
        /// value starts at 0, then '2'×100 and '5'×10 give 250. "1.5" fails because digits after a
        /// leading 1 must be zeros.
        /// </summary>
        private static bool Quality(string text, out int value)
        {
            value = 0;
            if (text.Length < 1 || text.Length > 5 ||
                (text[0] != '0' && text[0] != '1')) return false;
            if (text.Length > 1 && text[1] != '.') return false;
            value = text[0] == '1' ? 1000 : 0;
            int scale = 100;
            // The scale steps through 100, 10 and 1 for the three decimal places; the length limit
            // of 5 stops a fourth decimal.
            for (int i = 2; i < text.Length; i++, scale /= 10)
            {
                if (text[i] < '0' || text[i] > '9' ||
                    (text[0] == '1' && text[i] != '0')) return false;
                value += (text[i] - '0') * scale;
            }
            return true;
        }
        /// <summary>
        /// The original body is returned unchanged for non-200 replies, small bodies and clients
        /// that refuse gzip. The gzip out flag tells the caller to set Content-Encoding.
        /// </summary>
        internal static byte[] SelectBody(ApiReply reply, string acceptEncoding,
            out bool gzip)
        {
            gzip = false;
            if (reply.Status != 200 || reply.Body.Length <= MinimumGzipBytes ||
                !AcceptsGzip(acceptEncoding)) return reply.Body;
            using (MemoryStream output = new MemoryStream())
            {
                // The writer leaves the MemoryStream open, and disposing the writer first flushes
                // the gzip trailer before output.Length is read.
                using (GZipStream writer = new GZipStream(output, CompressionLevel.Fastest, true))
                    writer.Write(reply.Body, 0, reply.Body.Length);
                // If compression does not make the body smaller, the plain body is sent and gzip
                // stays false.
                if (output.Length >= reply.Body.Length) return reply.Body;
                gzip = true;
                return output.ToArray();
            }
        }
    }

    internal sealed class ReadOnlyApiHost : IApiListener, IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly ApiEndpoint endpoint;
        /// <summary>
        /// Guards the active set and the stopping check made while a context is registered, so
        /// Dispose's abort sweep cannot miss a newly accepted request.
        /// </summary>
        private readonly object gate = new object();
        private readonly HashSet<HttpListenerContext> active =
            new HashSet<HttpListenerContext>();
        private readonly List<Thread> workers = new List<Thread>();
        /// <summary>
        /// Volatile because workers read it in their loop without taking the lock.
        /// </summary>
        private volatile bool stopping;
        /// <summary>
        /// Reports false as soon as stopping is set, even while the listener itself is still
        /// listening.
        /// </summary>
        public bool Running { get { return !stopping && listener.IsListening; } }
        internal ReadOnlyApiHost(ApiSettings settings, IReadOnlyApiData data) : this(settings, data, null) { }
        internal ReadOnlyApiHost(ApiSettings settings, IReadOnlyApiData data,
            Func<string, object> diagnostics)
        {
            endpoint = new ApiEndpoint(settings, data, diagnostics);
            listener.Prefixes.Add(settings.Prefix);
            listener.AuthenticationSchemes = AuthenticationSchemes.Anonymous;
            // Write failures, such as a client disconnecting, throw and reach Serve's catch, which
            // aborts the connection.
            listener.IgnoreWriteExceptions = false;
        }
        public void Start()
        {
            // Mono's HttpListener has no TimeoutManager (it throws NotImplementedException); off
            // Windows the per-request 5-second abort timer in Serve is the only bound.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // These listener-level limits apply only on Windows; elsewhere the per-request
                // timer is the only bound.
                listener.TimeoutManager.HeaderWait = TimeSpan.FromSeconds(5);
                listener.TimeoutManager.IdleConnection = TimeSpan.FromSeconds(5);
                listener.TimeoutManager.EntityBody = TimeSpan.FromSeconds(5);
                listener.TimeoutManager.DrainEntityBody = TimeSpan.FromSeconds(1);
                listener.TimeoutManager.RequestQueue = TimeSpan.FromSeconds(5);
            }
            listener.Start();
            // Each worker blocks in GetContext, so at most four requests are handled at once.
            for (int i = 0; i < 4; i++)
            {
                Thread worker = new Thread(Serve) { IsBackground = true, Name = "ARC read-only API" };
                workers.Add(worker);
                worker.Start();
            }
        }
        private void Serve()
        {
            while (!stopping)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener. Setting stopping here also
                // makes the other workers exit after their current request.
                try { context = listener.GetContext(); }
                catch { stopping = true; break; }
                lock (gate)
                {
                    // A context accepted after Dispose set the flag is aborted here rather than
                    // registered.
                    if (stopping) { Abort(context); break; }
                    active.Add(context);
                }
                // The timer fires once after 5000 ms; leaving the using block disposes it, so
                // requests that finish in time are not aborted.
                using (Timer timeout = new Timer(delegate { Abort(context); }, null, 5000, Timeout.Infinite))
                {
                    // Any failure while handling or writing aborts the connection instead of
                    // leaving a partial response. The context is removed from active in every
                    // case.
                    try
                    {
                        HttpListenerRequest request = context.Request;
                        string origin = request.Headers["Origin"];
                        ApiReply reply = endpoint.Handle(request.HttpMethod,
                            request.Url, request.Headers["Authorization"],
                            request.HasEntityBody, origin);
                        HttpListenerResponse response = context.Response;
                        response.StatusCode = reply.Status;
                        response.ContentType = "application/json; charset=utf-8";
                        response.Headers["Cache-Control"] = "no-store";
                        response.Headers["X-Content-Type-Options"] = "nosniff";
                        if (reply.Status == 401)
                            response.AddHeader("WWW-Authenticate", "Bearer realm=\"ARC read-only API\"");
                        if (reply.Status == 405)
                            response.Headers["Allow"] = "GET";
                        if (reply.Status == 503) response.Headers["Retry-After"] = "5";
                        // Each connection carries only one request.
                        response.KeepAlive = false;
                        // Vary is set on every reply because the body of a 200 reply depends on
                        // Accept-Encoding.
                        response.Headers["Vary"] = "Accept-Encoding";
                        bool compressed;
                        byte[] body = ApiResponseEncoding.SelectBody(reply,
                            request.Headers["Accept-Encoding"], out compressed);
                        if (compressed) response.Headers["Content-Encoding"] = "gzip";
                        // HEAD replies advertise length 0 and write no body.
                        response.ContentLength64 = request.HttpMethod == "HEAD" ? 0 : body.Length;
                        if (request.HttpMethod != "HEAD")
                            response.OutputStream.Write(body, 0, body.Length);
                        response.Close();
                    }
                    catch { Abort(context); }
                    finally { lock (gate) active.Remove(context); }
                }
            }
        }
        /// <summary>
        /// Exceptions are swallowed because the timer, Dispose or a worker may abort or close the
        /// same context first.
        /// </summary>
        private static void Abort(HttpListenerContext context)
        {
            try { context.Response.Abort(); } catch { }
        }
        /// <summary>
        /// The stop flag is set before the abort sweep and the listener close, so workers unblocked
        /// from GetContext exit instead of waiting for more requests.
        /// </summary>
        public void Dispose()
        {
            stopping = true;
            lock (gate)
                foreach (HttpListenerContext context in active) Abort(context);
            try { listener.Close(); } catch { }
            Stopwatch clock = Stopwatch.StartNew();
            foreach (Thread worker in workers)
            {
                // Threads that were never started are skipped, since Join would fail on them.
                if ((worker.ThreadState & System.Threading.ThreadState.Unstarted) != 0) continue;
                // All workers share one 6000 ms budget: if the first join takes 4000 ms, the next
                // gets at most 2000.
                int remaining = Math.Max(0, 6000 - (int)clock.ElapsedMilliseconds);
                // The current thread is skipped so it never waits on itself.
                if (worker != Thread.CurrentThread && !worker.Join(remaining))
                    throw new InvalidOperationException("API worker drain incomplete; new listener deferred.");
            }
        }
    }
}
