/*
 * Implements IHttpClient over one static framework client shared by every instance. Downloads are
 * forwarded to the DownloadAsync extension, which writes the body only on a success status and
 * returns the status code either way.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http.Headers;

namespace Zenvonix.Security.SoftwareAuthentication
{
    public class HttpClient : IHttpClient
    {
        // https://learn.microsoft.com/en-us/aspnet/core/fundamentals/http-requests?view=aspnetcore-7.0
        private static readonly System.Net.Http.HttpClient httpClient = new System.Net.Http.HttpClient();

        /// <summary>
        /// Headers set here apply to every instance, because the underlying client is shared.
        /// </summary>
        public HttpRequestHeaders DefaultRequestHeaders => httpClient.DefaultRequestHeaders;

        public Task<HttpStatusCode> DownloadAsync(Uri requestUri, Stream destination, IProgress<float> onProgress, CancellationToken cancellationToken = default(CancellationToken))
        {
            return httpClient.DownloadAsync(requestUri, destination, onProgress, cancellationToken);
        }
    }
}
