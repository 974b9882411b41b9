/*
 * Downloads a software zip into memory, checks its signature and unzips it into the cache,
 * returning false as soon as any step fails. One MemoryStream is used by all three steps in order:
 * the server call fills it, the authenticator reads it, and the zip archive is built over it.
 * Extraction runs on a pool thread, and its duration is stored on the shared SoftwareServer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Zenvonix.Security.SoftwareAuthentication;

namespace Zenvonix.Deployment.Launcher
{
    class Downloader
    {
        readonly SoftwareServer softwareServer;
        readonly SoftwareAuthenticator softwareAuthenticator;
        readonly IZipFactory zipFactory;
        readonly ILogger log;

        public Downloader(SoftwareServer softwareServer, SoftwareAuthenticator softwareAuthenticator, IZipFactory zipFactory, ILogger log)
        {
            this.softwareServer = softwareServer;
            this.softwareAuthenticator = softwareAuthenticator;
            this.zipFactory = zipFactory;
            this.log = log.ForContext<Downloader>();
        }

        public async Task<bool> DownloadAsync(SoftwareMetadata software, Cache cache, IProgress<float> onProgress, IUICallbacks uiCallbacks)
        {
            log.Debug($"Downloading {software} from the server");
            // The 2000000 here is only the starting buffer capacity; the stream grows past it for
            // larger downloads.
            using (var ms = new MemoryStream(2000000))
            {
                // Get the file
                if (!await softwareServer.GetZipStreamAsync(software, ms, onProgress))
                {
                    return false;
                }
                // Verify signature
                if (!await softwareAuthenticator.VerifyStream(ms, software.ToAuthenticationMetadata()))
                {
                    return false;
                }
                uiCallbacks.SetStatusExtracting();
                log.Debug($"Extracting {software}");
                var sw = Stopwatch.StartNew();
                using (var zip = zipFactory.Create(ms))
                {
                    // Unzip into the cache
                    var cachedOk = false;
                    // UnzipToCache is synchronous, so Task.Run keeps the caller free; the
                    // extracted path is dropped and only the success flag is kept.
                    await Task.Run(() => { (cachedOk, _) = cache.UnzipToCache(software, zip); });
                    // The stopwatch started before the archive was opened, so this time in seconds
                    // covers opening and unzipping.
                    softwareServer.ExtractionTime = sw.Elapsed.TotalSeconds;
                    log.Information($"Persisted downloaded file. Total: {softwareServer.ExtractionTime:F1} seconds.");
                    return cachedOk;
                }
            }
        }
    }
}
