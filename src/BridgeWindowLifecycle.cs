/*
 * Tracks browser windows this install launched in an XML registry beside the app. Before an update
 * they can be closed, with their placements saved to a restore file. A later process claims those
 * placements and reapplies them. A named mutex keyed on a hash of the install folder serializes
 * access across processes. A window only counts as owned when its handle, process id, process
 * start time, class name and process name match the stored record and both marker properties set
 * on it read back the marker value. The expected order is BeginLaunch, then Register, then
 * PrepareForUpdate, then ClaimPendingRestore, then Restore or CompleteTrayRestore.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;

namespace TorleRel {
    static class BridgeWindowLifecycle {
        /// <summary>
        /// Value stored under both window properties; a property only counts when it reads back
        /// exactly this number.
        /// </summary>
        const int Marker = 0x574859;
        /// <summary>
        /// Trimming the trailing separator keeps the hash the same whether or not the base
        /// directory ends in one.
        /// </summary>
        static readonly string Root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        /// <summary>
        /// Per-install property name, so installs in different folders don't see each other's
        /// windows as owned.
        /// </summary>
        static readonly string Scope = "TorvaNia.Owner." + RootHash();
        static readonly string RegistryFile = Path.Combine(Root, ".bridge-windows.xml");
        static readonly string RestoreFile = Path.Combine(Root, ".bridge-window-restore.xml");
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc callback, IntPtr unused);
        [DllImport("user32.dll")] static extern bool IsWindow(IntPtr window);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool SetProp(IntPtr window, string name, IntPtr value);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr GetProp(IntPtr window, string name);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr window, StringBuilder name, int count);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
        [DllImport("user32.dll")] static extern bool GetWindowPlacement(IntPtr window, ref Placement placement);
        [DllImport("user32.dll")] static extern bool SetWindowPlacement(IntPtr window, ref Placement placement);
        [DllImport("user32.dll")] static extern bool PostMessage(IntPtr window, uint message, IntPtr wparam, IntPtr lparam);
        [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);
        [DllImport("user32.dll")] static extern IntPtr MonitorFromRect(ref Rect rectangle, uint flags);
        [DllImport("user32.dll")] static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
        [DllImport("user32.dll")] static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
        [StructLayout(LayoutKind.Sequential)] struct Rect { public int Left; public int Top; public int Right; public int Bottom; }
        [StructLayout(LayoutKind.Sequential)] struct Point { public int X; public int Y; }
        [StructLayout(LayoutKind.Sequential)] struct Placement { public int Length; public int Flags; public int ShowCommand; public Point Min; public Point Max; public Rect Normal; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct MonitorInfo { public int Size; public Rect Monitor; public Rect Work; public uint Flags; }
        delegate bool EnumProc(IntPtr window, IntPtr unused);

        /// <summary>
        /// The path is uppercased before hashing, so paths that differ only in case give the same
        /// 64-character hex string.
        /// </summary>
        static string RootHash() {
            using (var sha = SHA256.Create()) {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Root.ToUpperInvariant()))).Replace("-", "");
            }
        }

        /// <summary>
        /// Runs the action under a session-local named mutex shared by every process of this
        /// install. It waits at most 5 seconds and throws IOException otherwise. An abandoned mutex
        /// still passes ownership to the waiter, so it counts as entered. Nested calls on one
        /// thread, as Restore does through IsRegisteredOwner, work because the mutex is recursive.
        /// </summary>
        static T Locked<T>(Func<T> action) {
            using (var mutex = new Mutex(false, "Local\\TorvaNia.Windows." + RootHash())) {
                var entered = false;
                try { entered = mutex.WaitOne(5000); }
                catch (AbandonedMutexException) { entered = true; }
                if (!entered) throw new IOException("Window registry is busy.");
                try { return action(); }
                finally { mutex.ReleaseMutex(); }
            }
        }

        static T Read<T>(string path) where T : new() {
            // A missing file yields a new empty object, so callers never see null from here. Files
            // over 1 MiB are rejected before deserializing.
            if (!File.Exists(path)) return default(T) == null ? new T() : default(T);
            if (new FileInfo(path).Length > 1048576) throw new IOException("Invalid window state file size.");
            using (var stream = File.OpenRead(path)) return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }

        static void Write<T>(string path, T value) {
            // A GUID suffix and CreateNew give each writer its own temp file. The finally block
            // removes it only if the replace or move failed, because after success it no longer
            // exists.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    new XmlSerializer(typeof(T)).Serialize(stream, value);
                    stream.Flush(true);
                }
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            } finally {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// Comparing the start time guards against a reused process id. A missing process
        /// (ArgumentException) is dead, but any other failure to inspect it counts as alive, so its
        /// claims and launches are kept.
        /// </summary>
        static bool ProcessAlive(int pid, long started) {
            try {
                using (var process = Process.GetProcessById(pid)) return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == started;
            } catch (ArgumentException) { return false; }
            catch { return true; }
        }

        internal static int PruneLaunches(BridgeWindowRegistry registry, long now, Func<int, long, bool> alive) {
            // Returns how many launches were removed because they expired or their owner process
            // is gone.
            return registry.Launches.RemoveAll(item => item.Expires <= now || !alive(item.OwnerPid, item.OwnerStarted));
        }

        /// <summary>
        /// Takes the claim only if nobody holds a live, unexpired lease. A win sets a 150-second
        /// lease (now + 1,500,000,000 ticks) and a new token.
        /// </summary>
        static bool Claim(BridgeWindowClaim item, int pid, long started, long now, Func<int, long, bool> alive) {
            if (item.OwnerPid > 0 && item.Expires > now && alive(item.OwnerPid, item.OwnerStarted)) return false;
            item.OwnerPid = pid;
            item.OwnerStarted = started;
            item.Expires = now + TimeSpan.FromSeconds(150).Ticks;
            item.ClaimToken = Guid.NewGuid().ToString("N");
            return true;
        }

        /// <summary>
        /// Mutates the pending snapshot in place and returns a copy holding only what this caller
        /// won. A snapshot with no windows stands for a tray-only restore and has a single tray
        /// claim. Otherwise every unrestored, unclaimed position is taken.
        /// </summary>
        internal static BridgeWindowRestore ClaimRestoreModel(BridgeWindowRestore pending, int pid, long started, long now, Func<int, long, bool> alive) {
            var claim = new BridgeWindowRestore { Id = pending.Id };
            if (pending.Windows.Count == 0) {
                if (Claim(pending.TrayClaim, pid, started, now, alive)) { claim.IsTray = true; claim.TrayClaim = pending.TrayClaim.CopyClaim(); }
            } else {
                foreach (var position in pending.Windows) if (!position.Restored && Claim(position, pid, started, now, alive)) claim.Windows.Add(position.CopyPosition());
            }
            return claim;
        }

        internal static BridgeWindowRestore ClaimPendingRestore() {
            return Locked(() => {
                if (!File.Exists(RestoreFile)) return null;
                using (var process = Process.GetCurrentProcess()) {
                    var pending = Read<BridgeWindowRestore>(RestoreFile);
                    var claim = ClaimRestoreModel(pending, process.Id, process.StartTime.ToUniversalTime().Ticks, DateTime.UtcNow.Ticks, ProcessAlive);
                    // The file is rewritten only when something was claimed. A caller that wins
                    // nothing gets an empty claim, not null.
                    if (claim.IsTray || claim.Windows.Count > 0) Write(RestoreFile, pending);
                    return claim;
                }
            });
        }

        /// <summary>
        /// A negative index selects the tray claim. The token must match, so only the current
        /// holder can give a claim back.
        /// </summary>
        internal static bool ReleaseClaimModel(BridgeWindowRestore pending, int index, string token) {
            var claim = index < 0 ? pending.TrayClaim : pending.Windows.FirstOrDefault(item => item.Index == index && !item.Restored);
            if (claim == null || claim.ClaimToken != token) return false;
            claim.Clear();
            return true;
        }

        /// <summary>
        /// Best effort: null arguments, a newer snapshot id, a wrong token and any exception all
        /// leave the file as it was.
        /// </summary>
        internal static void ReleaseRestoreClaim(string snapshotId, int index, string token) {
            if (snapshotId == null || token == null) return;
            try {
                Locked<bool>(() => {
                    if (!File.Exists(RestoreFile)) return false;
                    var pending = Read<BridgeWindowRestore>(RestoreFile);
                    if (pending.Id == snapshotId && ReleaseClaimModel(pending, index, token)) Write(RestoreFile, pending);
                    return true;
                });
            } catch (Exception) {
            }
        }

        internal static bool IsMatchingIdentity(BridgeOwnedWindow stored, long handle, uint pid, long started, string className, string processName, bool scopeMarker, bool tokenMarker) {
            // The token must be exactly 32 lowercase hex characters, the GUID "N" form used here.
            // \A and \z reject a trailing newline that $ would allow.
            return stored != null && Regex.IsMatch(stored.Token ?? "", "\\A[a-f0-9]{32}\\z") &&
                stored.Handle == handle && stored.ProcessId == pid && stored.Started == started &&
                className == "Chrome_WidgetWin_1" && processName == "chrome" && scopeMarker && tokenMarker;
        }

        /// <summary>
        /// Checks the live window against its record. Any failure, such as a vanished process or
        /// denied access, means not owned.
        /// </summary>
        static bool Owned(BridgeOwnedWindow stored) {
            try {
                var window = new IntPtr(stored.Handle);
                if (!IsWindow(window)) return false;
                uint pid;
                GetWindowThreadProcessId(window, out pid);
                var className = new StringBuilder(128);
                GetClassName(window, className, className.Capacity);
                using (var process = Process.GetProcessById((int)pid)) {
                    return IsMatchingIdentity(stored, window.ToInt64(), pid, process.StartTime.ToUniversalTime().Ticks,
                        className.ToString(), process.ProcessName,
                        GetProp(window, Scope).ToInt64() == Marker,
                        GetProp(window, "TorvaNia.Window." + stored.Token).ToInt64() == Marker);
                }
            } catch { return false; }
        }

        /// <summary>
        /// Unlike Owned, this needs no access to the owning process, so a window counts as present
        /// until its handle dies or its markers disappear.
        /// </summary>
        static bool StillPresent(BridgeOwnedWindow stored) {
            var window = new IntPtr(stored.Handle);
            return IsWindow(window) && GetProp(window, Scope).ToInt64() == Marker &&
                GetProp(window, "TorvaNia.Window." + stored.Token).ToInt64() == Marker;
        }

        internal static void Register(IntPtr window, string token) {
            Locked(() => {
                uint pid;
                GetWindowThreadProcessId(window, out pid);
                using (var process = Process.GetProcessById((int)pid)) {
                    var record = new BridgeOwnedWindow {
                        Handle = window.ToInt64(), ProcessId = pid,
                        Started = process.StartTime.ToUniversalTime().Ticks, Token = token
                    };
                    // The markers are set before verification because Owned requires them; a
                    // window that then fails verification causes an IOException.
                    if (!SetProp(window, Scope, new IntPtr(Marker)) || !SetProp(window, "TorvaNia.Window." + token, new IntPtr(Marker)))
                        throw new IOException("Unable to record owned window.");
                    if (!Owned(record)) throw new IOException("Window ownership verification failed.");
                    var registry = Read<BridgeWindowRegistry>(RegistryFile);
                    // Dropping every entry that no longer verifies, plus any older entry for the
                    // same handle, keeps the registry limited to live windows.
                    registry.Windows.RemoveAll(item => item.Handle == record.Handle || !Owned(item));
                    registry.Windows.Add(record);
                    registry.PendingLaunches.Remove(token);
                    registry.Launches.RemoveAll(item => item.Token == token);
                    Write(RegistryFile, registry);
                }
                return true;
            });
        }

        /// <summary>
        /// Records an in-progress launch with a 150-second lease. PrepareForUpdate refuses to run
        /// while any launch remains, since its window could appear after the snapshot.
        /// </summary>
        internal static void BeginLaunch(string token) {
            Locked(() => {
                var registry = Read<BridgeWindowRegistry>(RegistryFile);
                PruneLaunches(registry, DateTime.UtcNow.Ticks, ProcessAlive);
                using (var process = Process.GetCurrentProcess()) {
                    registry.Launches.Add(new BridgePendingLaunch {
                        Token = token, OwnerPid = process.Id,
                        OwnerStarted = process.StartTime.ToUniversalTime().Ticks,
                        Expires = DateTime.UtcNow.AddSeconds(150).Ticks
                    });
                }
                Write(RegistryFile, registry);
                return true;
            });
        }

        /// <summary>
        /// Best effort; the file is only rewritten when a token was actually removed.
        /// </summary>
        internal static void EndLaunch(string token) {
            try {
                Locked(() => {
                    var registry = Read<BridgeWindowRegistry>(RegistryFile);
                    var changed = registry.PendingLaunches.Remove(token);
                    if (registry.Launches.RemoveAll(item => item.Token == token) > 0) changed = true;
                    if (changed) Write(RegistryFile, registry);
                    return true;
                });
            } catch (Exception) {
            }
        }

        internal static BridgeWindowRestore PendingRestore() {
            return Locked(() => File.Exists(RestoreFile) ? Read<BridgeWindowRestore>(RestoreFile) : null);
        }

        /// <summary>
        /// Requires both a registry entry with this handle and token and a successful live
        /// ownership check.
        /// </summary>
        internal static bool IsRegisteredOwner(IntPtr window, string token) {
            return Locked(() => {
                var registry = Read<BridgeWindowRegistry>(RegistryFile);
                var stored = registry.Windows.FirstOrDefault(item => item.Handle == window.ToInt64() && item.Token == token);
                return stored != null && Owned(stored);
            });
        }

        /// <summary>
        /// Reads without the mutex; errors count as no pending restore.
        /// </summary>
        internal static bool HasPendingRestore { get { try { return File.Exists(RestoreFile); } catch { return false; } } }

        internal static bool PrepareForUpdate() {
            try {
                return Locked(() => {
                    // Placement and monitor coordinates are read under this DPI awareness context.
                    // Systems without the export skip the call.
                    try { SetThreadDpiAwarenessContext(new IntPtr(-4)); }
                    catch (EntryPointNotFoundException) { }
                    var registry = Read<BridgeWindowRegistry>(RegistryFile);
                    if (PruneLaunches(registry, DateTime.UtcNow.Ticks, ProcessAlive) > 0) Write(RegistryFile, registry);
                    // Any outstanding launch aborts the update preparation, returning false
                    // without closing anything.
                    if (registry.PendingLaunches.Count > 0 || registry.Launches.Count > 0) return false;
                    var owned = registry.Windows.Where(Owned).ToList();
                    var unknownOwned = false;
                    EnumWindows((window, unused) => {
                        // A window carrying this install's scope marker that isn't among the
                        // verified registry entries also aborts, so no owned window is left out of
                        // the snapshot.
                        if (GetProp(window, Scope).ToInt64() == Marker && !owned.Any(item => item.Handle == window.ToInt64())) unknownOwned = true;
                        return true;
                    }, IntPtr.Zero);
                    if (unknownOwned) return false;
                    var pending = new BridgeWindowRestore { Id = Guid.NewGuid().ToString("N") };
                    foreach (var item in owned) {
                        var window = new IntPtr(item.Handle);
                        var placement = new Placement { Length = Marshal.SizeOf(typeof(Placement)) };
                        var info = new MonitorInfo { Size = Marshal.SizeOf(typeof(MonitorInfo)) };
                        // Any failure here returns before the restore file is written or any
                        // window is closed.
                        if (!GetWindowPlacement(window, ref placement) || !GetMonitorInfo(MonitorFromWindow(window, 2), ref info)) return false;
                        // Index equals the position in owned, which the partial-close path below
                        // relies on to look up owned[position.Index].
                        pending.Windows.Add(new BridgeWindowPosition { Index = pending.Windows.Count,
                            Left = placement.Normal.Left, Top = placement.Normal.Top, Right = placement.Normal.Right, Bottom = placement.Normal.Bottom,
                            WorkLeft = info.Work.Left, WorkTop = info.Work.Top, WorkRight = info.Work.Right, WorkBottom = info.Work.Bottom,
                            ShowCommand = placement.ShowCommand, Flags = placement.Flags });
                    }
                    // The snapshot is written before the windows are asked to close.
                    Write(RestoreFile, pending);
                    // Posts WM_CLOSE to each window that still verifies. It then polls every 50 ms
                    // for up to 5 seconds until none still shows its markers.
                    foreach (var item in owned) if (Owned(item)) PostMessage(new IntPtr(item.Handle), 0x0010, IntPtr.Zero, IntPtr.Zero);
                    var timer = Stopwatch.StartNew();
                    while (owned.Any(StillPresent) && timer.Elapsed.TotalSeconds < 5) Thread.Sleep(50);
                    var closed = !owned.Any(StillPresent);
                    // If every window closed, the registry is reset to empty.
                    if (closed) Write(RegistryFile, new BridgeWindowRegistry());
                    else {
                        // Otherwise only placements of windows that did close are kept. The
                        // restore file is deleted if none closed, and the method returns false
                        // with the registry unchanged.
                        pending.Windows = pending.Windows.Where(position => !StillPresent(owned[position.Index])).ToList();
                        if (pending.Windows.Count == 0) File.Delete(RestoreFile);
                        else Write(RestoreFile, pending);
                    }
                    return closed;
                });
            } catch (Exception) { return false; }
        }

        /// <summary>
        /// Fits the saved rectangle inside a work area, shrinking it only if it is larger. For
        /// example, saved 1500..2300 in a work area 0..1280 gives width 800 and x = max(0,
        /// min(1500, 480)) = 480, so 480..1280. Max(1, …) keeps sizes positive. Claim fields are
        /// copied so Restore's claim checks still match.
        /// </summary>
        internal static BridgeWindowPosition Clamp(BridgeWindowPosition saved, int left, int top, int right, int bottom) {
            var width = Math.Min(Math.Max(1, saved.Right - saved.Left), Math.Max(1, right - left));
            var height = Math.Min(Math.Max(1, saved.Bottom - saved.Top), Math.Max(1, bottom - top));
            var x = Math.Max(left, Math.Min(saved.Left, right - width));
            var y = Math.Max(top, Math.Min(saved.Top, bottom - height));
            return new BridgeWindowPosition { Left = x, Top = y, Right = x + width, Bottom = y + height,
                ShowCommand = saved.ShowCommand, Flags = saved.Flags, Index = saved.Index, OwnerPid = saved.OwnerPid,
                OwnerStarted = saved.OwnerStarted, Expires = saved.Expires, ClaimToken = saved.ClaimToken };
        }

        /// <summary>
        /// Ownership is checked once here and again inside the lock just before the placement is
        /// applied. Clamping happens only when the target monitor's work area differs from the
        /// saved one.
        /// </summary>
        internal static void Restore(IntPtr window, string token, BridgeWindowPosition saved, string snapshotId) {
            if (!IsRegisteredOwner(window, token)) throw new IOException("Restore window ownership changed.");
            var rect = new Rect { Left = saved.Left, Top = saved.Top, Right = saved.Right, Bottom = saved.Bottom };
            var info = new MonitorInfo { Size = Marshal.SizeOf(typeof(MonitorInfo)) };
            if (!GetMonitorInfo(MonitorFromRect(ref rect, 2), ref info)) throw new IOException("Unable to locate restore monitor.");
            if (saved.WorkLeft != info.Work.Left || saved.WorkTop != info.Work.Top || saved.WorkRight != info.Work.Right || saved.WorkBottom != info.Work.Bottom)
                saved = Clamp(saved, info.Work.Left, info.Work.Top, info.Work.Right, info.Work.Bottom);
            var placement = new Placement { Length = Marshal.SizeOf(typeof(Placement)), Flags = saved.Flags,
                ShowCommand = saved.ShowCommand == 2 || saved.ShowCommand == 3 ? saved.ShowCommand : 1,
                Normal = new Rect { Left = saved.Left, Top = saved.Top, Right = saved.Right, Bottom = saved.Bottom } };
            Locked(() => {
                var pending = Read<BridgeWindowRestore>(RestoreFile);
                // A different snapshot id returns silently without changing the window.
                if (pending.Id != snapshotId) return false;
                var item = pending.Windows.FirstOrDefault(value => value.Index == saved.Index);
                // The claim must still hold the caller's token and an unexpired lease, otherwise
                // this throws.
                if (item == null || item.Restored || item.ClaimToken != saved.ClaimToken || item.Expires < DateTime.UtcNow.Ticks)
                    throw new IOException("Window restore claim changed or expired.");
                if (!IsRegisteredOwner(window, token) || !SetWindowPlacement(window, ref placement))
                    throw new IOException("Unable to restore app window placement.");
                item.Restored = true;
                item.Clear();
                // The restore file is deleted once every position is marked restored.
                if (pending.Windows.All(value => value.Restored)) File.Delete(RestoreFile);
                else Write(RestoreFile, pending);
                return true;
            });
        }

        internal static void CompleteTrayRestore(string snapshotId, string claimToken) {
            Locked(() => {
                var pending = Read<BridgeWindowRestore>(RestoreFile);
                // Deletes the tray-only snapshot only for the current, unexpired tray claim. In
                // every other case nothing changes.
                if (pending.Id == snapshotId && pending.Windows.Count == 0 && pending.TrayClaim.ClaimToken == claimToken && pending.TrayClaim.Expires >= DateTime.UtcNow.Ticks)
                    File.Delete(RestoreFile);
                return true;
            });
        }
    }
}
