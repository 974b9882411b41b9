/*
 * Provides a borderless form whose whole appearance comes from a bitmap pushed through Win32
 * UpdateLayeredWindow instead of normal WinForms painting. SetBackgroundBitmap stores the image
 * and resizes the form to it. UpdateLayeredWindow copies that image, lets PaintLayered subscribers
 * draw inside the padding, then selects it into a memory DC and sends it to the screen at the
 * form's position. It repushes the image on every invalidation. WndProc makes the window draggable
 * when Moveable is set, and otherwise stops clicks from activating it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Zenvonix.Deployment.Launcher
{
    public class LayeredForm : Form
    {
        /// <summary>
        /// Kept as the master image. Each push paints on a copy, so PaintLayered output never
        /// builds up on it.
        /// </summary>
        private Bitmap backgroundBitmap;
        private bool moveable;

        public LayeredForm()
        {
            ControlBox = false;
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "LayeredForm";
            ShowIcon = false;
            ShowInTaskbar = false;
        }

        public void SetBackgroundBitmap(Bitmap bitmap, Padding padding)
        {
            backgroundBitmap = bitmap;
            Padding = padding;
            Size = bitmap.Size;
            if (Visible)
            {
                UpdateLayeredWindow();
            }
        }

        public bool Moveable
        {
            get => moveable;
            set => moveable = value;
        }

        public event PaintEventHandler PaintLayered;

        /// <summary>
        /// The layered extended style is what lets UpdateLayeredWindow supply the window's pixels.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                const int WS_EX_LAYERED = 0x80000;
                cp.ExStyle |= WS_EX_LAYERED;
                return cp;
            }
        }

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        protected override void OnInvalidated(InvalidateEventArgs e)
        {
            base.OnInvalidated(e);
            UpdateLayeredWindow();
        }

        protected virtual void OnPaintLayered(PaintEventArgs e)
        {
            PaintLayered?.Invoke(this, e);
        }

        /// <summary>
        /// When moveable, every hit test reports the caption, so dragging anywhere moves the
        /// window. When not, mouse clicks do not activate it.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (moveable)
            {
                const int WM_NCHITTEST = 0x84;
                const int HTCAPTION = 0x2;
                if (m.Msg == WM_NCHITTEST)
                {
                    m.Result = new IntPtr(HTCAPTION);
                    return;
                }
            }
            else
            {
                const int WM_MOUSEACTIVATE = 0x21;
                const int MA_NOACTIVATE = 0x3;
                if (m.Msg == WM_MOUSEACTIVATE)
                {
                    m.Result = new IntPtr(MA_NOACTIVATE);
                    return;
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Returns without pushing anything until a background bitmap has been set.
        /// </summary>
        private void UpdateLayeredWindow()
        {
            if (backgroundBitmap == null)
            {
                return;
            }
            using var bitmap = new Bitmap(backgroundBitmap);
            var g = Graphics.FromImage(bitmap);
            // Padding shifts and clips the PaintLayered drawing area. Example: with padding 10 on
            // all sides, a 300×120 bitmap gives subscribers a 280×100 area starting at (10,10).
            g.TranslateTransform(Padding.Left, Padding.Top);

            Rectangle drawingRect = new Rectangle(0, 0, bitmap.Width - Padding.Horizontal, bitmap.Height - Padding.Vertical);
            g.SetClip(drawingRect);

            using PaintEventArgs paintEventArgs = new PaintEventArgs(g, drawingRect);
            OnPaintLayered(paintEventArgs);
            g.Dispose();

            IntPtr hBitmap = IntPtr.Zero;
            IntPtr oldBitmap = IntPtr.Zero;
            IntPtr screenDc = User32.GetDC(IntPtr.Zero);
            IntPtr memDc = Gdi32.CreateCompatibleDC(screenDc);
            try
            {
                // An ARGB of 0 makes the fully transparent background color of the GDI bitmap.
                hBitmap = bitmap.GetHbitmap(Color.FromArgb(0));
                oldBitmap = Gdi32.SelectObject(memDc, hBitmap);

                SIZE size = new SIZE(bitmap.Width, bitmap.Height);
                POINT pointSource = new POINT(0, 0);
                // The window's current screen position is passed, so each push redraws it in
                // place.
                POINT topPos = new POINT(Left, Top);
                BLENDFUNCTION blend = new BLENDFUNCTION();
                blend.BlendOp = Gdi32.AC_SRC_OVER;
                blend.BlendFlags = Gdi32.AC_SRC_OVER;
                blend.SourceConstantAlpha = 255;
                blend.AlphaFormat = Gdi32.AC_SRC_ALPHA;

                User32.UpdateLayeredWindow(Handle, screenDc, ref topPos, ref size, memDc, ref pointSource, 0, ref blend, Gdi32.ULW_ALPHA);
            }
            catch (Exception)
            {
                // A failed push is dropped quietly; the finally block still releases the GDI
                // handles.
                return;
            }
            finally
            {
                User32.ReleaseDC(IntPtr.Zero, screenDc);

                if (hBitmap != IntPtr.Zero)
                {
                    // The original bitmap is selected back into the DC before the new one is
                    // deleted, so GDI never deletes an object that a DC still holds.
                    Gdi32.SelectObject(memDc, oldBitmap);
                    Gdi32.DeleteObject(hBitmap);
                }

                Gdi32.DeleteDC(memDc);
            }
        }
    }
}
