/*
 * Appends timestamped lines to one log file per local day in a logs folder beside the executable,
 * and deletes log files by age. Log and PurgeOldLogs swallow every exception, so a logging failure
 * never reaches the caller. The shared lock serializes appends within this process.
 */
using System;
using System.IO;

namespace TorleRel
{
    internal static class BridgeLogger
    {
        /// <summary>
        /// Serializes File.AppendAllText so Log calls from different threads do not collide on the
        /// same file.
        /// </summary>
        private static readonly object _logLock = new object();

        /// <summary>
        /// Creates the folder on demand. The path is returned even if creation failed, and the
        /// later write then fails silently.
        /// </summary>
        public static string GetLogsDirectory()
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
            if (!Directory.Exists(dir))
            {
                try { Directory.CreateDirectory(dir); } catch { }
            }
            return dir;
        }

        public static void Log(string message)
        {
            try {
                string dir = GetLogsDirectory();
                // The local date picks the file, so a new file starts at local midnight; each line
                // carries only the time of day.
                string dateStr = DateTime.Now.ToString("yyyy-MM-dd");
                string logFile = Path.Combine(dir, "bridge_" + dateStr + ".log");
                
                string line = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message + Environment.NewLine;
                lock (_logLock) {
                    File.AppendAllText(logFile, line);
                }
            } catch { }
        }

        /// <summary>
        /// Age is judged by last write time, not by the date in the name. With the default of 90,
        /// any matching file last written more than 90 days ago is deleted.
        /// </summary>
        public static void PurgeOldLogs(int retentionDays = 90)
        {
            try {
                // Clean categorized day logs
                string logsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
                if (Directory.Exists(logsDir)) {
                    DateTime cutoff = DateTime.Now.AddDays(-retentionDays);
                    string[] files = Directory.GetFiles(logsDir, "bridge_*.log");
                    foreach (string file in files) {
                        // A separate try for each file means one locked or undeletable file does
                        // not stop the rest of the purge.
                        try {
                            FileInfo fi = new FileInfo(file);
                            if (fi.LastWriteTime < cutoff) {
                                File.Delete(file);
                            }
                        } catch { }
                    }
                }
                
                // Purge legacy bridge_debug.log
                string legacyLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bridge_debug.log");
                if (File.Exists(legacyLog)) {
                    try {
                        FileInfo fi = new FileInfo(legacyLog);
                        if (fi.LastWriteTime < DateTime.Now.AddDays(-retentionDays)) {
                            File.Delete(legacyLog);
                        }
                    } catch { }
                }
            } catch { }
        }
    }
}
