using System;

namespace ArcEngine.Api
{
    /// <summary>
    /// A recent-spots scan of the live cache gave up (time budget, lock wait or evicted anchor);
    /// the message names the reason and the endpoint answers 503.
    /// </summary>
    sealed class ApiRecentSpotScanException : Exception
    {
        internal ApiRecentSpotScanException(string reason) : base(reason) { }
    }
}
