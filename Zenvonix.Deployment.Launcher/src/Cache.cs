using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Zenvonix.Deployment.Launcher
{
    /// <summary>
    /// Finds, unpacks, checks and removes cached software versions. Lookups check Program Files
    /// first, then local app data; writes and deletes only touch local app data.
    /// </summary>
    class Cache
    {
        readonly string localappdataCacheDirectory;
        readonly string programfilesCacheDirectory;
        readonly IFileSystem fileSystem;
        readonly LaunchLog launchLog;
        readonly ILogger log;

        public Cache(IFileSystem fileSystem, LaunchLog launchLog, ILogger log)
        {
            localappdataCacheDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvonix", "Software");
            programfilesCacheDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Zenvonix", "Software");
            this.fileSystem = fileSystem;
            this.launchLog = launchLog;
            this.log = log.ForContext<Cache>();
        }

        /// <summary>
        /// Returns the first existing version directory, or null when neither location holds it.
        /// </summary>
        public string GetDirectory(SoftwareMetadata software, bool forceUseLocalAppdata = false)
        {
            if (!forceUseLocalAppdata)
            {
                if (IsInDirectory(software, programfilesCacheDirectory, out var result))
                {
                    return result;
                }
            }

            if (IsInDirectory(software, localappdataCacheDirectory, out var result2))
            {
                return result2;
            }

            return null;
        }

        bool IsInDirectory(SoftwareMetadata software, string folder, out string path)
        {
            path = Path.Combine(folder, software.ProductId, software.Version.ToString(4));
            var exists = fileSystem.Directory.Exists(path);
            this.log.Debug($"Checking for {software} at {path}. Exists? {exists}");
            return exists;
        }

        public bool HasSoftware(SoftwareMetadata software)
        {
            return GetDirectory(software) != null;
        }

        /// <summary>
        /// Always extracts into local app data, replacing an existing directory of the same
        /// version. Returns the directory on success, or false and null.
        /// </summary>
        public (bool, string) UnzipToCache(SoftwareMetadata software, IZipArchive zipArchive)
        {
            var destinationDirectory = Path.Combine(localappdataCacheDirectory, software.ProductId, software.Version.ToString(4));
            log.Debug($"Unzipping {software} into {destinationDirectory}.");

            // Make sure Directory exists and is writable
            if (!fileSystem.Directory.HasWriteAccess(localappdataCacheDirectory))
            {
                log.Error("The directory " + destinationDirectory + " is not writable");
                return (false, null);
            }

            // Make sure destination directory doesnt exist
            if (fileSystem.Directory.Exists(destinationDirectory))
            {
                log.Warning($"{destinationDirectory} already exists. Will remove it before continuing.");
                try
                {
                    fileSystem.Directory.Delete(destinationDirectory, true);
                }
                catch (Exception e)
                {
                    // Don't worry if we cant remove the old directory. Everything will be overwritten anyway. But we want to log about it.
                    log.Error($"Could not remove {destinationDirectory}. Will continue anyway. Error: {e}");
                }
            }

            try
            {
                zipArchive.ExtractToDirectory(destinationDirectory);
                return (true, destinationDirectory);
            }
            catch (Exception e)
            {
                log.Error($"Could not unzip {software} into {destinationDirectory}. Error: {e}");
                return (false, null);
            }
        }

        public bool HasEnoughDiskSpace(SoftwareMetadata software)
        {
            // FileInfo gives a full path even before the cache directory exists, so its drive root
            // can be found.
            var cacheDriveRoot = Path.GetPathRoot(new FileInfo(localappdataCacheDirectory).FullName);
            var freeDiskSpaceInBytes = fileSystem.GetFreeDriveSpace(cacheDriveRoot);
            if (!freeDiskSpaceInBytes.HasValue)
            {
                return true; // We could not check the disk, so lets just say that we have enough space
            }

            const float oneMiB = 1.048576e+6f;
            // Twice the package size plus 100 MiB. For example a 500 MiB package needs more than
            // 1100 MiB free.
            var requiredSpace = software.SizeInBytes * 2 + 100 * 1048576L; // The space required = the size of the zip file + all the extracted files. with some margin.
            var hasEnoughSpace = freeDiskSpaceInBytes > requiredSpace;
            if (!hasEnoughSpace)
            {
                log.Warning($"Only have {freeDiskSpaceInBytes / oneMiB:F1} Mb free disk space on {cacheDriveRoot}, but require {requiredSpace / oneMiB:F1} Mb");
            }
            return hasEnoughSpace;
        }

        /// <summary>
        /// Returns how many directories were removed. Any error during cleanup is logged and
        /// counted as zero, so cleanup never stops a launch.
        /// </summary>
        public int Clean(SoftwareMetadata launchingSoftware)
        {
            log.Debug("Running cache cleanup");

            if (launchingSoftware == null)
            {
                // We have not started anything. Nothing to clean up.
                return 0;
            }

            try
            {
                var removedCount = this.CleanInternal(launchingSoftware);
                log.Debug($"Cache cleanup is done. Removed {removedCount} directories");
                return removedCount;
            }
            catch (Exception e)
            {
                log.Error($"Error trying to clean cache: {e}");
                return 0;
            }
        }

        public void Purge()
        {
            log.Information("Will purge cache at " + this.localappdataCacheDirectory);

            try
            {
                if (fileSystem.Directory.Exists(localappdataCacheDirectory))
                {
                    fileSystem.Directory.Delete(localappdataCacheDirectory, true);
                    log.Information("Cache was purged");
                }
                else
                {
                    log.Information("Nothing found at the cache location, " + localappdataCacheDirectory + ", will not do anything");
                }
            }
            catch (Exception e)
            {
                log.Error($"Error trying to purge cache: {e}");
            }
        }

        /// <summary>
        /// Compares the expected file list against files on disk. If the Program Files copy is
        /// missing or incomplete, it retries once in local app data; only that second attempt
        /// returns an error code.
        /// </summary>
        public (string, ErrorCode) CheckAllFilesPresent(SoftwareMetadata sw, bool forceUseLocalappdata = false)
        {
            var requiredFiles = new HashSet<string>(sw.Files);

            var softwareDirectory = GetDirectory(sw, forceUseLocalappdata);
            if (softwareDirectory == null)
            {
                this.log.Error("Could not find " + sw.ProductId + " " + sw.Version.ToString(4) + " cached on disk");
                if (!forceUseLocalappdata)
                {
                    // We did not find the directory in the programfiles path. Could have been a new install. Check in another location.
                    return CheckAllFilesPresent(sw, true);
                }

                return (null, ErrorCode.StartDirectoryNotFound);
            }

            // Turns full paths into paths relative to the software directory so they can be
            // compared with the expected file list.
            string AsRelativePath(string filePath) => filePath.Replace(softwareDirectory + Path.DirectorySeparatorChar, string.Empty);

            IEnumerable<string> filesOnDisk = fileSystem.Directory.GetFiles(softwareDirectory, true).Select(AsRelativePath);

            // ExceptWith changes requiredFiles in place, so afterwards it holds only the missing
            // files.
            requiredFiles.ExceptWith(filesOnDisk); // Makes requiredFiles shrink in size to hold those missing
            if (!requiredFiles.Any())
            {
                return (softwareDirectory, ErrorCode.None);
            }

            foreach (var file in requiredFiles)
            {
                this.log.Warning("The cache directory " + softwareDirectory + " does not contain file: " + file);
            }

            if (!forceUseLocalappdata)
            {
                // We did not find the files in the programfiles path. Could have been a new install. Check in another location.
                return CheckAllFilesPresent(sw, true);
            }

            return (null, ErrorCode.FilesMissingInCache);
        }

        /// <summary>
        /// Starts by treating every dependency recorded in the launching product's launches, and in
        /// no other product's, as removable. Versions that are kept take their dependencies off that
        /// list, and whatever remains is deleted.
        /// </summary>
        int CleanInternal(SoftwareMetadata launchingSoftware)
        {
            if (!fileSystem.Directory.Exists(localappdataCacheDirectory))
            {
                this.log.Debug("Directory " + localappdataCacheDirectory + " does not exist. Will bail.");
                return 0;
            }

            // Get all the launches ever
            var allLaunches = launchLog.GetStatistics();

            // Get all dependencies. Those of other products' launches are not cleaned here and
            // should not be removed
            var dependencies = allLaunches.SelectMany(GetDependencies).Distinct()
                .Except(allLaunches.Where(x => !x.ProductId.Equals(launchingSoftware?.ProductId, StringComparison.OrdinalIgnoreCase)).SelectMany(GetDependencies)).ToList();

            var productLaunches = allLaunches.Where(x => x.ProductId.Equals(launchingSoftware?.ProductId, StringComparison.OrdinalIgnoreCase));

            return this.CleanProductIfNeeded(productLaunches, launchingSoftware, dependencies) +
                          RemoveDependencies(dependencies);
        }

        public bool DeleteProduct(SoftwareMetadata launchingSoftware)
        {
            // The version's default ToString is used here, unlike the four-part form used
            // elsewhere.
            var productDir = Path.Combine(this.localappdataCacheDirectory, launchingSoftware.ProductId, launchingSoftware.Version.ToString());
            return Remove(productDir);
        }

        int CleanProductIfNeeded(IEnumerable<LaunchEntry> productLaunches, SoftwareMetadata launchingSoftware, List<string> dependenciesToRemove)
        {
            var productId = launchingSoftware.ProductId;
            var removedCount = 0;
            var productDirectory = Path.Combine(localappdataCacheDirectory, productId);
            if (!fileSystem.Directory.Exists(productDirectory))
            {
                this.log.Debug(productDirectory + " does not exist, no need for cache cleaning");
                return removedCount;
            }

            // Maps each version directory path to its last path segment, which is read as the
            // version number.
            var versionsOnDisk = fileSystem.Directory.GetDirectories(productDirectory).ToDictionary(x => x, x => x.Split(Path.DirectorySeparatorChar).Last());

            // Group launches by version.
            var launches = productLaunches.GroupBy(x => x.Version).ToDictionary(x => x.Key, x => x.ToList());

            foreach (var versionOnDisk in versionsOnDisk)
            {
                try
                {
                    var diskVersion = new Version(versionOnDisk.Value);
                    // Newer or equal versions are kept, and protect the dependencies of their last
                    // launch below. A directory name that is not a version throws and is only
                    // logged by the catch below.
                    var isOlder = diskVersion.CompareTo(launchingSoftware.Version) < 0;
                    if (!isOlder && !launches.ContainsKey(versionOnDisk.Value))
                    {
                        continue; // Future or same version. Safe
                    }

                    if (!launches.ContainsKey(versionOnDisk.Value))
                    {
                        this.log.Error("Found a directory for " + productId + ": " + versionOnDisk.Value + ", but no record of it being launched");
                        if (Remove(versionOnDisk.Key))
                        {
                            removedCount++;
                        }

                        continue;
                    }

                    // A version is kept while any of its launches is less than three months old.
                    // Only its newest launch's dependencies are then protected.
                    if (isOlder && ShouldBeRemoved(launches[versionOnDisk.Value]))
                    {
                        if (Remove(versionOnDisk.Key))
                        {
                            removedCount++;
                        }
                    }
                    else
                    {
                        // This version has been launched within allowed time frames. Version might have dependencies
                        foreach (var dependency in GetDependenciesForLastLaunch(launches[versionOnDisk.Value]))
                        {
                            dependenciesToRemove.Remove(dependency);
                        }
                    }
                }
                catch (Exception)
                {
                    this.log.Error("Error when trying to delete directory " + versionOnDisk.Key + ".");
                }
            }

            return removedCount;
        }

        int RemoveDependencies(IReadOnlyCollection<string> dependencies)
        {
            var removedCount = 0;
            var split = new[] { "@" };
            foreach (var dependency in dependencies)
            {
                // Expects "name@version". An entry without "@" throws an index error, which ends
                // the whole cleanup through Clean's catch.
                var splitDependencyId = dependency.Split(split, StringSplitOptions.None); // [0] = name of dependency, [1] = version of dependency

                // So far we have the dependency ids on the form "SOMETHING@X.X.X.X" where 'SOMETHING' can be eg. '7Zip', 'IDS7'. 
                // These must match the product id in the server. We use them as location on disk as well
                var pathToRemove = Path.Combine(localappdataCacheDirectory, splitDependencyId[0], splitDependencyId[1]);
                if (Remove(pathToRemove))
                {
                    removedCount++;
                }
            }

            return removedCount;
        }

        /// <summary>
        /// Returns true only when a directory existed and was deleted; failures are logged, not
        /// thrown.
        /// </summary>
        bool Remove(string path)
        {
            try
            {
                if (fileSystem.Directory.Exists(path))
                {
                    this.log.Debug("Directory " + path + " is up for removal");
                    fileSystem.Directory.Delete(path, true);
                    return true;
                }

                return false;
            }
            catch (Exception e)
            {
                this.log.Error($"Could not delete {path}: {e}");
                return false;
            }
        }

        static bool ShouldBeRemoved(IReadOnlyCollection<LaunchEntry> entries)
        {
            if (!entries.Any(x => x.TimeStamp > DateTime.Now.AddMonths(-3)))
            {
                // If not launched in the last three months, there is no need to keep it saved
                return true;
            }

            return false;
        }

        static IReadOnlyCollection<string> GetDependenciesForLastLaunch(IReadOnlyCollection<LaunchEntry> entries)
        {
            // Find latest
            var lastTimeStamp = entries.Max(x => x.TimeStamp);
            // When several entries share the latest timestamp, the first one is used.
            return GetDependencies(entries.First(x => x.TimeStamp == lastTimeStamp));
        }

        static IReadOnlyCollection<string> GetDependencies(LaunchEntry e)
        {
            // An empty string gives no dependencies.
            return e.Dependencies.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
