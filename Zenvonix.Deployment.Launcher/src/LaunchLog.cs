using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Zenvonix.Deployment.Launcher
{
    /// <summary>
    /// One recorded launch. Version is the name of the version folder that was started.
    /// </summary>
    public class LaunchEntry
    {
        public string ProductId { get; init; }

        public string Version { get; init; }

        public DateTime TimeStamp { get; init; }

        /// <summary>
        /// The dependencies started with it, as "Id@1.2.3.4" joined by commas.
        /// </summary>
        public string Dependencies { get; init; } = "";
    }

    /// <summary>
    /// Every launch, one JSON line each, in a file under the user's local app data.
    /// </summary>
    public class LaunchLog
    {
        private readonly IFileSystem fileSystem;
        private readonly ILogger log;

        public LaunchLog(IFileSystem fileSystem, ILogger log)
        {
            this.fileSystem = fileSystem;
            this.log = log.ForContext<LaunchLog>();
        }

        private static string Directory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvonix", "Launcher");

        private static string FilePath => Path.Combine(Directory, "launches.log");

        public void Record(SoftwareMetadata software, IEnumerable<SoftwareMetadata> dependencies)
        {
            var entry = new LaunchEntry
            {
                ProductId = software.ProductId,
                Version = software.Version.ToString(4),
                TimeStamp = DateTime.Now,
                Dependencies = string.Join(",", dependencies.Select(x => $"{x.ProductId}@{x.Version.ToString(4)}"))
            };
            fileSystem.Directory.CreateDirectory(Directory);
            fileSystem.File.AppendLine(FilePath, JsonSerializer.Serialize(entry));
            log.Debug($"Recorded the launch of {software} in {FilePath}");
        }

        public IReadOnlyCollection<LaunchEntry> GetStatistics()
        {
            if (!fileSystem.File.Exists(FilePath))
            {
                return new LaunchEntry[0];
            }

            return fileSystem.File.ReadAllText(FilePath)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => JsonSerializer.Deserialize<LaunchEntry>(line))
                .ToList();
        }
    }
}
