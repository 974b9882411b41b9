/*
 * Adapts LauncherForm to IUICallbacks, so launch code can report status, download progress, errors
 * and success without touching the form directly. Status and error calls are forwarded to the
 * form's own methods. Download progress goes through a Progress<float> that forwards each value to
 * SetDownloadProgress.
 */
using Zenvonix.Deployment.Launcher.Infrastructure;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenvonix.Deployment.Launcher
{
    internal class UICallbacks : IUICallbacks
    {
        private readonly LauncherForm form;
        private readonly IProgress<float> onDownloadProgress;

        public UICallbacks(LauncherForm form)
        {
            this.form = form;
            // Progress<T> posts each report to the synchronization context that was current when
            // it was constructed, not on the reporting thread.
            this.onDownloadProgress = new Progress<float>(p => this.form.SetDownloadProgress(p));
        }

        public IProgress<float> OnDownloadProgress => this.onDownloadProgress;

        /// <summary>
        /// Calls on a disposed form are skipped.
        /// </summary>
        public void Hide()
        {
            if (form.IsDisposed)
            {
                return;
            }

            form.Hide();
        }

        public async Task OnError(bool isPermanent, bool redownloadOnRetry, string message, IReadOnlyCollection<string> logs)
        {
            await form.OnError(isPermanent, redownloadOnRetry, message, logs);
        }

        public void SetStatusDownloading()
        {
            form?.SetLauncherStatus(LauncherForm.LauncherStatus.Downloading);
        }

        public void SetStatusExtracting()
        {
            form?.SetLauncherStatus(LauncherForm.LauncherStatus.Extracting);
        }

        public void SetStatusVerifying()
        {
            form?.SetLauncherStatus(LauncherForm.LauncherStatus.Verifying);
        }

        public async Task SuccessfulLaunch()
        {
            await form.OnSuccess();
        }
    }
}
