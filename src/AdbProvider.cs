/*
 * Finds the adb and scrcpy executables and turns the output of `devices -l` into device records
 * and a JSON array. ResolveAdb and ResolveScrcpyPath check fixed candidate paths in order and fall
 * back to the bare command name. GetConnectedDevices runs the command through
 * BridgeProcessCleanup.StartCommand and parses each line into an AdbDevice.
 * GetConnectedDevicesJson serializes that list by hand through EscapeJson. Every exception during
 * listing is swallowed, so callers get an empty or partial list, or "[]", instead of an error.
 */
using System;
using System.Collections.Generic;

namespace TorleRel
{
    /// <summary>
    /// One parsed line of the device listing; GetConnectedDevices sets Model to "Unknown" and
    /// Product and Device to empty when their tokens are absent.
    /// </summary>
    public class AdbDevice
    {
        public string Serial { get; set; }
        public string State { get; set; }
        public string Model { get; set; }
        public string Product { get; set; }
        public string Device { get; set; }
    }

    public static class AdbProvider
    {
        /// <summary>
        /// The first existing candidate wins, in this order: beside the executable, its bin and
        /// scrcpy subfolders, a sibling scrcpy folder, the per-user bin folder under
        /// LocalApplicationData, then a fixed drive path.
        /// </summary>
        public static string ResolveAdb() {
            string exeDir = System.AppDomain.CurrentDomain.BaseDirectory;
            string localAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            string appDataBin = System.IO.Path.Combine(localAppData, "TorvaNia", "bin");

            string[] searchPaths = {
                System.IO.Path.Combine(exeDir, "adb.exe"),
                System.IO.Path.Combine(exeDir, "bin", "adb.exe"),
                System.IO.Path.Combine(exeDir, "scrcpy", "adb.exe"),
                System.IO.Path.Combine(exeDir, "..", "scrcpy", "adb.exe"),
                System.IO.Path.Combine(appDataBin, "adb.exe"),
                @"C:\platform-tools\adb.exe"
            };

            foreach (string path in searchPaths) {
                // An exception while probing one path skips to the next candidate instead of
                // ending the search.
                try {
                    if (System.IO.File.Exists(path)) {
                        // GetFullPath collapses the ".." segment, so base\..\scrcpy\adb.exe comes
                        // back as the parent folder's scrcpy\adb.exe.
                        return System.IO.Path.GetFullPath(path);
                    }
                } catch { }
            }

            // With no file found the bare name "adb" is returned instead of null, so callers
            // always get a command string.
            return "adb";
        }

        /// <summary>
        /// Uses the same first-match search as ResolveAdb but has no per-user bin folder, and falls
        /// back to "scrcpy".
        /// </summary>
        public static string ResolveScrcpyPath() {
            string exeDir = System.AppDomain.CurrentDomain.BaseDirectory;
            string[] searchPaths = {
                System.IO.Path.Combine(exeDir, "scrcpy.exe"),
                System.IO.Path.Combine(exeDir, "scrcpy", "scrcpy.exe"),
                System.IO.Path.Combine(exeDir, "..", "scrcpy", "scrcpy.exe"),
                @"C:\scrcpy\scrcpy.exe"
            };

            foreach (string path in searchPaths) {
                try {
                    if (System.IO.File.Exists(path)) {
                        return System.IO.Path.GetFullPath(path);
                    }
                } catch { }
            }

            return "scrcpy";
        }

        public static List<AdbDevice> GetConnectedDevices(string adb) {
            var devices = new List<AdbDevice>();
            try {
                // The using disposes the OwnedCommand wrapper even when parsing throws.
                using (BridgeProcessCleanup.OwnedCommand proc = BridgeProcessCleanup.StartCommand(adb, "devices -l")) {
                    string output = proc.StandardOutput.ReadToEnd();
                    // The result of the 8000 ms wait is not checked, so parsing runs on whatever
                    // output ReadToEnd already returned.
                    proc.WaitForExit(8000);
                    
                    // Splitting on both CR and LF with RemoveEmptyEntries handles CRLF output
                    // without producing blank lines.
                    var lines = output.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var line in lines) {
                        // Skips the header line and any status line that starts with "*".
                        if (line.StartsWith("*") || line.StartsWith("List of devices")) continue;
                        // For example, "emulator-5554 device product:sdk model:Pixel_5
                        // device:generic" splits into serial, state and then key:value tokens.
                        var parts = System.Text.RegularExpressions.Regex.Split(line.Trim(), @"\s+");
                        // Lines with fewer than two fields are dropped.
                        if (parts.Length >= 2) {
                            AdbDevice dev = new AdbDevice {
                                Serial = parts[0],
                                State = parts[1],
                                Model = "Unknown",
                                Product = "",
                                Device = ""
                            };
                            for (int i = 2; i < parts.Length; i++) {
                                var token = parts[i];
                                if (token.StartsWith("model:")) {
                                    // Each Substring offset equals its prefix length ("model:" 6,
                                    // "product:" 8, "device:" 7), and model underscores become
                                    // spaces, so "Pixel_5" becomes "Pixel 5".
                                    dev.Model = token.Substring(6).Replace("_", " ");
                                } else if (token.StartsWith("product:")) {
                                    dev.Product = token.Substring(8);
                                } else if (token.StartsWith("device:")) {
                                    dev.Device = token.Substring(7);
                                }
                            }
                            devices.Add(dev);
                        }
                    }
                }
            } catch { }
            return devices;
        }

        /// <summary>
        /// With no devices this returns "[]". Each object carries the five string fields in a fixed
        /// order.
        /// </summary>
        public static string GetConnectedDevicesJson(string adb) {
            var devices = GetConnectedDevices(adb);
            var sb = new System.Text.StringBuilder("[");
            for (int i = 0; i < devices.Count; i++) {
                var dev = devices[i];
                if (i > 0) sb.Append(",");
                sb.AppendFormat("{{\"serial\":\"{0}\",\"state\":\"{1}\",\"model\":\"{2}\",\"product\":\"{3}\",\"device\":\"{4}\"}}",
                    EscapeJson(dev.Serial), EscapeJson(dev.State), EscapeJson(dev.Model), EscapeJson(dev.Product), EscapeJson(dev.Device));
            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// Backslashes are escaped first so the backslashes added before quotes are not doubled
        /// again. CR and LF are removed rather than escaped.
        /// </summary>
        private static string EscapeJson(string s) {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "");
        }
    }
}
