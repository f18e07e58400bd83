/*
 * Opens the web app in Chrome's app mode and then follows the resulting window from a background
 * thread. Launch either replays a claimed restore snapshot or makes one fresh launch; a replay is
 * one launch per saved window plus an optional tray launch. Each launch tags the URL with a fresh
 * token. Watch finds the Chrome window whose title carries "[token:", registers it with
 * BridgeWindowLifecycle, and then either applies the saved placement or keeps polling the title
 * for ready, workspace and fit markers that rename, maximize or resize the window. Each launch
 * that reaches Watch, or fails while starting, ends with EndLaunch and a release of its restore
 * claim.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace TorleRel {
    internal static class AppWindowController {
        /// <summary>
        /// Callback for EnumWindows; returning false stops the enumeration.
        /// </summary>
        private delegate bool EnumWindowProc(IntPtr window, IntPtr parameter);

        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowProc callback, IntPtr parameter);
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern int GetWindowText(IntPtr window, StringBuilder text, int count);
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern int GetClassName(IntPtr window, StringBuilder text, int count);
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern bool SetWindowText(IntPtr window, string text);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
        [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr window);
        [DllImport("user32.dll")] private static extern bool ShowWindowAsync(IntPtr window, int command);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window, int command);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
        [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);
        [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
        /// <summary>
        /// Layout of the Win32 MONITORINFO structure. Size must hold the struct's byte size before
        /// GetMonitorInfo is called.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct MonitorInfo { public int Size; public Rect Monitor; public Rect Work; public uint Flags; }
        [DllImport("user32.dll")] private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
        [StructLayout(LayoutKind.Sequential)] private struct Rect { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// Restored windows are launched with fitHub false, so only a fresh launch asks for the hub
        /// sizing.
        /// </summary>
        internal static void Launch(string chrome, string url, bool keepAlive, bool fitHub) {
            BridgeWindowRestore restore = BridgeWindowLifecycle.ClaimPendingRestore();
            if (restore != null) {
                for (int i = 0; i < restore.Windows.Count; ++i) {
                    try { LaunchOne(chrome, url, keepAlive, false, restore.Windows[i], restore.Id, null); }
                    catch {
                        // The window that failed already had its claim released inside LaunchOne,
                        // so only the claims after index i are released here before the error
                        // propagates. With 4 saved windows and a failure at i = 1, GetRange(2, 2)
                        // releases windows 2 and 3.
                        foreach (BridgeWindowPosition remaining in restore.Windows.GetRange(i + 1, restore.Windows.Count - i - 1))
                            BridgeWindowLifecycle.ReleaseRestoreClaim(restore.Id, remaining.Index, remaining.ClaimToken);
                        throw;
                    }
                }
                // The tray launch has no saved position but still carries the snapshot id, which
                // sends Watch down the CompleteTrayRestore path instead of the fit loop.
                if (restore.IsTray) LaunchOne(chrome, url, keepAlive, false, null, restore.Id, restore.TrayClaim.ClaimToken);
                return;
            }
            LaunchOne(chrome, url, keepAlive, fitHub, null, null, null);
        }

        private static void LaunchOne(string chrome, string url, bool keepAlive, bool fitHub, BridgeWindowPosition restore, string snapshotId, string trayClaim) {
            // The "N" format gives 32 hex digits with no dashes, so the token can go into the
            // query and into Watch's regex without escaping.
            string token = Guid.NewGuid().ToString("N");
            UriBuilder app = new UriBuilder(url);
            app.Query = app.Query.TrimStart('?') + (app.Query.Length > 1 ? "&" : "") + "appWindow=" + token + "&fitHub=" + (fitHub ? "1" : "0");
            try {
                // BeginLaunch runs before Chrome starts, so the token is registered before its
                // window can appear. The catch below pairs it with EndLaunch if anything here
                // fails.
                BridgeWindowLifecycle.BeginLaunch(token);
                ProcessStartInfo info = new ProcessStartInfo(chrome);
                info.Arguments = "--app=\"" + app.Uri.AbsoluteUri + "\"" + (fitHub ? " --window-size=960,720" : "");
                info.UseShellExecute = true;
                Process.Start(info);
                // With keepAlive the watcher is a foreground thread, so the process cannot exit
                // until Watch finishes; otherwise the thread ends with the process.
                new System.Threading.Thread(delegate() { Watch(token, restore, snapshotId, trayClaim); }) { IsBackground = !keepAlive }.Start();
            } catch {
                BridgeWindowLifecycle.EndLaunch(token);
                // Index -1 with the tray token is passed when no window position is being
                // restored.
                BridgeWindowLifecycle.ReleaseRestoreClaim(snapshotId, restore == null ? -1 : restore.Index, restore == null ? trayClaim : restore.ClaimToken);
                throw;
            }
        }

        /// <summary>
        /// Titles longer than 1023 characters are cut off, which only matters if the token marker
        /// sits past that point.
        /// </summary>
        private static string Title(IntPtr window) { StringBuilder text = new StringBuilder(1024); GetWindowText(window, text, text.Capacity); return text.ToString(); }
        private static void Watch(string token, BridgeWindowPosition restore, string snapshotId, string trayClaim) {
            try {
                // -4 is per-monitor-aware v2, so window and monitor coordinates are in physical
                // pixels. The call is missing on older Windows, which is why
                // EntryPointNotFoundException is ignored.
                try { SetThreadDpiAwarenessContext(new IntPtr(-4)); } catch (EntryPointNotFoundException) { }
                IntPtr owned = IntPtr.Zero;
                DateTime deadline = DateTime.UtcNow.AddMinutes(2);
                // Scans all top-level windows every 150 ms for up to two minutes. A window counts
                // only if its title has the token marker, its class is Chrome's top-level widget
                // class and its process is named chrome.
                while (owned == IntPtr.Zero && DateTime.UtcNow < deadline) {
                    EnumWindowProc scan = delegate(IntPtr window, IntPtr unused) {
                        string title = Title(window);
                        if (!title.Contains("[" + token + ":")) return true;
                        StringBuilder cls = new StringBuilder(128); GetClassName(window, cls, cls.Capacity);
                        if (cls.ToString() != "Chrome_WidgetWin_1") return true;
                        uint pid; GetWindowThreadProcessId(window, out pid);
                        // Looking up the process can fail, for example after it has exited, and
                        // such windows are skipped.
                        try { if (Process.GetProcessById((int)pid).ProcessName != "chrome") return true; } catch { return true; }
                        owned = window; return false;
                    };
                    EnumWindows(scan, IntPtr.Zero);
                    if (owned == IntPtr.Zero) System.Threading.Thread.Sleep(150);
                }
                if (owned == IntPtr.Zero) return;
                BridgeWindowLifecycle.Register(owned, token);
                if (restore != null) { BridgeWindowLifecycle.Restore(owned, token, restore, snapshotId); SetWindowText(owned, "MidaNex — App Manager"); return; }
                if (snapshotId != null) { BridgeWindowLifecycle.CompleteTrayRestore(snapshotId, trayClaim); SetWindowText(owned, "MidaNex — App Manager"); return; }
                bool fitted = false;
                // Polls the owned window's title every 150 ms until the window is destroyed or a
                // marker ends the watch.
                while (owned != IntPtr.Zero && IsWindow(owned)) {
                    string title = Title(owned);
                    // Once this window is no longer registered to this token, the watcher stops
                    // without touching it.
                    if (title.Contains("[" + token + ":") && !BridgeWindowLifecycle.IsRegisteredOwner(owned, token)) return;
                    if (title.Contains("[" + token + ":ready]")) SetWindowText(owned, "MidaNex — App Manager");
                    // 3 is SW_MAXIMIZE; the workspace marker renames the window, maximizes it and
                    // ends watching.
                    if (title.Contains("[" + token + ":workspace]")) { SetWindowText(owned, "MidaNex — App Manager"); ShowWindowAsync(owned, 3); return; }
                    System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(title, @"\[" + token + @":(fit|workspace-fit):(\d+):(\d+):([\d.]+)\]");
                    bool workspace = match.Success && match.Groups[1].Value == "workspace-fit";
                    // A plain fit is applied only once. A workspace-fit is applied even after an
                    // earlier fit and then ends watching.
                    if (match.Success && (!fitted || workspace)) {
                        int width, height; double scale;
                        // Rejects a scale outside 0.5–8 and sizes outside 1–10000. A rejected or
                        // unparsable marker still sets fitted below, so a bad plain fit is not
                        // retried.
                        if (int.TryParse(match.Groups[2].Value, out width) && int.TryParse(match.Groups[3].Value, out height) && double.TryParse(match.Groups[4].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out scale) && scale >= .5 && scale <= 8 && width > 0 && width <= 10000 && height > 0 && height <= 10000) {
                            MonitorInfo monitor = new MonitorInfo(); monitor.Size = Marshal.SizeOf(typeof(MonitorInfo));
                            if (GetMonitorInfo(MonitorFromWindow(owned, 2), ref monitor)) {
                                int aw = monitor.Work.Right - monitor.Work.Left, ah = monitor.Work.Bottom - monitor.Work.Top;
                                // The scaled size is capped to the work area and centered in it.
                                // For example, 800×600 at scale 1.25 becomes 1000×750, and on a
                                // 1920×1040 work area at (0,0) it is placed at (460, 145).
                                width = Math.Min((int)Math.Ceiling(width * scale), aw); height = Math.Min((int)Math.Ceiling(height * scale), ah);
                                // 9 is SW_RESTORE, which takes a maximized or minimized window
                                // back to normal before resizing. The flags 0x0014 below combine
                                // SWP_NOZORDER and SWP_NOACTIVATE.
                                ShowWindow(owned, 9);
                                SetWindowPos(owned, IntPtr.Zero, monitor.Work.Left + (aw - width) / 2, monitor.Work.Top + (ah - height) / 2, width, height, 0x0014);
                            }
                        }
                        fitted = true; SetWindowText(owned, "MidaNex — App Manager");
                        if (workspace) return;
                    }
                    System.Threading.Thread.Sleep(150);
                }
            } catch(Exception) {
            } finally {
                // Runs on every exit from Watch, including the timeout, the early returns and
                // swallowed exceptions.
                BridgeWindowLifecycle.EndLaunch(token);
                BridgeWindowLifecycle.ReleaseRestoreClaim(snapshotId, restore == null ? -1 : restore.Index, restore == null ? trayClaim : restore.ClaimToken);
            }
        }
    }
}
