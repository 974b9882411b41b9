/*
 * Shows launch progress in a borderless layered window. LaunchManager is wired in through Init and
 * reaches the form through UICallbacks, which calls SetLauncherStatus, SetDownloadProgress,
 * OnError and OnSuccess. All three statuses feed one bar: the download fills it from 0.1 to 0.7,
 * extraction creeps up from 0.7 on a one-second timer, and verifying sets it to 1. Each change
 * marks the form as having a reason to be visible, then redraws it by painting the text and the
 * bar onto the background image and handing that image to LayeredForm. Load starts the launch, and
 * Retry in the error dialog starts it again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Zenvonix.Deployment.Launcher
{
    [DesignerCategory("Code")]
    class LauncherForm : LayeredForm
    {
        public enum LauncherStatus
        {
            Downloading,
            Extracting,
            Verifying
        }

        private LaunchManager launcher;
        /// <summary>
        /// -1 means nothing has been drawn for the download yet, so the first report always passes
        /// the redraw check in SetDownloadProgress.
        /// </summary>
        private float lastReportedProgress = -1;

        private readonly ProgressBar progressBar;
        private Font infoTextFont;
        private string launcherInfoText = "";
        /// <summary>
        /// Non-null only while extraction animates; StartExtractingTimer uses it to avoid starting
        /// a second timer.
        /// </summary>
        private Timer extractingTimer;
        private int extractingProgress;
        /// <summary>
        /// Set only by BringWindowToFrontIfNeeded. Until then UpdateScreen draws nothing, so a
        /// launch that never reports status stays blank.
        /// </summary>
        private bool hasReasonToBeVisible;

        public LauncherForm()
        {
            InitializeComponent();

            // Bounds are in background-image pixels, matching the text position used in
            // UpdateScreen.
            progressBar = new ProgressBar(new Rectangle(38, 108, 222, 3));
            infoTextFont = new Font("Segoe UI", 9, FontStyle.Regular, GraphicsUnit.Point, 0);
        }

        public void Init(LaunchManager launcher)
        {
            this.launcher = launcher;
        }

        /// <summary>
        /// Values outside the enum return early, without showing or redrawing the form.
        /// </summary>
        internal void SetLauncherStatus(LauncherStatus status)
        {
            switch (status)
            {
                case LauncherStatus.Downloading:
                    // The bar only moves forward unless forced. Forcing lets a retried download
                    // pull it back from a later stage to 0.1, and resetting lastReportedProgress
                    // makes the first new report redraw.
                    progressBar.SetProgress(0.1f, true);
                    lastReportedProgress = -1;
                    launcherInfoText = Resources.Downloading;
                    break;

                case LauncherStatus.Extracting:
                    progressBar.SetProgress(0.7f);
                    launcherInfoText = Resources.Extracting;
                    // A second Extracting status leaves any running timer alone.
                    StartExtractingTimer();
                    break;

                case LauncherStatus.Verifying:
                    progressBar.SetProgress(1f);
                    launcherInfoText = Resources.Verifying;
                    break;

                default:
                    return;
            }

            BringWindowToFrontIfNeeded();
            UpdateScreen();
        }

        private void StartExtractingTimer()
        {
            if (extractingTimer != null)
            {
                return;
            }

            extractingProgress = 0;
            extractingTimer = new Timer { Interval = 1000 };
            extractingTimer.Tick += ExtractingTimerOnTick;
            extractingTimer.Start();
        }

        private void ExtractingTimerOnTick(object sender, EventArgs e)
        {
            if (IsDisposed || extractingTimer == null)
            {
                return;
            }
            // The tick that finds the counter at 15 releases the timer but still advances once
            // more, so 16 ticks run in total.
            if (extractingProgress == 15)
            {
                extractingTimer.Stop();
                extractingTimer.Dispose();
                extractingTimer = null;
            }
            extractingProgress++;
            // Example: on the fifth tick the bar target is 0.7 + 5 × 0.02 = 0.8.
            progressBar.SetProgress(0.7f + (extractingProgress * 0.02f));
            BringWindowToFrontIfNeeded();
            UpdateScreen();
        }

        /// <summary>
        /// The font and any running timer belong to this form and are released with it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                infoTextFont.Dispose();
                extractingTimer?.Dispose();
            }
            base.Dispose(disposing);
        }

        public void SetDownloadProgress(float progressPercentage)
        {
            if (IsDisposed)
            {
                return;
            }

            // Maps download progress 0..1 onto bar range 0.1..0.7; for example, 0.5 gives 0.1 +
            // 0.3 = 0.4.
            progressBar.SetProgress(0.1f + (progressPercentage * 0.6f));
            // Redraws only when progress has risen more than 0.02 since the last redraw, or on
            // first reaching 1. Example: after 0.30, a report of 0.31 updates the bar's value
            // silently, and 0.33 redraws it.
            if (((progressPercentage - lastReportedProgress) > 0.02) || (progressPercentage == 1f && lastReportedProgress != 1f))
            {
                lastReportedProgress = progressPercentage;
                BringWindowToFrontIfNeeded();
                UpdateScreen();
            }
        }

        /// <summary>
        /// A permanent error shows an OK-only dialog and closes the form. Otherwise the dialog
        /// offers Retry, which reruns the launch as a retry, or Cancel, which closes.
        /// </summary>
        public async Task OnError(bool isPermanent, bool redownloadOnRetry, string message, IReadOnlyCollection<string> logs)
        {
            BringWindowToFrontIfNeeded();
            using (var errorMessageForm = new ErrorMessageForm())
            {
                if (isPermanent)
                {
                    // show error and close program
                    errorMessageForm.ShowDialog(message, logs, MessageBoxButtons.OK);
                    Close();
                    return;
                }

                var fullMessage = message + Environment.NewLine + Environment.NewLine + Resources.ContactAdministrator;
                if (errorMessageForm.ShowDialog(fullMessage, logs, MessageBoxButtons.RetryCancel) == DialogResult.Retry)
                {
                    // The error dialog is disposed only after the retried launch finishes.
                    await Launch(true, redownloadOnRetry);
                }
                else
                {
                    Close();
                }
            }
        }

        public Task OnSuccess()
        {
            Close();
            return Task.CompletedTask;
        }

        /// <summary>
        /// LayeredForm shows without activation, so activation happens here each time the form
        /// becomes visible.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible)
            {
                Activate();
            }
        }

        private async void LauncherForm_Load(object sender, EventArgs e)
        {
            await Launch();
        }

        /// <summary>
        /// Init must run before Load, or this throws.
        /// </summary>
        private async Task Launch(bool isRetry = false, bool redownloadOnRetry = false)
        {
            if (launcher == null)
            {
                throw new InvalidOperationException("Form was loaded without Init() being called");
            }
            await launcher.Launch(isRetry, redownloadOnRetry);
        }

        private void timer_Tick(object sender, EventArgs eventArgs)
        {
            if (IsHandleCreated)
            {
                UpdateScreen();
            }
        }

        /// <summary>
        /// Starts hidden, topmost and out of the taskbar; Load kicks off the launch.
        /// </summary>
        private void InitializeComponent()
        {
            this.StartPosition = FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.Visible = false;
            this.ShowInTaskbar = false;
            this.Load += LauncherForm_Load;
        }

        /// <summary>
        /// Skips the redraw when there is no launcher, no reason to be visible, no bar change, or
        /// the form is disposed. A text change alone does not pass the bar-change check, which is
        /// why the status cases also set the bar.
        /// </summary>
        private void UpdateScreen()
        {
            if (launcher == null)
            {
                return;
            }
            if (!hasReasonToBeVisible)
            {
                return;
            }
            if (!progressBar.RedrawNeeded)
            {
                return;
            }
            if (IsDisposed)
            {
                return;
            }
            Show();

            var background = Resources.Background;
            using (var graphics = Graphics.FromImage(background))
            {
                TextRenderer.DrawText(
                    graphics,
                    launcherInfoText,
                    infoTextFont,
                    new Point(35, 87),
                    Color.White);

                // Draw clears the bar's redraw flag, so the next UpdateScreen skips until the
                // progress changes again.
                progressBar.Draw(graphics);
            }
            // Size follows the bitmap, and the layered window is pushed only while the form is
            // visible.
            SetBackgroundBitmap(background, new Padding(0));
        }

        /// <summary>
        /// Records that the form has something to show. A hidden or non-normal window is shown
        /// minimized and then restored, so it comes back in the Normal state.
        /// </summary>
        private void BringWindowToFrontIfNeeded()
        {
            if (IsDisposed)
            {
                return;
            }
            hasReasonToBeVisible = true;
            if (WindowState != FormWindowState.Normal || !Visible)
            {
                WindowState = FormWindowState.Minimized;
                Show();
                WindowState = FormWindowState.Normal;
            }
        }
    }
}
