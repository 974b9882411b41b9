/*
 * Computes and memoizes the SHA-256 check sums of every file in a cached version's folder, for the
 * authentication library's ISoftwareCache. GetFileCheckSums finds the folder through Cache and
 * hashes each file with SoftwareAuthenticator.SHA256CheckSum. It keeps each result per folder, so
 * later calls reuse it unless a disk read is forced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zenvonix.Security.SoftwareAuthentication;

namespace Zenvonix.Deployment.Launcher.Infrastructure
{
    /// <summary>
    /// Check sums of the files of each cached version, keyed by their path relative to the
    /// version folder. They are kept between calls and read from disk again when asked.
    /// </summary>
    class SoftwareCheckSumCache : ISoftwareCache
    {
        readonly Cache cache;
        readonly IFileSystem fileSystem;
        readonly ILogger log;
        /// <summary>
        /// Keyed by the version folder's path, so metadata objects naming the same product and
        /// version share one entry.
        /// </summary>
        readonly Dictionary<string, IReadOnlyDictionary<string, string>> checkSums = new Dictionary<string, IReadOnlyDictionary<string, string>>();

        public SoftwareCheckSumCache(Cache cache, IFileSystem fileSystem, ILogger log)
        {
            this.cache = cache;
            this.fileSystem = fileSystem;
            this.log = log.ForContext<SoftwareCheckSumCache>();
        }

        public IReadOnlyDictionary<string, string> GetFileCheckSums(ISoftwareMetadata sw, bool forceDiskRead = false)
        {
            // Only Uid and Version are carried over into the lookup object.
            var directory = cache.GetDirectory(new SoftwareMetadata { ProductId = sw.Uid, Version = sw.Version });
            if (directory == null)
            {
                log.Error($"Could not find {sw.Uid} {sw.Version} in the cache");
                return null;
            }

            if (forceDiskRead || !checkSums.TryGetValue(directory, out var result))
            {
                try
                {
                    result = fileSystem.Directory.GetFiles(directory, true).ToDictionary(
                        file => file.Substring(directory.Length + 1),
                        file => SoftwareAuthenticator.SHA256CheckSum(fileSystem.File, file));
                }
                catch (Exception e)
                {
                    log.Error($"Could not compute the check sums of {directory}: {e}");
                    // A failure is not stored, so the next call computes the check sums again.
                    return null;
                }
                checkSums[directory] = result;
            }

            return result;
        }
    }
}
