using System;
using System.Net;

namespace ArcShared.ArcUtils
{
    /// <summary>
    /// Web client for dataset and look-up downloads: http and https only, a request timeout,
    /// TLS 1.2 and a program user agent.
    /// </summary>
    public class DatasetWebClient : WebClient
    {
        /// <summary>Milliseconds a request may take; 100 seconds unless set.</summary>
        public int TimeoutMilliseconds { get; set; }

        public DatasetWebClient()
        {
            TimeoutMilliseconds = 100000;
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            Headers[HttpRequestHeader.UserAgent] = "ARC6/" + UtilsVersion.LongVersion;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            if (address.Scheme != Uri.UriSchemeHttp && address.Scheme != Uri.UriSchemeHttps)
                throw new NotSupportedException("Only http and https downloads are supported: " + address.Scheme);
            var request = base.GetWebRequest(address);
            request.Timeout = TimeoutMilliseconds;
            var http = request as HttpWebRequest;
            if (http != null)
            {
                http.ReadWriteTimeout = TimeoutMilliseconds;
                http.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            }
            return request;
        }
    }
}
