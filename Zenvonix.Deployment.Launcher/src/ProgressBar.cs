/*
 * Tracks a 0..1 progress value behind a lock and draws it as a filled bar inside fixed bounds.
 * SetProgress moves the value forward and flags a change. RedrawNeeded lets callers skip
 * repainting, and Draw turns the value into a pixel width and clears the flag.
 */
using System;
using System.Drawing;

namespace Zenvonix.Deployment.Launcher
{
    internal class ProgressBar
    {
        private float progress;
        private float value;
        private readonly object lockObj = new object();
        private readonly Rectangle bounds;
        /// <summary>
        /// Starts true so the first Draw always runs.
        /// </summary>
        private bool progressUpdated = true;

        public ProgressBar(Rectangle bounds)
        {
            this.bounds = bounds;
        }

        /// <summary>
        /// Equal or lower values are ignored unless forceSet is true, so late or repeated reports
        /// cannot move the bar backwards.
        /// </summary>
        public void SetProgress(float progress, bool forceSet = false)
        {
            lock (lockObj)
            {
                if (progress <= this.progress && !forceSet)
                {
                    return;
                }

                this.progress = progress;

                progressUpdated = true;
            }
        }

        public bool RedrawNeeded
        {
            get
            {
                lock (lockObj)
                {
                    return progressUpdated;
                }
            }
        }

        /// <summary>
        /// The pixel width is recomputed only when progress changed. Example: bounds 222 wide leave
        /// a 220-pixel interior, and progress 0.4 gives 88 pixels.
        /// </summary>
        public void Draw(Graphics g)
        {
            int scaledValue;
            lock (lockObj)
            {
                if (progressUpdated)
                {
                    progressUpdated = false;
                    var interiorWidth = bounds.Width - 2;
                    value = (float)Math.Round(interiorWidth * progress);
                }

                scaledValue = (int)Math.Round(value);
            }

            DrawProgressBar(g, scaledValue);
        }

        private void DrawProgressBar(Graphics g, int barWidth)
        {
            var progressColor = Color.FromArgb(255, 250, 250, 250);

            using (Brush fill = new SolidBrush(progressColor))
            using (Pen frame = new Pen(progressColor, 1))
            {
                // Inset by one pixel on every side; bounds 3 pixels high leave a 1-pixel-high bar.
                var boundsPlusValue = new Rectangle(bounds.X + 1, bounds.Y + 1, barWidth, bounds.Height - 2);
                DrawBox(g, boundsPlusValue, fill, frame);
            }
        }

        private static void DrawBox(Graphics g, Rectangle bounds, Brush fill, Pen frame)
        {
            // At zero progress nothing is drawn, not even the outline.
            if (bounds.Width == 0)
                return;

            g.FillRectangle(fill, bounds);
            g.DrawRectangle(frame, bounds);
        }
    }
}
