/*
 * Shared test fixtures. Published builds the signed software folders once per test process by
 * running stubs/publish.sh, and it also hands out fresh temporary folders. LocalServer serves such
 * a folder over HTTP on loopback and records each path that is requested. FakeUICallbacks records
 * a launch's status calls as strings, and TestLog supplies a LogAdapter. A test publishes or
 * copies a folder, serves it, and then asserts on the recorded events and requests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Directory = System.IO.Directory;
using File = System.IO.File;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;
using Zenvonix.Deployment.Launcher;

// The tests share environment variables (ZENVONIX_CERT_CN, XDG_DATA_HOME), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenvonix.Tests
{
    /// <summary>
    /// Software folders published once per run by stubs/publish.sh, and temporary folders.
    /// </summary>
    static class Published
    {
        /// <summary>
        /// One root per process under the system temp folder; NewFolder and both published folders
        /// lie inside it.
        /// </summary>
        static readonly string root = Path.Combine(Path.GetTempPath(), "zenvonix-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Lazy, so the shell script runs only on first use and at most once per process.
        /// </summary>
        static readonly Lazy<string> devSigned = new Lazy<string>(() => Publish("dev", "/CN=Dev Code Signing"));
        static readonly Lazy<string> otherSigned = new Lazy<string>(() => Publish("other", "/CN=Other Signer"));

        public const string DevSubject = "CN=Dev Code Signing";

        /// <summary>
        /// Client and Tools 1.0.0.0 signed with the "CN=Dev Code Signing" certificate.
        /// </summary>
        public static string DevSigned => devSigned.Value;

        public static string OtherSigned => otherSigned.Value;

        /// <summary>
        /// Reading DevSigned first makes sure the dev publish has run; its certificate folder is
        /// named after the published folder, dev.
        /// </summary>
        public static string DevCertificateFile => Path.Combine(CertificateFolder(Path.GetFileName(DevSigned)), "cert.cer");

        /// <summary>
        /// Lies outside the per-process root, so the same folder is found again by later runs.
        /// </summary>
        static string CertificateFolder(string name) => Path.Combine(Path.GetTempPath(), "zenvonix-tests-cert-" + name);

        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(root, Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// A copy of the dev-signed folder that a test may change.
        /// </summary>
        public static string CopyOfDevSigned()
        {
            var copy = NewFolder();
            foreach (var file in Directory.GetFiles(DevSigned, "*", SearchOption.AllDirectories))
            {
                // Cutting off the DevSigned prefix leaves the relative path, e.g.
                // DevSigned/Client/1.0.0.0.zip becomes copy/Client/1.0.0.0.zip.
                var target = copy + file.Substring(DevSigned.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return copy;
        }

        static string Publish(string name, string subject)
        {
            var repository = AppContext.BaseDirectory;
            // Walks up from the test binaries' folder until it reaches the folder that holds
            // stubs/publish.sh.
            while (!File.Exists(Path.Combine(repository, "stubs", "publish.sh")))
            {
                repository = Path.GetDirectoryName(repository.TrimEnd(Path.DirectorySeparatorChar));
            }
            var folder = Path.Combine(root, name);
            var start = new ProcessStartInfo("bash", $"\"{Path.Combine(repository, "stubs", "publish.sh")}\" \"{folder}\" 1.0.0.0") { UseShellExecute = false };
            // One certificate a subject per machine, so that the user's trust store does not grow with every run.
            start.EnvironmentVariables["ZENVONIX_DEV_CERT_DIR"] = CertificateFolder(name);
            start.EnvironmentVariables["ZENVONIX_DEV_SUBJECT"] = subject;
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                // A failed publish stops the test here, instead of leaving a half-filled folder
                // for later assertions.
                Assert.Equal(0, process.ExitCode);
            }
            return folder;
        }
    }

    /// <summary>
    /// Serves the files of a folder on 127.0.0.1 and counts the requests for each path.
    /// </summary>
    sealed class LocalServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string folder;

        public LocalServer(string folder)
        {
            this.folder = folder;
            // Binding port 0 lets the OS pick a free port, which is then released for
            // HttpListener, because HttpListener needs a concrete port in its prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
            probe.Stop();
            listener.Prefixes.Add(Url.ToString());
            listener.Start();
            // Requests are handled one at a time on a background task until Dispose closes the
            // listener.
            Task.Run(Serve);
        }

        public Uri Url { get; }

        public List<string> Requests { get; } = new List<string>();

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // GetContextAsync fails once the listener is closed, and that failure ends the
                    // loop.
                    return;
                }
                // Recorded unescaped and without the leading slash, e.g. /Client/1.0.0.0.zip
                // becomes Client/1.0.0.0.zip, which is the form the tests search for.
                var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
                lock (Requests)
                {
                    Requests.Add(path);
                }
                var file = Path.Combine(folder, path);
                if (File.Exists(file))
                {
                    var bytes = File.ReadAllBytes(file);
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    // Any path that is not a file, including a folder, gets an empty 404.
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    /// <summary>
    /// Records what the launch tells the window.
    /// </summary>
    sealed class FakeUICallbacks : IUICallbacks, IProgress<float>
    {
        public List<string> Events { get; } = new List<string>();

        public bool LastErrorRedownloads { get; private set; }

        public IProgress<float> OnDownloadProgress => this;

        /// <summary>
        /// Download progress is accepted and ignored.
        /// </summary>
        public void Report(float value)
        {
        }

        public void SetStatusDownloading() => Events.Add("Downloading");

        public void SetStatusExtracting() => Events.Add("Extracting");

        public void SetStatusVerifying() => Events.Add("Verifying");

        public Task OnError(bool isPermanent, bool redownloadOnRetry, string message, IReadOnlyCollection<string> logs)
        {
            // Every reported error must carry log lines; an empty collection fails the test by
            // throwing inside this callback.
            Assert.NotEmpty(logs);
            LastErrorRedownloads = redownloadOnRetry;
            Events.Add("Error: " + message);
            return Task.CompletedTask;
        }

        public Task SuccessfulLaunch()
        {
            Events.Add("Success");
            return Task.CompletedTask;
        }
    }

    static class TestLog
    {
        public static LogAdapter Create()
        {
            // Debug level with no sink, so log calls are processed and then discarded.
            return new LogAdapter(new Serilog.LoggerConfiguration().MinimumLevel.Debug().CreateLogger());
        }
    }
}
