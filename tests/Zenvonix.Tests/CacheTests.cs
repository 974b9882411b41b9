/*
 * Tests the launcher's cache cleaning and its directory move in a throwaway data folder that
 * XDG_DATA_HOME points the launcher to. Launched fakes past launches by creating version folders
 * and appending serialized LaunchEntry lines to launches.log. Each cache test then builds a Cache
 * over the real file system and checks which version folders Clean leaves behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;
using Zenvonix.Deployment.Launcher;
using Directory = System.IO.Directory;
using File = System.IO.File;

namespace Zenvonix.Tests
{
    public class CacheTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own empty data folder.
        /// </summary>
        readonly string dataHome = Published.NewFolder();

        public CacheTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        }

        public void Dispose()
        {
            // Cleared so that tests run later do not inherit this folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        }

        string Folder(string product, string version) => Path.Combine(dataHome, "Zenvonix", "Software", product, version);

        /// <summary>
        /// Makes the product folder and a Tools folder of the same version, and logs one launch
        /// monthsAgo months back as a single JSON line; the dependency text is only recorded in
        /// that log entry.
        /// </summary>
        void Launched(string version, string dependency, int monthsAgo, string product = "Client")
        {
            Directory.CreateDirectory(Folder(product, version));
            Directory.CreateDirectory(Folder("Tools", version));
            var entry = new LaunchEntry { ProductId = product, Version = version, TimeStamp = DateTime.Now.AddMonths(-monthsAgo), Dependencies = dependency };
            Directory.CreateDirectory(Path.Combine(dataHome, "Zenvonix", "Launcher"));
            File.AppendAllLines(Path.Combine(dataHome, "Zenvonix", "Launcher", "launches.log"), new[] { JsonSerializer.Serialize(entry) });
        }

        [Fact]
        public void Clean_RemovesOldVersionsAndUnusedDependencies()
        {
            Launched("1.0.0.0", "Tools@1.0.0.0", 4);
            Launched("1.5.0.0", "Tools@1.5.0.0", 1);
            Launched("2.0.0.0", "Tools@2.0.0.0", 0);
            Directory.CreateDirectory(Folder("Client", "0.9.0.0"));
            Directory.CreateDirectory(Folder("Client", "3.0.0.0"));
            var log = TestLog.Create();
            var cache = new Cache(new FileSystem(), new LaunchLog(new FileSystem(), log), log);

            Assert.Equal(3, cache.Clean(new SoftwareMetadata { ProductId = "Client", Version = new Version(2, 0, 0, 0) }));

            var kept = new[] { "1.5.0.0", "2.0.0.0", "3.0.0.0" };
            Assert.Equal(kept, Directory.GetDirectories(Path.Combine(dataHome, "Zenvonix", "Software", "Client")).Select(Path.GetFileName).OrderBy(x => x));
            Assert.Equal(kept.Take(2), Directory.GetDirectories(Path.Combine(dataHome, "Zenvonix", "Software", "Tools")).Select(Path.GetFileName).OrderBy(x => x));
        }

        [Fact]
        public void Clean_KeepsTheDependenciesOfOtherProducts()
        {
            Launched("1.0.0.0", "Tools@1.0.0.0", 4);
            Launched("2.0.0.0", "Tools@2.0.0.0", 0);
            Launched("1.0.0.0", "Tools@1.0.0.0", 0, "Viewer");
            var log = TestLog.Create();
            var cache = new Cache(new FileSystem(), new LaunchLog(new FileSystem(), log), log);

            Assert.Equal(1, cache.Clean(new SoftwareMetadata { ProductId = "Client", Version = new Version(2, 0, 0, 0) }));
            Assert.True(Directory.Exists(Folder("Tools", "1.0.0.0")));
        }

        [Fact]
        public void DirectoryMove_WithAndWithoutOverwrite()
        {
            var directory = new Deployment.Launcher.Directory();
            var source = Directory.CreateDirectory(Path.Combine(dataHome, "source")).FullName;
            var target = Path.Combine(dataHome, "new", "target");
            // The target's parent folder "new" does not exist yet, so the move has to create it.
            directory.Move(source, target, false);
            Assert.True(Directory.Exists(target) && !Directory.Exists(source));

            Directory.CreateDirectory(source);
            // The target now exists, so a move without overwrite must throw, while a move with
            // overwrite puts the source's contents into it.
            Assert.Throws<IOException>(() => directory.Move(source, target, false));
            File.WriteAllText(Path.Combine(source, "a.txt"), "a");
            directory.Move(source, target, true);
            Assert.True(File.Exists(Path.Combine(target, "a.txt")));
        }
    }
}
