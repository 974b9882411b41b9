using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenvonix.Deployment.Launcher
{
    /// <summary>
    /// What the launch tells the window: its stages, the download's progress, and how it ended.
    /// </summary>
    public interface IUICallbacks
    {
        IProgress<float> OnDownloadProgress { get; }

        void SetStatusDownloading();

        void SetStatusExtracting();

        void SetStatusVerifying();

        /// <summary>
        /// Shows the error; a retry the user asks for runs before this completes.
        /// </summary>
        Task OnError(bool isPermanent, bool redownloadOnRetry, string message, IReadOnlyCollection<string> logs);

        /// <summary>
        /// Ends the launcher's window.
        /// </summary>
        Task SuccessfulLaunch();
    }
}
