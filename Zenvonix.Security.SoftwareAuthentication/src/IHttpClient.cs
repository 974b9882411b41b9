/*
 * Abstracts what the signature download needs: shared default request headers, and a download that
 * streams a response into the caller's stream and returns its status code.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Zenvonix.Security.SoftwareAuthentication
{
    /// <summary>
    /// Interface representing <c>HttpClient</c> to allow
    /// mocking in tests.
    /// </summary>
    public interface IHttpClient
    {
        HttpRequestHeaders DefaultRequestHeaders { get; }

        Task<HttpStatusCode> DownloadAsync(Uri requestUri, Stream destination, IProgress<float> onProgress, CancellationToken cancellationToken);
    }
}
