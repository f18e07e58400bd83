/*
 * Keeps a small JSON record of an update notice (id, version, acknowledged flag) in a given root
 * folder and rewrites it through a temporary file. PrepareCommit copies any existing record into a
 * working directory before writing a new one. Rollback uses that copy to put the old record back,
 * or deletes the file when there was none, but only while the current record still carries the
 * same id. AddToUrl adds the notice as query parameters until Acknowledge marks it seen. A static
 * lock serializes access within the process.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace TorleRel
{
    public sealed class BridgeUpdateNoticeRecord
    {
        public string Id;
        public string Version;
        public bool Acknowledged;
    }

    internal static class BridgeUpdateNotice
    {
        static readonly object gate = new object();

        /// <summary>
        /// Always writes a fresh record, so any earlier acknowledgement is dropped and the new
        /// notice shows as unacknowledged.
        /// </summary>
        internal static void Write(string root, string id, string version)
        {
            lock (gate)
            {
                Save(root, new BridgeUpdateNoticeRecord { Id = id, Version = version });
            }
        }

        internal static void PrepareCommit(string root, string directory, string id, string version)
        {
            string path = Path.Combine(root, "bridge-update-notice.json");
            // Overwrite is allowed so a copy left from an earlier commit in the same directory is
            // replaced. If no record exists, no copy is made, and Rollback then deletes instead of
            // restoring.
            if (File.Exists(path)) File.Copy(path, Path.Combine(directory, "notice-before.json"), true);
            Write(root, id, version);
        }

        internal static void Rollback(string root, string directory, string id)
        {
            lock (gate)
            {
                var current = Read(root);
                // A record with a different id belongs to a later commit and is left untouched.
                if (current == null || !string.Equals(current.Id, id, StringComparison.Ordinal)) return;
                string previous = Path.Combine(directory, "notice-before.json");
                if (File.Exists(previous))
                    Save(root, new JavaScriptSerializer().Deserialize<BridgeUpdateNoticeRecord>(File.ReadAllText(previous)));
                else
                    File.Delete(Path.Combine(root, "bridge-update-notice.json"));
            }
        }

        /// <summary>
        /// Returns null when no file exists. The lock is reentrant, so Rollback and Acknowledge can
        /// call this while already holding it.
        /// </summary>
        internal static BridgeUpdateNoticeRecord Read(string root)
        {
            lock (gate)
            {
                string path = Path.Combine(root, "bridge-update-notice.json");
                return File.Exists(path) ? new JavaScriptSerializer().Deserialize<BridgeUpdateNoticeRecord>(File.ReadAllText(path)) : null;
            }
        }

        /// <summary>
        /// Takes no lock itself, so callers must hold gate. The content is flushed to disk in the
        /// .tmp file first and then swapped in, so the target never holds a half-written record.
        /// </summary>
        static void Save(string root, BridgeUpdateNoticeRecord record)
        {
            string final = Path.Combine(root, "bridge-update-notice.json");
            string temporary = final + ".tmp";
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream))
            { writer.Write(new JavaScriptSerializer().Serialize(record)); writer.Flush(); stream.Flush(true); }
            if (File.Exists(final)) File.Replace(temporary, final, null);
            else File.Move(temporary, final);
        }

        internal static bool Acknowledge(string root, string id)
        {
            lock (gate)
            {
                var current = Read(root);
                if (current == null || !string.Equals(current.Id, id, StringComparison.Ordinal)) return false;
                // Saves only on the first acknowledgement but returns true for any matching id,
                // including repeats.
                if (!current.Acknowledged) { current.Acknowledged = true; Save(root, current); }
                return true;
            }
        }

        internal static string AddToUrl(string url, string hwid = null)
        {
            // Reads from the application base directory rather than from a root argument.
            var current = Read(AppDomain.CurrentDomain.BaseDirectory);
            if (current == null || current.Acknowledged) return url;
            var builder = new UriBuilder(url);
            string notice = "updateNotice=" + Uri.EscapeDataString(current.Id);
            if (!string.IsNullOrEmpty(hwid)) notice += "&hwid=" + Uri.EscapeDataString(hwid);
            if (!string.IsNullOrEmpty(current.Version)) notice += "&updatedVersion=" + Uri.EscapeDataString(current.Version);
            // UriBuilder.Query keeps its leading '?'. For example, "?a=1" becomes
            // "a=1&updateNotice=…", while an empty query gets no '&'.
            builder.Query = builder.Query.TrimStart('?') + (builder.Query.Length > 1 ? "&" : "") + notice;
            return builder.Uri.AbsoluteUri;
        }
    }
}
