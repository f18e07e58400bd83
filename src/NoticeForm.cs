/*
 * Supplies a dark renderer and color table for tool strip menus, and a borderless, topmost notice
 * window. ShowNotice shows a NoticeForm modally, so the calling thread waits until the form closes
 * on a click or when its timer fires. The form paints its own border and an icon: the executable's
 * associated icon if it loads, otherwise a drawn placeholder glyph. NoticeForm does not use the
 * renderer or the color table.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorleRel
{
    /// <summary>
    /// Fills hovered, enabled items with one solid color over the whole item and leaves every other
    /// state to the professional renderer built on SupabaseColorTable.
    /// </summary>
    public class SupabaseMenuRenderer : ToolStripProfessionalRenderer
    {
        public SupabaseMenuRenderer() : base(new SupabaseColorTable()) { }
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            if (e.Item.Selected && e.Item.Enabled)
            {
                // Starts at Point.Empty because the item's background is drawn in item-local
                // coordinates.
                Rectangle rc = new Rectangle(Point.Empty, e.Item.Size);
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(33, 38, 45)))
                    e.Graphics.FillRectangle(brush, rc);
            }
            else
            {
                base.OnRenderMenuItemBackground(e);
            }
        }
        /// <summary>
        /// Takes the color from e.Item.ForeColor rather than e.TextColor, so any state-based text
        /// color chosen by the base renderer is not applied.
        /// </summary>
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            Color c = e.Item.ForeColor;
            TextRenderer.DrawText(e.Graphics, e.Text, e.TextFont, e.TextRectangle, c, e.TextFormat);
        }
    }

    /// <summary>
    /// The three image-margin stops share one color, so the margin shows no gradient. A transparent
    /// MenuItemBorder draws no outline around the selected item.
    /// </summary>
    public class SupabaseColorTable : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground { get { return Color.FromArgb(18, 20, 24); } }
        public override Color ImageMarginGradientBegin { get { return Color.FromArgb(18, 20, 24); } }
        public override Color ImageMarginGradientMiddle { get { return Color.FromArgb(18, 20, 24); } }
        public override Color ImageMarginGradientEnd { get { return Color.FromArgb(18, 20, 24); } }
        public override Color MenuBorder { get { return Color.FromArgb(35, 39, 46); } }
        public override Color MenuItemBorder { get { return Color.Transparent; } }
        public override Color SeparatorDark { get { return Color.FromArgb(35, 39, 46); } }
        public override Color SeparatorLight { get { return Color.FromArgb(35, 39, 46); } }
    }

    public class NoticeForm : Form
    {
        private System.Windows.Forms.Timer autoCloseTimer;
        private System.Drawing.Image brandIcon;

        /// <summary>
        /// The constructor raises durationMs to at least 1500. Exceptions from creating or showing
        /// the form are swallowed, so the notice may silently not appear.
        /// </summary>
        public static void ShowNotice(string title, string message, int durationMs = 3500)
        {
            // Instantiating with `using` automatically disposes the form after ShowDialog returns
            try {
                using (NoticeForm frm = new NoticeForm(title, message, durationMs)) {
                    frm.ShowDialog();
                }
            } catch { }
        }

        public NoticeForm(string title, string message, int durationMs)
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Size = new Size(420, 120);
            this.BackColor = Color.FromArgb(13, 17, 23);
            this.TopMost = true;
            this.ShowInTaskbar = false;
            this.DoubleBuffered = true;
            this.Cursor = Cursors.Hand;
            // Each label also closes the form on Click, because clicks on a label reach the label
            // and not the form.
            this.Click += delegate { this.Close(); };

            // Load standard brand icon from the executable
            try {
                Icon appIcon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
                if (appIcon != null) {
                    // ToBitmap makes a separate image, so the Icon can be disposed at once while
                    // brandIcon is kept for painting.
                    this.brandIcon = appIcon.ToBitmap();
                    appIcon.Dispose();
                }
            } catch { }

            // The text starts at x 78–80, to the right of the 42-pixel icon drawn from x 22, which
            // ends at 64.
            Label lblTitle = new Label() {
                Text = title,
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(78, 22),
                AutoSize = true
            };
            lblTitle.Click += delegate { this.Close(); };

            // With a fixed size the label wraps text within 324 px, and text below its 52 px
            // height is not shown.
            Label lblMessage = new Label() {
                Text = message,
                Font = new Font("Segoe UI", 9, FontStyle.Regular),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(80, 50),
                Size = new Size(324, 52)
            };
            lblMessage.Click += delegate { this.Close(); };

            this.Controls.Add(lblTitle);
            this.Controls.Add(lblMessage);

            // System.Windows.Forms.Timer raises Tick on the UI thread, so closing the form here is safe
            autoCloseTimer = new System.Windows.Forms.Timer();
            // For example, a durationMs of 800 becomes 1500 ms, while the default 3500 is kept.
            autoCloseTimer.Interval = Math.Max(1500, durationMs);
            autoCloseTimer.Tick += delegate {
                // The timer stops before Close so the tick cannot fire again.
                autoCloseTimer.Stop();
                try { this.Close(); } catch { }
            };
            autoCloseTimer.Start();
            // A click may close the form first, so the timer, in no container, goes with the form.
            this.Disposed += delegate { autoCloseTimer.Dispose(); };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            using (Pen p = new Pen(Color.FromArgb(35, 39, 46), 1.5f))
            {
                // Drawing at Width-1 and Height-1 keeps the right and bottom edges of the outline
                // within the form's area.
                g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            }

            if (this.brandIcon != null)
            {
                g.DrawImage(this.brandIcon, 22, 26, 42, 42);
            }
            else
            {
                // These glyph coordinates are offsets from the top-left of a 42-pixel square at
                // the spot where the bitmap would be drawn.
                float x = 22;
                float y = 26;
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
                    // The two strokes meet at (x+21, y+20) to form a V, and the polygon below
                    // starts at that same height.
                    g.DrawLine(antennaPen, x + 9, y + 8, x + 21, y + 20);
                    g.DrawLine(antennaPen, x + 33, y + 8, x + 21, y + 20);
                }

                using (SolidBrush dropBrush = new SolidBrush(Color.FromArgb(220, 38, 38)))
                {
                    // Two top points sit on either side of x+21 at y+20, the shape widens to x+17
                    // through x+25 at y+34, and it ends in a tip at y+38.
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
