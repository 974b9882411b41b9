/*
 * End-to-end launch tests. A LocalServer serves the published Client and Tools packages, and
 * LaunchManager is built from a zenvonix: URI with real HTTP, file system, zip and process
 * helpers. The UI events recorded by FakeUICallbacks are compared with the expected sequence,
 * alongside the arguments the stub product writes, the launch log, the cache folders and the
 * server's request list. ZENVONIX_CERT_CN names the dev signer so that the published software is
 * accepted, and XDG_DATA_HOME moves the cache into a fresh folder for each test.
 */
using System;
using System.IO;
using Directory = System.IO.Directory;
using File = System.IO.File;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Zenvonix.Deployment.Launcher;

namespace Zenvonix.Tests
{
    public class LaunchManagerTests : IDisposable
    {
        readonly string dataHome = Published.NewFolder();
        readonly FakeUICallbacks ui = new FakeUICallbacks();
        /// <summary>
        /// Shared by every launch in a test unless a launch passes its own; it is disposed with the
        /// test.
        /// </summary>
        readonly ProcessHelper processHelper = new ProcessHelper();

        public LaunchManagerTests()
        {
            Environment.SetEnvironmentVariable("ZENVONIX_CERT_CN", Published.DevSubject);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ZENVONIX_CERT_CN", null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            processHelper.Dispose();
        }

        string Cached(string product) => Path.Combine(dataHome, "Zenvonix", "Software", product, "1.0.0.0");

        LaunchManager Create(Uri server, string extraQuery = "", ProcessHelper otherProcessHelper = null)
        {
            // The app URL is the server's app path and software comes from the server root;
            // extraQuery appends further pairs, e.g. &lang=en.
            Assert.True(Arguments.TryParseArgs(new[] { $"zenvonix:?url={server}app&softwareUrl={server}&productId=Client{extraQuery}" }, out var arguments, out _));
            var log = TestLog.Create();
            return LaunchManager.Create(new Deployment.Launcher.HttpClient(log), new FileSystem(), new ZipFactory(), otherProcessHelper ?? processHelper, ui, log, arguments);
        }

        string StartedArguments()
        {
            var file = Path.Combine(Cached("Client"), "..", "arguments.txt");
            // The stub writes the file from its own process, so this polls for up to 100 × 100 ms,
            // about ten seconds.
            for (var i = 0; i < 100 && !File.Exists(file); i++)
            {
                Thread.Sleep(100);
            }
            // Extra wait so that the stub has finished writing before the file is read.
            Thread.Sleep(200);
            return File.ReadAllText(file);
        }

        [Fact]
        public async Task FirstLaunch_DownloadsVerifiesStartsAndRecords()
        {
            using (var server = new LocalServer(Published.DevSigned))
            {
                await Create(server.Url, "&lang=en").Launch(false, false);

                // Two download-and-extract rounds, one for Client and one for its Tools
                // dependency, then a single verification.
                Assert.Equal(new[] { "Downloading", "Extracting", "Downloading", "Extracting", "Verifying", "Success" }, ui.Events);
                // The pair lang=en, which the launcher does not consume, reaches the product after
                // /urlquery, following the /url value.
                Assert.Equal(new[] { "/url", $"{server.Url}app", "/urlquery", "lang=en" }, StartedArguments().Split('\n').Take(4).Select(x => x.Trim()));
                Assert.True(File.Exists(Path.Combine(Cached("Tools"), "tools.txt")));
                var entry = new LaunchLog(new FileSystem(), TestLog.Create()).GetStatistics().Single();
                Assert.Equal(("Client", "1.0.0.0", "Tools@1.0.0.0"), (entry.ProductId, entry.Version, entry.Dependencies));
            }
        }

        [Fact]
        public async Task Launch_PassesAnExplicitUrlQueryEndingInABackslash()
        {
            using (var server = new LocalServer(Published.DevSigned))
            {
                await Create(server.Url, @"&urlQuery=C:\folder\").Launch(false, false);
                // Skip(2) passes over the /url pair; the value that ends in a backslash must
                // arrive unchanged as its own line.
                Assert.Equal(new[] { "/urlquery", @"C:\folder\" }, StartedArguments().Split('\n').Skip(2).Take(2).Select(x => x.Trim()));
            }
        }

        [Fact]
        public async Task Launch_FromTheCacheAndAfterAChangedFile()
        {
            using (var server = new LocalServer(Published.DevSigned))
            {
                await Create(server.Url).Launch(false, false);
                ui.Events.Clear();
                server.Requests.Clear();

                await Create(server.Url).Launch(false, false);
                // The second launch reuses the cached folders: it only verifies and requests no
                // .zip.
                Assert.Equal(new[] { "Verifying", "Success" }, ui.Events);
                Assert.DoesNotContain(server.Requests, x => x.EndsWith(".zip"));

                File.AppendAllText(Path.Combine(Cached("Tools"), "tools.txt"), "changed");
                ui.Events.Clear();
                var launcher = Create(server.Url);
                await launcher.Launch(false, false);
                // After tools.txt changes, verification fails with a checksum mismatch, and the
                // error asks for a redownload on retry.
                Assert.Equal(new[] { "Verifying", "Error: " + ErrorCodes.GetMessage(ErrorCode.CheckSumsClientServerMismatch) }, ui.Events);
                Assert.True(ui.LastErrorRedownloads);

                ui.Events.Clear();
                // Retrying with that redownload flag fetches and unpacks both packages again.
                await launcher.Launch(true, ui.LastErrorRedownloads);
                Assert.Equal(new[] { "Downloading", "Extracting", "Downloading", "Extracting", "Verifying", "Success" }, ui.Events);
            }
        }

        [Fact]
        public async Task Launch_WithABadZipSignatureUnpacksNothing()
        {
            var folder = Published.CopyOfDevSigned();
            var zip = Path.Combine(folder, "Client", "1.0.0.0.zip");
            // One appended byte makes the zip differ from what was signed.
            File.WriteAllBytes(zip, File.ReadAllBytes(zip).Concat(new byte[] { 0 }).ToArray());
            using (var server = new LocalServer(folder))
            {
                await Create(server.Url).Launch(false, false);
            }

            Assert.Equal("Error: " + ErrorCodes.GetMessage(ErrorCode.CouldNotDownloadRequiredSoftware), ui.Events.Last());
            // Nothing from the refused zip may reach the cache.
            Assert.False(Directory.Exists(Cached("Client")));
        }

        [Fact]
        public async Task Launch_ErrorsOfTheServer()
        {
            using (var server = new LocalServer(Published.NewFolder()))
            {
                // The folder is empty, so every request gets a 404.
                await Create(server.Url).Launch(false, false);
                Assert.Equal("Error: " + ErrorCodes.GetMessage(ErrorCode.SoftwareServerOtherError), ui.Events.Last());
            }

            // Disposed before use, so its port no longer accepts connections.
            var unreachable = new LocalServer(Published.NewFolder());
            unreachable.Dispose();
            await Create(unreachable.Url).Launch(false, false);
            Assert.Equal("Error: " + ErrorCodes.GetMessage(ErrorCode.SoftwareServerUnreachable), ui.Events.Last());

            using (var server = new LocalServer(Published.DevSigned))
            using (var secondLauncher = new ProcessHelper())
            {
                ui.Events.Clear();
                // Going through a second ProcessHelper while the field's instance is still alive,
                // the launch reports success at once and requests nothing from the server.
                await Create(server.Url, "", secondLauncher).Launch(false, false);
                Assert.Equal(new[] { "Success" }, ui.Events);
                Assert.Empty(server.Requests);
            }

            var noCarrier = Published.CopyOfDevSigned();
            File.Delete(Path.Combine(noCarrier, "signatureCarrier.exe"));
            using (var server = new LocalServer(noCarrier))
            {
                await Create(server.Url).Launch(false, false);
                Assert.Equal("Error: " + ErrorCodes.GetMessage(ErrorCode.CouldNotVerifySoftwareServer), ui.Events.Last());
            }
        }

        [Fact]
        public async Task Launch_PurgesTheCacheOnTheFirstTryOnly()
        {
            var stale = Directory.CreateDirectory(Path.Combine(dataHome, "Zenvonix", "Software", "Stale", "1.0.0.0")).FullName;
            using (var server = new LocalServer(Published.DevSigned))
            {
                var launcher = Create(server.Url, "&purgeCache=true");
                // Launching with true as the first argument leaves purgeCache unapplied; only the
                // launch with false removes the stale folder.
                await launcher.Launch(true, false);
                Assert.True(Directory.Exists(stale));

                await launcher.Launch(false, false);
                Assert.False(Directory.Exists(stale));
                Assert.Equal("Success", ui.Events.Last());
            }
        }
    }
}
