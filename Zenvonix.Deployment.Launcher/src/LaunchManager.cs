/*
 * Drives one launch and turns each failure into an ErrorCode that decides what the user sees.
 * Create wires one Cache, LaunchLog and SoftwareServer together. It also builds a
 * SoftwareAuthenticator, fed by a signature carrier fetched from the software URL and by a
 * SoftwareCheckSumCache over that same Cache, plus a Downloader over both. Launch calls
 * LaunchInternal, which checks for another launcher, fetches and verifies the metadata, downloads
 * what the cache lacks, verifies every package, starts the product and records the launch. Launch
 * then maps any returned or thrown error either to the error dialog or to a plain close.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Zenvonix.Deployment.Launcher.Infrastructure;
using Zenvonix.Security.SoftwareAuthentication;

namespace Zenvonix.Deployment.Launcher
{
    /// <summary>
    /// Runs one launch: checks the software server, brings the product and its dependencies
    /// into the cache, verifies them, starts the product and records the launch.
    /// </summary>
    class LaunchManager
    {
        readonly IFileSystem fileSystem;
        readonly IProcessHelper processHelper;
        readonly IUICallbacks uiCallbacks;
        readonly ILogger log;
        readonly Arguments arguments;
        readonly LaunchLog launchLog;
        readonly Cache cache;
        readonly SoftwareServer softwareServer;
        readonly SoftwareAuthenticator softwareAuthenticator;
        readonly Downloader downloader;

        /// <summary>
        /// Private; instances come only from Create.
        /// </summary>
        LaunchManager(IFileSystem fileSystem, IProcessHelper processHelper, IUICallbacks uiCallbacks, ILogger log, Arguments arguments,
            LaunchLog launchLog, Cache cache, SoftwareServer softwareServer, SoftwareAuthenticator softwareAuthenticator, Downloader downloader)
        {
            this.fileSystem = fileSystem;
            this.processHelper = processHelper;
            this.uiCallbacks = uiCallbacks;
            this.log = log;
            this.arguments = arguments;
            this.launchLog = launchLog;
            this.cache = cache;
            this.softwareServer = softwareServer;
            this.softwareAuthenticator = softwareAuthenticator;
            this.downloader = downloader;
        }

        public static LaunchManager Create(IHttpClient httpClient, IFileSystem fileSystem, IZipFactory zipFactory, IProcessHelper processHelper,
            IUICallbacks uiCallbacks, ILogger logger, Arguments arguments)
        {
            var log = logger.ForContext<LaunchManager>();
            var launchLog = new LaunchLog(fileSystem, logger);
            var cache = new Cache(fileSystem, launchLog, logger);
            var softwareServer = new SoftwareServer(httpClient, arguments.SoftwareUrl, logger);
            var signatureSource = new SignatureCarrierHttpSource(new Uri(arguments.SoftwareUrl, "signatureCarrier.exe"), httpClient, fileSystem.File, logger);
            var certificates = new Certificates(logger);
            // This shares the cache instance, so check sums are computed over the same folders
            // that the downloader fills.
            var checkSumCache = new SoftwareCheckSumCache(cache, fileSystem, logger);
            var softwareAuthenticator = new SoftwareAuthenticator(signatureSource, checkSumCache, certificates, logger);
            var downloader = new Downloader(softwareServer, softwareAuthenticator, zipFactory, logger);
            return new LaunchManager(fileSystem, processHelper, uiCallbacks, log, arguments, launchLog, cache, softwareServer, softwareAuthenticator, downloader);
        }

        /// <summary>
        /// Ends in SuccessfulLaunch, in the error dialog, or, for an error the user is not shown,
        /// in the launcher closing as after a launch.
        /// </summary>
        public async Task Launch(bool isRetry, bool redownloadOnRetry)
        {
            log.Information($"Launching {arguments}" + (isRetry ? " (retry)" : ""));
            ErrorCode error;
            try
            {
                error = await LaunchInternal(isRetry, redownloadOnRetry);
            }
            catch (Exception e)
            {
                log.Error($"Unhandled error while launching: {e}");
                // An exception thrown out of LaunchInternal still reaches the error handling below
                // rather than leaving Launch.
                error = ErrorCode.UnknownUnhandledError;
            }

            if (error == ErrorCode.None)
            {
                // On success, LaunchInternal has already called SuccessfulLaunch.
                return;
            }

            log.Error($"Launch failed: {error}");
            if (ErrorCodes.ShowErrorToUser(error))
            {
                await uiCallbacks.OnError(ErrorCodes.IsPermanentError(error), ErrorCodes.RedownloadOnRetry(error), ErrorCodes.GetMessage(error), log.GetTroubleshootingLogs());
            }
            else
            {
                // Errors that are not shown still end the window instead of leaving it open.
                await uiCallbacks.SuccessfulLaunch();
            }
        }

        async Task<ErrorCode> LaunchInternal(bool isRetry, bool redownloadOnRetry)
        {
            // Checked before the purge, so a second launcher returns before touching the cache.
            if (processHelper.AreMultipleInstancesRunning())
            {
                return ErrorCode.AnotherProcessIsRunning;
            }

            // Only the first attempt purges; a retry keeps what the cache holds.
            if (arguments.PurgeCache && !isRetry)
            {
                cache.Purge();
            }

            // The metadata comes first, so that a server that does not answer is told apart from
            // one whose signature carrier fails.
            var (software, error) = await softwareServer.GetMetadataAsync(arguments.ProductId);
            if (error != ErrorCode.None)
            {
                return error;
            }
            if (!await softwareAuthenticator.VerifySignatureSource())
            {
                return ErrorCode.CouldNotVerifySoftwareServer;
            }
            // The ?. covers metadata that deserialized to null. Dependencies have no StartFile, so
            // this check applies to the product itself.
            if (string.IsNullOrEmpty(software?.StartFile))
            {
                return ErrorCode.StartWithoutValidMetadata;
            }

            var dependencies = software.Dependencies ?? Enumerable.Empty<SoftwareMetadata>();
            // The product comes last. Dependencies are fetched first, and after the verification
            // loop, directory holds the product's folder.
            var allSoftware = dependencies.Concat(new[] { software }).ToList();
            foreach (var sw in allSoftware)
            {
                // This deletes every package, including ones that are present, so all of them are
                // downloaded again.
                if (redownloadOnRetry)
                {
                    cache.DeleteProduct(sw);
                }

                // A package already in the cache skips both the disk space check and the download.
                if (cache.HasSoftware(sw))
                {
                    continue;
                }
                // Space is checked per package just before its download, so earlier packages may
                // already be in the cache when this fails.
                if (!cache.HasEnoughDiskSpace(sw))
                {
                    return ErrorCode.NotEnoughDiskSpace;
                }

                uiCallbacks.SetStatusDownloading();
                if (!await downloader.DownloadAsync(sw, cache, uiCallbacks.OnDownloadProgress, uiCallbacks))
                {
                    return ErrorCode.CouldNotDownloadRequiredSoftware;
                }
            }

            uiCallbacks.SetStatusVerifying();
            string directory = null;
            // Verification starts only after every download has finished.
            foreach (var sw in allSoftware)
            {
                ErrorCode filesError;
                (directory, filesError) = cache.CheckAllFilesPresent(sw);
                if (filesError != ErrorCode.None)
                {
                    return filesError;
                }
                // Any result other than Success, for any package, stops the launch before anything
                // is started.
                if (softwareAuthenticator.VerifySoftwareCheckSums(sw.ToAuthenticationMetadata()) != CheckSumCheckResult.Success)
                {
                    return ErrorCode.CheckSumsClientServerMismatch;
                }
            }

            // directory is the folder from the last iteration, which is the product's.
            var startFile = Path.Combine(directory, software.StartFile);
            if (!fileSystem.File.Exists(startFile))
            {
                return ErrorCode.StartFileNotFound;
            }
            // The start file must exist and pass VerifyExecutable before it is run.
            if (!softwareAuthenticator.VerifyExecutable(startFile))
            {
                return ErrorCode.StartWithInvalidSignature;
            }

            try
            {
                // A null LaunchFormat is passed on as is. The launcher's own version is also
                // handed to the argument builder.
                var startInfo = new ProcessStartInfo(startFile, arguments.ToProcessStartArguments(software.LaunchFormat, processHelper.GetAssemblyVersion()))
                {
                    // The product runs from its version folder, and UseShellExecute false starts
                    // the file directly.
                    WorkingDirectory = directory,
                    UseShellExecute = false
                };
                log.Information($"Starting {startFile}");
                // The handle returned by CreateProcess is disposed at once, and the launcher does
                // not wait for the product.
                using (processHelper.CreateProcess(startInfo))
                {
                }
            }
            catch (Exception e)
            {
                log.Error($"Could not start {startFile}: {e}");
                // This catch covers only building the start info and starting the process.
                return ErrorCode.StartUnknownError;
            }

            // Recording and cleaning run only after the process has started.
            launchLog.Record(software, dependencies);
            cache.Clean(software);
            // This is awaited before returning None, which Launch then treats as finished.
            await uiCallbacks.SuccessfulLaunch();
            return ErrorCode.None;
        }
    }
}
