/*
 * Checks for a newer build of this executable, downloads and verifies it, and supervises a trial
 * run of it. Discover fetches JSON metadata from the update origin, and ParseMetadata turns it
 * into an offer of version, SHA-256, size and a download URL bound to that origin. ShouldUpdate
 * compares the offer with the running version. Download streams the file within the offered size,
 * and VerifyCandidate checks its size, hash, assembly name and versions. Rate limiting (429 or
 * 503) surfaces as BridgeUpdateDeferredException carrying a clamped retry time, and
 * BridgeUpdateRuntime waits out a parent process, starts the candidate and waits for a nonce file
 * proving it is ready.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace TorleRel {
    internal sealed class BridgeUpdateOffer { public Version Version; public string Hash; public long Size; public Uri Download; }
    /// <summary>
    /// RetryAt is a UTC time computed by RetryTime from the server's Retry-After header.
    /// </summary>
    internal sealed class BridgeUpdateDeferredException : IOException { internal readonly DateTime RetryAt; internal BridgeUpdateDeferredException(DateTime retryAt) : base("Update delivery is queued.") { RetryAt = retryAt; } }
    internal static class BridgeUpdateClient {
        /// <summary>
        /// 20 MiB upper bound for an update file.
        /// </summary>
        internal const long MaxBytes = 20L * 1024L * 1024L;
        internal static Version Normalize(Version version) { return new Version(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision)); }
        internal static void ValidateOrigin(Uri origin) {
            // Accepts https for any host and http only for a loopback host, and rejects any user
            // info in the URI.
            if (!origin.IsAbsoluteUri || (!string.Equals(origin.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) && (origin.Scheme != Uri.UriSchemeHttp || !origin.IsLoopback)) || !string.IsNullOrEmpty(origin.UserInfo))
                throw new InvalidDataException("A secure update origin is required.");
        }
        internal static BridgeUpdateOffer ParseMetadata(string json, Uri origin) {
            ValidateOrigin(origin);
            Dictionary<string, object> data = new JavaScriptSerializer { MaxJsonLength = 65536 }.Deserialize<Dictionary<string, object>>(json);
            // success must be a JSON boolean true; the string "true" is rejected.
            if (data == null || !data.ContainsKey("success") || !(data["success"] is bool) || !(bool)data["success"]) throw new InvalidDataException("Update metadata unavailable.");
            Version version; string versionText = Convert.ToString(data["version"], CultureInfo.InvariantCulture);
            // Requires three or four dot-separated numeric parts, so "1.2" and "v1.2.3" both fail.
            if (!Regex.IsMatch(versionText, @"^\d+\.\d+\.\d+(?:\.\d+)?$") || !Version.TryParse(versionText, out version)) throw new InvalidDataException("Invalid update version.");
            string hash = Convert.ToString(data["sha256"], CultureInfo.InvariantCulture); long size;
            // The hash must be exactly 64 hex digits, and the size must lie between 30000 bytes
            // and MaxBytes.
            if (!Regex.IsMatch(hash, @"\A[a-fA-F0-9]{64}\z") || !long.TryParse(Convert.ToString(data["size"], CultureInfo.InvariantCulture), out size) || size < 30000L || size > MaxBytes) throw new InvalidDataException("Invalid update integrity metadata.");
            // immutableDownloadUrl takes precedence; downloadUrl is read only when it is absent.
            object url; if (!data.TryGetValue("immutableDownloadUrl", out url) && !data.TryGetValue("downloadUrl", out url)) throw new InvalidDataException("Missing update download URL.");
            Uri download = new Uri(origin, Convert.ToString(url, CultureInfo.InvariantCulture));
            // A relative URL is resolved against origin, and the result must share its scheme,
            // host and port, so an absolute URL to another host fails here.
            if (download.GetLeftPart(UriPartial.Authority) != origin.GetLeftPart(UriPartial.Authority) || !string.IsNullOrEmpty(download.UserInfo) || !string.IsNullOrEmpty(download.Fragment)) throw new InvalidDataException("Update download must use the configured origin.");
            return new BridgeUpdateOffer { Version = Normalize(version), Hash = hash.ToLowerInvariant(), Size = size, Download = download };
        }
        internal static bool ShouldUpdate(Version current, BridgeUpdateOffer offer) { return offer.Version.CompareTo(Normalize(current)) > 0; }
        internal static string HashFile(string path) { using (FileStream stream = File.OpenRead(path)) using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
        internal static void VerifyCandidate(string path, BridgeUpdateOffer offer) {
            if (new FileInfo(path).Length != offer.Size || HashFile(path) != offer.Hash) throw new InvalidDataException("Update file integrity check failed.");
            AssemblyName name = AssemblyName.GetAssemblyName(path); Version version;
            // Besides size and hash, both the assembly version and the file version must equal the
            // offered version, with the assembly named TorleRel.
            if (name.Name != "TorleRel" || !Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion, out version) || Normalize(version) != offer.Version || Normalize(name.Version) != offer.Version) throw new InvalidDataException("Update executable identity/version mismatch.");
        }
        internal static DateTime RetryTime(string advice, DateTime now, int jitter) {
            // Retry-After may be seconds or an HTTP date. A date becomes the seconds from now,
            // floored at 0, and anything unparsable gives 30.
            int seconds; if (!int.TryParse(advice, out seconds)) { DateTime date; seconds = DateTime.TryParse(advice, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out date) ? (int)Math.Max(0, Math.Min(300, (date - now).TotalSeconds)) : 30; }
            // The delay is clamped to 15–300 seconds, and then 0–15 seconds of jitter are added.
            // For example, "120" with jitter 7 gives now + 127 s, and a past date gives now + 15 s
            // plus jitter.
            return now.AddSeconds(Math.Max(15, Math.Min(300, seconds)) + Math.Max(0, Math.Min(15, jitter)));
        }
        /// <summary>
        /// Returns a value from 0 to range - 1, drawn from a cryptographic random source; range
        /// must be positive.
        /// </summary>
        internal static int Jitter(int range) { byte[] data = new byte[4]; using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(data); return (int)(BitConverter.ToUInt32(data, 0) % (uint)range); }
        private static HttpWebResponse Request(Uri uri, string token, int timeout = 15000) {
            // Redirects are turned off, so a 3xx answer throws instead of being followed off the
            // origin. Caching is bypassed.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri); request.Timeout = timeout; request.ReadWriteTimeout = 15000; request.AllowAutoRedirect = false; request.UserAgent = "TorleRel/" + Assembly.GetExecutingAssembly().GetName().Version; request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            if (!string.IsNullOrEmpty(token)) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            // Any status other than 200 that arrives without an exception is rejected here.
            try { HttpWebResponse response = (HttpWebResponse)request.GetResponse(); if (response.StatusCode != HttpStatusCode.OK) { response.Dispose(); throw new InvalidDataException("Unexpected update response."); } return response; }
            catch (WebException error) { using (HttpWebResponse rejected = error.Response as HttpWebResponse) if (rejected != null && (rejected.StatusCode == (HttpStatusCode)429 || rejected.StatusCode == HttpStatusCode.ServiceUnavailable)) throw new BridgeUpdateDeferredException(RetryTime(rejected.Headers["Retry-After"], DateTime.UtcNow, Jitter(16))); throw; }
        }
        internal static BridgeUpdateOffer Discover(Uri origin, string token) {
            ValidateOrigin(origin);
            // The tick count makes each metadata URL unique.
            Uri uri = new Uri(origin, "/api/bridge/latest?t=" + DateTime.UtcNow.Ticks);
            using (HttpWebResponse response = Request(uri, token)) using (Stream stream = response.GetResponseStream()) using (MemoryStream buffer = new MemoryStream()) {
                // A metadata body larger than 64 KiB throws before parsing.
                CopyBounded(stream, buffer, 65536, false); return ParseMetadata(Encoding.UTF8.GetString(buffer.ToArray()), origin);
            }
        }
        internal static void Download(BridgeUpdateOffer offer, string path, string token) {
            // CreateNew fails if the path already exists, so the caller must pass a fresh path.
            using (HttpWebResponse response = Request(offer.Download, token, 45000)) using (Stream stream = response.GetResponseStream()) using (FileStream file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                // A declared Content-Length is checked up front. When it is absent (-1), only the
                // byte count in CopyBounded is enforced.
                if (response.ContentLength >= 0 && response.ContentLength != offer.Size) throw new InvalidDataException("Update response size mismatch.");
                CopyBounded(stream, file, offer.Size, true); file.Flush(true);
            }
            // Runs after the using block, so the file is closed before it is hashed and read for
            // its assembly identity.
            VerifyCandidate(path, offer);
        }
        internal static void CopyBounded(Stream source, Stream target, long limit, bool exact) {
            Stopwatch clock = Stopwatch.StartNew(); byte[] buffer = new byte[65536]; long total = 0; int count;
            // Checks the byte limit and a 60-second total transfer time after every read; a chunk
            // that crosses the limit is never written.
            while ((count = source.Read(buffer, 0, buffer.Length)) != 0) { total += count; if (total > limit || clock.Elapsed.TotalSeconds > 60) throw new InvalidDataException("Update transfer limit exceeded."); target.Write(buffer, 0, count); }
            // With exact set, a short stream also fails, so a download must match offer.Size byte
            // for byte.
            if (exact && total != limit) throw new InvalidDataException("Incomplete update transfer.");
        }
    }
    /// <summary>
    /// ParentStarted is compared with the parent's start time in UTC ticks.
    /// </summary>
    public sealed class BridgeUpdateJob { public string TargetName; public string Version; public string Hash; public string OriginalHash; public string Nonce; public long Size; public int ParentPid; public long ParentStarted; }
    internal interface IBridgeUpdateRuntime { bool WaitForParent(int pid, long started); int Start(string path, string arguments); bool WaitForReady(int pid, string readyFile, string nonce); void Stop(int pid); }
    internal sealed class BridgeUpdateRuntime : IBridgeUpdateRuntime {
        private Process child;
        /// <summary>
        /// Returns true when the parent is gone: either no process has that id, or one does but
        /// with another start time, meaning the id was reused. Otherwise it waits up to 30 seconds
        /// and reports whether the parent exited.
        /// </summary>
        public bool WaitForParent(int pid, long started) { try { using (Process parent = Process.GetProcessById(pid)) { if (parent.StartTime.ToUniversalTime().Ticks != started) return true; return parent.WaitForExit(30000); } } catch (ArgumentException) { return true; } }
        /// <summary>
        /// Stores the started process in child, which WaitForReady and Stop depend on, so Start
        /// must be called first.
        /// </summary>
        public int Start(string path, string arguments) { child = Process.Start(new ProcessStartInfo(path, arguments) { WorkingDirectory = Path.GetDirectoryName(path), UseShellExecute = false }); return child.Id; }
        public bool WaitForReady(int pid, string readyFile, string nonce) {
            Stopwatch wait = Stopwatch.StartNew();
            while (wait.Elapsed.TotalSeconds < 45 && !child.HasExited) {
                // The ready file must contain exactly "nonce|pid", and after a match the child
                // must still be running two seconds later to count as ready. Read errors while the
                // file is being written are retried.
                try { if (File.Exists(readyFile) && File.ReadAllText(readyFile) == nonce + "|" + pid) return !child.WaitForExit(2000); } catch (IOException) { }
                System.Threading.Thread.Sleep(100);
            }
            // Reaching 45 seconds, or the child exiting early, means not ready.
            return false;
        }
        /// <summary>
        /// Kills only the process this instance started and only if pid matches; it throws if that
        /// process has not stopped within 10 seconds.
        /// </summary>
        public void Stop(int pid) { if (child != null && child.Id == pid && !child.HasExited) { child.Kill(); if (!child.WaitForExit(10000)) throw new IOException("Trial process did not stop."); } }
    }
}
