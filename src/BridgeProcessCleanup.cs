using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace TorleRel
{
    /// <summary>
    /// Starts the short helper commands the bridge owns, and ends the adb and scrcpy processes that
    /// an earlier run of this install left behind.
    /// </summary>
    internal static class BridgeProcessCleanup
    {
        /// <summary>
        /// A started command with its output redirected; disposing it ends the process if it still
        /// runs, then releases it.
        /// </summary>
        internal sealed class OwnedCommand : IDisposable
        {
            private readonly Process process;
            internal OwnedCommand(Process process) { this.process = process; }
            internal StreamReader StandardOutput { get { return process.StandardOutput; } }
            internal StreamReader StandardError { get { return process.StandardError; } }
            internal int ExitCode { get { return process.ExitCode; } }
            internal bool WaitForExit(int milliseconds) { return process.WaitForExit(milliseconds); }
            internal void Kill() { process.Kill(); }
            public void Dispose()
            {
                try { if (!process.HasExited) process.Kill(); } catch { }
                process.Dispose();
            }
        }

        internal static OwnedCommand StartCommand(string fileName, string arguments)
        {
            return new OwnedCommand(Process.Start(new ProcessStartInfo(fileName, arguments) {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true }));
        }

        /// <summary>
        /// On a background thread, ends every adb or scrcpy started before this process whose
        /// executable is the given adb or lies under root, so a stale adb server no longer holds
        /// its port. Failures are swallowed.
        /// </summary>
        internal static void Start(string root, string adb)
        {
            new Thread(delegate() {
                try {
                    DateTime started;
                    using (Process self = Process.GetCurrentProcess()) started = self.StartTime;
                    string folder = Path.GetFullPath(root);
                    foreach (string name in new[] { "adb", "scrcpy" }) {
                        foreach (Process process in Process.GetProcessesByName(name)) {
                            using (process) {
                                try {
                                    string path = process.MainModule.FileName;
                                    if (process.StartTime < started && (string.Equals(path, adb, StringComparison.OrdinalIgnoreCase) || path.StartsWith(folder, StringComparison.OrdinalIgnoreCase))) {
                                        process.Kill();
                                        BridgeLogger.Log("Ended leftover " + name + " (pid " + process.Id + "): " + path);
                                    }
                                } catch { }
                            }
                        }
                    }
                } catch { }
            }) { IsBackground = true }.Start();
        }
    }
}
