/*
 * Downloads the signature carrier from a fixed URI into a local file and returns that file's path,
 * or null on any failure, so the authenticator can verify and read it. Remove later deletes the
 * file. File creation and the download go through IFiles and IHttpClient. Errors are logged rather
 * than thrown, and the elapsed time is logged on success.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Zenvonix.Security.SoftwareAuthentication
{
    /// <summary>
    /// Signature source that is used for environments that
    /// allows web access, such as the developer machine
    /// and the CI server.
    /// </summary>
    public class SignatureCarrierHttpSource : ISignatureSource
    {
        /// <summary>
        /// A do-nothing progress sink. Because it is non-null, the download reports progress, which
        /// is then simply discarded.
        /// </summary>
        private static readonly IProgress<float> onNullProgress = new Progress<float>(_ => { });

        private readonly Uri signatureCarrierUri;
        private readonly IHttpClient httpClient;
        private readonly IFiles file;
        private readonly ILogger log;

        public SignatureCarrierHttpSource(Uri signatureCarrierUri, IHttpClient httpClient, IFiles file, ILogger log)
        {
            this.signatureCarrierUri = signatureCarrierUri;
            this.httpClient = httpClient;
            this.file = file;
            this.log = log;
        }

        public void Remove(string path)
        {
            try
            {
                file.Delete(path);
            }
            catch (Exception x)
            {
                log.Warning("Could not delete signature carrier at " + path + ": " + x.Message);
            }
        }

        public async Task<string> StoreSignatureSourceAsync(string targetPath)
        {
            var sw = Stopwatch.StartNew();
            // Without a target, every call uses the same temp file name, so each download
            // overwrites the previous one.
            var path = targetPath ?? Path.Combine(Path.GetTempPath(), "zenvonix-signatureCarrier");
            try
            {
                // The stream is disposed before the path is returned, so the file is complete and
                // closed when the caller opens it.
                using (var fs = file.CreateFile(path))
                {
                    var statusCode = await httpClient.DownloadAsync(signatureCarrierUri, fs, onNullProgress, CancellationToken.None).ConfigureAwait(true);
                    if (!IsSuccessfulStatusCode(statusCode))
                    {
                        log.Error($"Error trying to fetch signature carrier from {signatureCarrierUri} - Status code: {statusCode}");
                        return null;
                    }
                }
            }
            catch (Exception x)
            {
                log.Error("Error trying to fetch signature carrier: " + x);
                return null;
            }

            log.Information($"Downloaded signature carrier into {path}. Took {sw.Elapsed.TotalSeconds:F1} seconds.");
            return path;
        }

        internal static bool IsSuccessfulStatusCode(HttpStatusCode statusCode)
        {
            // Accepts the whole 2xx range inclusive; for example, 204 passes while 304 or 404
            // fail.
            return (int)statusCode >= 200 && (int)statusCode <= 299;
        }
    }
}
