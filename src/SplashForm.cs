/*
 * Shows a borderless, topmost startup window with a title, a status line and a progress bar.
 * UpdateStatus can be called from any thread and moves the update onto the UI thread. The
 * constructor tries the executable's associated icon first, then app.ico beside the executable.
 * OnPaint draws whichever image loaded, or a placeholder glyph.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorleRel
{
    public class SplashForm : Form
    {
        private Label lblTitle;
        private Label lblStatus;
        private ProgressBar prgBar;
        private System.Drawing.Image brandIcon;

        public SplashForm()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Size = new Size(390, 165);
            this.BackColor = Color.FromArgb(13, 17, 23);
            this.TopMost = true;
            // Unlike NoticeForm, this window appears in the taskbar.
            this.ShowInTaskbar = true;
            this.DoubleBuffered = true;

            // Load standard brand icon native to the executable
            try {
                Icon appIcon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
                if (appIcon != null) {
                    this.brandIcon = appIcon.ToBitmap();
                    appIcon.Dispose();
                }
            } catch { }

            // The app.ico file is only a second choice. Image.FromFile keeps the file open for as
            // long as the image exists.
            if (this.brandIcon == null) {
                string p = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico");
                if (System.IO.File.Exists(p)) {
                    try { this.brandIcon = System.Drawing.Image.FromFile(p); } catch { }
                }
            }

            this.lblTitle = new Label() {
                Text = "MidaNex Desktop Bridge",
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(78, 28),
                AutoSize = true
            };

            this.lblStatus = new Label() {
                Text = "กำลังเตรียมความพร้อมของระบบ...",
                Font = new Font("Segoe UI", 9, FontStyle.Regular),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(80, 56),
                Size = new Size(280, 20)
            };

            // Starts at 10 of the default 0–100 range so the bar is not empty when first shown.
            this.prgBar = new ProgressBar() {
                Location = new Point(28, 105),
                Size = new Size(334, 8),
                Style = ProgressBarStyle.Continuous,
                Value = 10
            };

            this.Controls.AddRange(new Control[] { this.lblTitle, this.lblStatus, this.prgBar });
        }

        public void UpdateStatus(string message, int percent)
        {
            // Calls made after disposal or before the window handle exists are dropped, not
            // queued, so early updates are lost.
            if (this.IsDisposed) return;
            
            // Wait until a fully created Win32 window handle exists before allowing invokes
            if (!this.IsHandleCreated) return;

            // A call from another thread is posted with BeginInvoke and returns without waiting.
            // The posted call re-enters on the UI thread and reaches the assignments.
            if (this.InvokeRequired)
            {
                // If BeginInvoke throws, for example because the handle was destroyed after the
                // checks, the update is discarded.
                try {
                    this.BeginInvoke((MethodInvoker)delegate {
                        this.UpdateStatus(message, percent);
                    });
                } catch { }
                return;
            }

            lblStatus.Text = message;
            // An out-of-range percent still updates the text but leaves the bar as it was, so
            // (msg, -1) changes only the label.
            if (percent >= 0 && percent <= 100)
                prgBar.Value = percent;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            using (Pen p = new Pen(Color.FromArgb(35, 39, 46), 1.5f))
            {
                g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            }

            if (this.brandIcon != null)
            {
                // The 42-pixel icon sits at (24, 24), to the left of the title at x 78.
                g.DrawImage(this.brandIcon, 24, 24, 42, 42);
            }
            else
            {
                // These glyph coordinates are offsets from the same 42-pixel square the bitmap
                // would fill, so the fallback takes the icon's place.
                float x = 24;
                float y = 24;
                float size = 42;

                using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    path.AddRectangle(new RectangleF(x, y, size, size));
                    using (SolidBrush bgBrush = new SolidBrush(Color.FromArgb(20, 24, 30)))
                        g.FillPath(bgBrush, path);
                    using (Pen borderPen = new Pen(Color.FromArgb(70, 255, 255, 255), 1.0f))
                        g.DrawPath(borderPen, path);
                }

                using (Pen antennaPen = new Pen(Color.White, 3.0f))
                {
                    antennaPen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    antennaPen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    g.DrawLine(antennaPen, x + 9, y + 8, x + 21, y + 20);
                    g.DrawLine(antennaPen, x + 33, y + 8, x + 21, y + 20);
                }

                using (SolidBrush dropBrush = new SolidBrush(Color.FromArgb(220, 38, 38)))
                {
                    PointF[] drop = new PointF[] {
                        new PointF(x + 19, y + 20),
                        new PointF(x + 23, y + 20),
                        new PointF(x + 25, y + 34),
                        new PointF(x + 21, y + 38),
                        new PointF(x + 17, y + 34)
                    };
                    g.FillPolygon(dropBrush, drop);
                }
            }
        }
    }
}
