/*
 * Produces a machine identifier of the form HW-XXXX-XXXX-XXXX-XXXX. A cached value in a file under
 * LocalApplicationData is returned if it passes a format check. Otherwise the registry MachineGuid
 * is hashed with SHA-256, or the host and user names when the GUID is unavailable. The first 16
 * hex digits become the ID, which is then cached.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using System.IO;

namespace TorleRel
{
    public static class HardwareIdProvider
    {
        public static string GetHardwareId() {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string hwidFile = Path.Combine(localAppData, "TorvaNia", ".hwid");
            try {
                if (File.Exists(hwidFile)) {
                    string saved = File.ReadAllText(hwidFile).Trim();
                    // The check needs only the prefix and at least 16 characters; a generated ID
                    // is 22 characters (3 + 4×4 + 3 dashes).
                    if (saved.StartsWith("HW-") && saved.Length >= 16) {
                        return saved;
                    }
                }
            } catch {
            }

            string combined = "";
            try {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) {
                    if (key != null) {
                        object guid = key.GetValue("MachineGuid");
                        if (guid != null) combined += "MB:" + guid.ToString().Trim();
                    }
                }
            } catch { }

            // This fallback ties the ID to both the machine name and the user name, so without a
            // cache file it changes if either of them changes.
            if (string.IsNullOrEmpty(combined)) {
                combined = "HOST:" + Environment.MachineName + "|USER:" + Environment.UserName;
            }

            using (SHA256 sha256 = SHA256.Create()) {
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(combined));
                // BitConverter yields "AB-CD-…" pairs; removing the dashes gives 64 upper-case hex
                // digits, of which the first 16 are used.
                string hex = BitConverter.ToString(hashBytes).Replace("-", "").ToUpperInvariant();
                
                string hwid = string.Format("HW-{0}-{1}-{2}-{3}", 
                    hex.Substring(0, 4), 
                    hex.Substring(4, 4), 
                    hex.Substring(8, 4), 
                    hex.Substring(12, 4));
                    
                // Cache HWID locally so later calls return the same value
                try {
                    string dir = Path.GetDirectoryName(hwidFile);
                    // If creating the folder or writing fails, the ID is still returned and is
                    // recomputed on the next call.
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    File.WriteAllText(hwidFile, hwid);
                } catch { }

                return hwid;
            }
        }
    }
}
