using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Zenvonix.Deployment.Launcher
{
    public static class HttpClientExtensions
    {
        /// <summary>
        /// Buffer size for stream reading.
        /// </summary>
        private const int bufferSize = 81920;

        /// <summary>
        /// Returns the status without writing to destination when the response is not a success.
        /// </summary>
        public static async Task<HttpStatusCode> DownloadAsync(this System.Net.Http.HttpClient client, Uri requestUri, Stream destination, IProgress<float> onProgress, CancellationToken cancellationToken = default)
        {
            // Get the http headers first to examine the content length
            using (var response = await client.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                if (!response.IsSuccessStatusCode)
                {
                    return response.StatusCode;
                }

                var contentLength = response.Content.Headers.ContentLength;

                using (var download = await response.Content.ReadAsStreamAsync())
                {
                    // Ignore progress if input or package size is null.
                    if (onProgress == null || !contentLength.HasValue)
                    {
                        await download.CopyToAsync(destination, bufferSize, cancellationToken);
                        return response.StatusCode;
                    }

                    // Convert absolute progress (bytes downloaded) into relative progress (0% - 100%) and report progress.
                    var relativeProgress = new Progress<long>(totalBytes => onProgress.Report((float)totalBytes / contentLength.Value));

                    // Use extension method to report progress while downloading.
                    await download.CopyToAsync(destination, bufferSize, relativeProgress, cancellationToken);

                    // A final 1 is always sent, so listeners see completion even if the byte count
                    // differed from the header.
                    onProgress.Report(1);
                    return response.StatusCode;
                }
            }
        }
    }
}
