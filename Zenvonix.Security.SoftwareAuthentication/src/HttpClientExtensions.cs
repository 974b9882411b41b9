using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Zenvonix.Security.SoftwareAuthentication
{
    public static class HttpClientExtensions
    {
        /// <summary>
        /// Buffer of 1,000,000 bytes, decimal rather than 1,048,576.
        /// </summary>
        private const int bufferSize = 1000 * 1000; // 1 MB

        /// <summary>
        /// Returns the status code rather than throwing for non-success responses; the body is only
        /// copied on success.
        /// </summary>
        public static async Task<HttpStatusCode> DownloadAsync(this System.Net.Http.HttpClient client, Uri requestUri, Stream destination, IProgress<float> onProgress,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            if (client == null)
            {
                throw new ArgumentNullException(nameof(client));
            }

            using (var response = await client.GetAsync(requestUri, cancellationToken).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    return response.StatusCode;
                }

                var contentLength = response.Content.Headers.ContentLength;

                using (var download = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                {
                    // Without a Content-Length no fraction can be computed, so progress is skipped.
                    if (onProgress == null || contentLength == null)
                    {
                        // no progress... just copy the data to the destination
                        await download.CopyToAsync(destination, bufferSize, cancellationToken).ConfigureAwait(true);
                        return response.StatusCode;
                    }

                    // has progress... set up a progress action and then copy data to the destination in chunks
                    var progress = new Progress<long>(totalBytes => { onProgress.Report((float)totalBytes / contentLength.Value); });
                    await download.CopyToAsync(destination, bufferSize, progress, cancellationToken).ConfigureAwait(false);
                    // A final 1 is reported so listeners see completion even if the last chunk
                    // report was lower.
                    onProgress.Report(1);
                    return response.StatusCode;
                }
            }
        }
    }
}
