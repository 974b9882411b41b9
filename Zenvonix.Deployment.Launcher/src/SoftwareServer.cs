using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Zenvonix.Deployment.Launcher
{
    /// <summary>
    /// Reads a product's metadata and zips from the software folder:
    /// {softwareUrl}{productId}/metadata.json and {softwareUrl}{productId}/{version}.zip.
    /// </summary>
    class SoftwareServer
    {
        private static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        readonly IHttpClient httpClient;
        readonly Uri softwareUrl;
        readonly ILogger log;

        public SoftwareServer(IHttpClient httpClient, Uri softwareUrl, ILogger log)
        {
            this.httpClient = httpClient;
            this.softwareUrl = softwareUrl;
            this.log = log.ForContext<SoftwareServer>();
        }

        /// <summary>
        /// Seconds that the last download took to unpack into the cache.
        /// </summary>
        public double ExtractionTime { get; set; }

        /// <summary>
        /// Gives the product's current metadata, or null and the error: no answer is
        /// SoftwareServerUnreachable, an untrusted TLS certificate ServerCertificateNotTrusted and
        /// anything else SoftwareServerOtherError.
        /// </summary>
        public async Task<(SoftwareMetadata, ErrorCode)> GetMetadataAsync(string productId)
        {
            var uri = new Uri(softwareUrl, $"{productId}/metadata.json");
            log.Debug($"Fetching metadata from {uri}");
            try
            {
                using (var response = await httpClient.GetAsync(uri))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        log.Error($"Could not fetch {uri}. Status code: {response.StatusCode}");
                        return (null, ErrorCode.SoftwareServerOtherError);
                    }

                    var json = await response.Content.ReadAsStringAsync();
                    return (JsonSerializer.Deserialize<SoftwareMetadata>(json, jsonOptions), ErrorCode.None);
                }
            }
            catch (HttpRequestException e)
            {
                log.Error($"Could not reach {uri}: {e}");
                return (null, GetErrorCode(e.InnerException));
            }
            catch (Exception e)
            {
                log.Error($"Could not read the metadata at {uri}: {e}");
                return (null, ErrorCode.SoftwareServerOtherError);
            }
        }

        /// <summary>
        /// Tells a server that does not answer and one whose TLS certificate is not trusted from
        /// other failures, as .NET Framework (WebException) and Mono (SocketException and
        /// AuthenticationException) report them.
        /// </summary>
        static ErrorCode GetErrorCode(Exception failure)
        {
            var status = (failure as WebException)?.Status;
            if (failure is AuthenticationException || status == WebExceptionStatus.TrustFailure || status == WebExceptionStatus.SecureChannelFailure)
            {
                return ErrorCode.ServerCertificateNotTrusted;
            }
            if (failure is SocketException || status == WebExceptionStatus.ConnectFailure || status == WebExceptionStatus.NameResolutionFailure || status == WebExceptionStatus.Timeout)
            {
                return ErrorCode.SoftwareServerUnreachable;
            }
            return ErrorCode.SoftwareServerOtherError;
        }

        /// <summary>
        /// Downloads the version's zip into the stream and rewinds it to the start. Gives false on
        /// any failure.
        /// </summary>
        public async Task<bool> GetZipStreamAsync(SoftwareMetadata software, Stream stream, IProgress<float> onProgress)
        {
            var uri = new Uri(softwareUrl, $"{software.ProductId}/{software.Version.ToString(4)}.zip");
            try
            {
                var statusCode = await httpClient.DownloadAsync(uri, stream, onProgress, CancellationToken.None);
                if ((int)statusCode < 200 || (int)statusCode > 299)
                {
                    log.Error($"Could not download {uri}. Status code: {statusCode}");
                    return false;
                }
            }
            catch (Exception e)
            {
                log.Error($"Could not download {uri}: {e}");
                return false;
            }

            stream.Position = 0;
            return true;
        }
    }
}
