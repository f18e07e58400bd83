/*
 * Dialog shown when Chrome is missing, offering the Chrome download page or the default browser,
 * and opening the app in the default browser after a five-second countdown. A 100 ms timer feeds
 * the elapsed time to CheckDeadline. Choose and OnFormClosing share the completed flag, so the
 * dialog opens a URL only once unless that open fails. A failed open resets the flag and leaves
 * the dialog up with an error message.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace TorleRel {
    internal sealed class BrowserFallbackForm : Form {
        private readonly string appUrl;
        private readonly Action<string> open;
        private readonly Stopwatch elapsed = new Stopwatch();
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        private readonly Label status;
        private bool completed;

        internal static void Open(string appUrl) {
            Thread thread = new Thread(delegate() {
                // The form receives the opener as a delegate; here it hands the URL to the shell,
                // which opens it in the default browser.
                using (BrowserFallbackForm form = new BrowserFallbackForm(appUrl, delegate(string url) { ProcessStartInfo info = new ProcessStartInfo(url); info.UseShellExecute = true; Process.Start(info); })) form.ShowDialog();
            });
            // Runs on its own STA foreground thread, so the process stays alive until the dialog
            // closes.
            thread.SetApartmentState(ApartmentState.STA); thread.IsBackground = false; thread.Start();
        }

        internal BrowserFallbackForm(string appUrl, Action<string> open) {
            this.appUrl = appUrl; this.open = open; Text = "MidaNex Desktop Platform";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(510, 220);
            BackColor = Color.FromArgb(13, 17, 23); ForeColor = Color.FromArgb(230, 237, 243); Font = new Font("Segoe UI", 10F);
            Controls.Add(new Label { Text = "ไม่พบ Google Chrome", AutoSize = false, Location = new Point(24, 22), Size = new Size(462, 28) });
            Controls.Add(new Label { Text = "แนะนำ Chrome สำหรับการเปิดใช้งานแบบหน้าต่างแอป\nคุณสามารถใช้เบราว์เซอร์เริ่มต้นของเครื่องต่อได้", Location = new Point(24, 58), Size = new Size(462, 52) });
            status = new Label { Location = new Point(24, 116), Size = new Size(462, 30), Text = "จะใช้เบราว์เซอร์เริ่มต้นใน 5 วินาที", ForeColor = Color.FromArgb(148, 163, 184) };
            Controls.Add(status);
            Button download = MakeButton("ดาวน์โหลด Chrome", 24, 210), useDefault = MakeButton("ใช้เบราว์เซอร์เริ่มต้น", 246, 240);
            download.Click += delegate { Choose(true); }; useDefault.Click += delegate { Choose(false); }; AcceptButton = useDefault;
            // The countdown is measured by a Stopwatch started when the form is first shown, not
            // by counting ticks.
            timer.Interval = 100; timer.Tick += delegate { CheckDeadline(elapsed.Elapsed); };
            Shown += delegate { elapsed.Start(); timer.Start(); };
        }
        private Button MakeButton(string text, int left, int width) { Button button = new Button { Text = text, Location = new Point(left, 162), Size = new Size(width, 36), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(22, 27, 34), ForeColor = ForeColor }; button.FlatAppearance.BorderColor = Color.FromArgb(35, 39, 46); Controls.Add(button); return button; }

        /// <summary>
        /// Remaining seconds round up, so at 1.2 s elapsed the label shows 4. At 5 s the default
        /// browser is chosen.
        /// </summary>
        internal void CheckDeadline(TimeSpan duration) {
            if (completed) return;
            if (duration.TotalSeconds >= 5) { Choose(false); return; }
            status.Text = "จะใช้เบราว์เซอร์เริ่มต้นใน " + Math.Ceiling(5 - duration.TotalSeconds) + " วินาที";
        }
        internal void Choose(bool download) {
            // completed is set before opening, so later timer ticks and the Close that follows
            // cannot open a second time.
            if (completed) return; completed = true; timer.Stop();
            try { open(download ? "https://www.google.com/chrome/" : appUrl); Close(); }
            catch { completed = false; status.Text = "เปิดเบราว์เซอร์ไม่ได้ กรุณาตรวจสอบแล้วเลือกอีกครั้ง"; }
        }
        protected override void OnFormClosing(FormClosingEventArgs e) {
            // Closing through the window's close box opens the app in the default browser, and the
            // close is cancelled if that fails. A Close coming from Choose skips this because
            // completed is already set.
            if (!completed && e.CloseReason == CloseReason.UserClosing) {
                completed = true; timer.Stop();
                try { open(appUrl); }
                catch { completed = false; e.Cancel = true; status.Text = "เปิดเบราว์เซอร์ไม่ได้ กรุณาตรวจสอบแล้วเลือกอีกครั้ง"; }
            }
            base.OnFormClosing(e);
        }
        protected override void Dispose(bool disposing) { if (disposing) timer.Dispose(); base.Dispose(disposing); }
    }
}
