/*
 * Runs the resolve delegate on background tasks one at a time and collects (call, revision,
 * region) tuples in a queue, which the caller drains with TryDequeue. Reset cancels every lookup
 * queued before it, so their results are dropped. A lookup that throws is passed to the report
 * callback, and its tuple is still enqueued with a null region.
 */
namespace ArcServer.ArcForms
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading;
    using System.Threading.Tasks;

    internal sealed class ConnectionRegionLookup : IDisposable
    {
        private readonly Func<string, string> lookup;
        private readonly Action<string, Exception> error;
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1);
        private readonly ConcurrentQueue<Tuple<string, long, string>> results = new ConcurrentQueue<Tuple<string, long, string>>();
        private CancellationTokenSource cancellation = new CancellationTokenSource();

        internal ConnectionRegionLookup(Func<string, string> resolve, Action<string, Exception> report)
        {
            lookup = resolve;
            error = report;
        }

        internal void Queue(string call, long revision)
        {
            // The token is captured now, so a later Reset still cancels this task even though the
            // field has been replaced.
            var token = cancellation.Token;

            Task.Run(async () =>
            {
                var acquired = false;

                try
                {
                    // The count-one semaphore runs one lookup at a time; acquired tells the
                    // finally block whether to release, because a cancelled wait never took the
                    // slot.
                    await gate.WaitAsync(token).ConfigureAwait(false);
                    acquired = true;
                    token.ThrowIfCancellationRequested();
                    var region = lookup(call);

                    if (!token.IsCancellationRequested)
                        results.Enqueue(Tuple.Create(call, revision, region));
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    if (!token.IsCancellationRequested)
                    {
                        if (error != null)
                            error(call, ex);

                        // A null region tells the consumer that this call and revision finished
                        // without a result.
                        results.Enqueue(Tuple.Create(call, revision, (string)null));
                    }
                }
                finally
                {
                    if (acquired)
                        gate.Release();
                }
            });
        }

        internal bool TryDequeue(out Tuple<string, long, string> result)
        {
            return results.TryDequeue(out result);
        }

        internal void Reset()
        {
            // The new source is swapped in before the old one is cancelled, so Queue calls made
            // from here on get a live token.
            var old = cancellation;
            cancellation = new CancellationTokenSource();
            old.Cancel();
            old.Dispose();
        }

        public void Dispose()
        {
            cancellation.Cancel();
            cancellation.Dispose();
        }
    }
}
