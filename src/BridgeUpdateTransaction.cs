/*
 * Applies a self-update as a transaction in a '.bridge-update/<nonce>' folder beside the
 * executable. Prepare stages the candidate, an updater copy and job.xml, and StartHelper launches
 * the copy and waits for its handshake. In that helper, TryRunHelper holds transaction.lock while
 * Apply waits for the old process to exit, swaps the executable, starts it in trial mode and
 * writes committed once it reports ready. The trial process uses ConfigureTrial, ConfirmReady and
 * WaitForCommit. On failure Apply restores the backup and restarts with --update-recovered.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Linq;
using System.Xml.Serialization;

namespace TorleRel
{
    internal static class BridgeUpdateTransaction
    {
        /// <summary>
        /// Set only by ConfigureTrial; null means this process is not a trial run.
        /// </summary>
        private static string trialDirectory;
        /// <summary>
        /// True from ConfigureTrial until Apply writes the committed marker.
        /// </summary>
        internal static bool IsTrial
        {
            get
            {
                return trialDirectory != null &&
                    !File.Exists(Path.Combine(trialDirectory, "committed"));
            }
        }
        /// <summary>
        /// Defers an ordinary launch only while another process holds transaction.lock exclusively,
        /// as the helper does for all of Apply. Trial and recovered launches come from that helper
        /// and are never deferred.
        /// </summary>
        internal static bool ShouldDeferLaunch(string[] args)
        {
            if (IsTrial || args.Length > 0 && args[0] == "--update-recovered")
            {
                return false;
            }
            string pending = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                ".bridge-update", "transaction.lock");
            if (!File.Exists(pending))
            {
                return false;
            }
            try
            {
                using (File.Open(pending, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return false;
                }
            }
            catch (IOException)
            {
                return true;
            }
        }
        /// <summary>
        /// Accepts only a 32-lowercase-hex folder inside '.bridge-update' and returns the folder
        /// above it. Example: C:\App\.bridge-update\&lt;nonce&gt; gives C:\App, and any other
        /// layout throws.
        /// </summary>
        internal static string Root(string directory)
        {
            DirectoryInfo job = new DirectoryInfo(Path.GetFullPath(directory));
            if (!Regex.IsMatch(job.Name, @"\A[a-f0-9]{32}\z") ||
                job.Parent == null || job.Parent.Name != ".bridge-update")
            {
                throw new InvalidDataException("Invalid update transaction directory.");
            }
            return job.Parent.Parent.FullName;
        }
        private static BridgeUpdateOffer Offer(BridgeUpdateJob job)
        {
            return new BridgeUpdateOffer
            {
                Version = BridgeUpdateClient.Normalize(new Version(job.Version)),
                Hash = job.Hash,
                Size = job.Size
            };
        }
        internal static void Save(string directory, BridgeUpdateJob job)
        {
            // CreateNew throws if job.xml already exists, so a job is written once per folder.
            using (FileStream stream = new FileStream(
                Path.Combine(directory, "job.xml"), FileMode.CreateNew))
            {
                new XmlSerializer(typeof(BridgeUpdateJob)).Serialize(stream, job);
            }
        }
        private static BridgeUpdateJob Load(string directory)
        {
            using (FileStream stream = File.OpenRead(
                Path.Combine(directory, "job.xml")))
            {
                return (BridgeUpdateJob)new XmlSerializer(typeof(BridgeUpdateJob))
                    .Deserialize(stream);
            }
        }
        /// <summary>
        /// Rejects a job unless its nonce matches the folder name, TargetName is a bare file name
        /// ending in .exe, and OriginalHash is 64 lowercase hex digits. The returned path therefore
        /// stays in the app directory.
        /// </summary>
        private static string Target(string directory, BridgeUpdateJob job)
        {
            if (job.Nonce != new DirectoryInfo(directory).Name ||
                string.IsNullOrEmpty(job.TargetName) ||
                Path.GetFileName(job.TargetName) != job.TargetName ||
                !job.TargetName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                !Regex.IsMatch(job.OriginalHash ?? "", @"\A[a-f0-9]{64}\z"))
            {
                throw new InvalidDataException("Invalid update job.");
            }
            return Path.Combine(Root(directory), job.TargetName);
        }
        /// <summary>
        /// Write failures are swallowed so journaling never interrupts an update or its rollback.
        /// </summary>
        private static void Journal(string directory, string state, Exception error = null)
        {
            try
            {
                File.AppendAllText(Path.Combine(directory, "journal.log"),
                    DateTime.UtcNow.ToString("o") + " " + state +
                    (error == null ? "" : " " + error) + Environment.NewLine);
            }
            catch { }
        }
        private static void ClearState(string directory)
        {
            // Removes the status file that StartPrepared writes; errors are ignored.
            try { File.Delete(Path.Combine(Root(directory), "bridge_state.json")); }
            catch { }
        }
        /// <summary>
        /// Returns true only after the new process confirms readiness and committed is written. The
        /// stopped, replaced and child values record progress so the catch block undoes only the
        /// steps that completed.
        /// </summary>
        internal static bool Apply(string directory, BridgeUpdateJob job,
            IBridgeUpdateRuntime runtime, Action<string, BridgeUpdateOffer> verify)
        {
            string target = Target(directory, job);
            string candidate = Path.Combine(directory, "candidate.exe");
            string backup = Path.Combine(directory, "previous.exe");
            bool stopped = false;
            bool replaced = false;
            int child = -1;
            try
            {
                // If the old process does not exit, nothing has changed yet, so the job is
                // abandoned without recovery.
                if (!runtime.WaitForParent(job.ParentPid, job.ParentStarted))
                {
                    Journal(directory, "parent-still-running", null);
                    return false;
                }
                stopped = true;
                verify(candidate, Offer(job));
                // Confirms the installed file is still the one Prepare hashed, so previous.exe
                // will hold that known original after the swap.
                if (BridgeUpdateClient.HashFile(target) != job.OriginalHash)
                {
                    throw new IOException("Installed executable changed during staging.");
                }
                // Moves the candidate over the target and the old target to previous.exe in one
                // call.
                File.Replace(candidate, target, backup, true);
                replaced = true;
                Journal(directory, "replaced", null);
                // ConfigureTrial in the new process checks this directory and nonce against
                // job.xml.
                child = runtime.Start(target,
                    "--update-trial \"" + directory + "\" " + job.Nonce);
                if (!runtime.WaitForReady(child,
                    Path.Combine(directory, "ready"), job.Nonce))
                {
                    throw new IOException("New executable did not confirm readiness.");
                }
                BridgeUpdateNotice.PrepareCommit(Root(directory), directory,
                    job.Nonce, job.Version);
                // WaitForCommit compares this hash. Once the file exists, IsTrial turns false in
                // the new process.
                File.WriteAllText(Path.Combine(directory, "committed"), job.Hash);
                Journal(directory, "committed", null);
                return true;
            }
            catch (Exception error)
            {
                Journal(directory, "update-failed", error);
                try { BridgeUpdateNotice.Rollback(Root(directory), directory, job.Nonce); }
                catch (Exception noticeError)
                {
                    Journal(directory, "notice-rollback-failed", noticeError);
                }
                try
                {
                    // The recorded hash makes Prepare refuse the same offer later. It is written
                    // only after the old process had exited.
                    if (stopped)
                    {
                        try
                        {
                            File.WriteAllText(Path.Combine(Root(directory),
                                ".bridge-update", "failed.sha256"), job.Hash);
                        }
                        catch (Exception markerError)
                        {
                            Journal(directory, "failed-candidate-marker-unavailable",
                                markerError);
                        }
                    }
                    // The trial child is stopped first so the target can be replaced. previous.exe
                    // must still match the original hash, and the rejected executable is kept as
                    // failed.exe.
                    if (replaced)
                    {
                        if (child >= 0) { runtime.Stop(child); }
                        if (BridgeUpdateClient.HashFile(backup) != job.OriginalHash)
                        {
                            throw new IOException("Backup integrity check failed.");
                        }
                        File.Replace(backup, target,
                            Path.Combine(directory, "failed.exe"), true);
                        Journal(directory, "rolled-back", null);
                    }
                    if (stopped)
                    {
                        // This flag lets the restarted executable run even though this helper
                        // still holds transaction.lock.
                        runtime.Start(target, "--update-recovered");
                    }
                }
                catch (Exception recoveryError)
                {
                    Journal(directory, "recovery-failed-backup-retained",
                        recoveryError);
                }
                return false;
            }
            finally
            {
                ClearState(directory);
            }
        }
        /// <summary>
        /// Returns false unless the sole argument is --apply-update. Otherwise it acts as the
        /// helper and returns true even when the update fails, journaling the error. Its base
        /// directory is the job folder, where Prepare copied updater.exe.
        /// </summary>
        internal static bool TryRunHelper(string[] args)
        {
            if (args.Length != 1 || args[0] != "--apply-update")
            {
                return false;
            }
            string directory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(
                Path.DirectorySeparatorChar);
            try
            {
                string root = Root(directory);
                BridgeUpdateJob job = Load(directory);
                string target = Target(directory, job);
                BridgeUpdateClient.VerifyCandidate(
                    Path.Combine(directory, "candidate.exe"), Offer(job));
                if (BridgeUpdateClient.HashFile(target) != job.OriginalHash)
                {
                    throw new IOException("Installed executable changed.");
                }
                // The lock stays held through Apply, so ordinary launches defer and RetainHistory
                // cannot prune. helper-ready is written only once the lock is held.
                using (FileStream marked = new FileStream(
                    Path.Combine(root, ".bridge-update", "transaction.lock"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    File.WriteAllText(Path.Combine(directory, "helper-ready"),
                        job.Nonce);
                    Apply(directory, job, new BridgeUpdateRuntime(),
                        BridgeUpdateClient.VerifyCandidate);
                }
            }
            catch (Exception error) { Journal(directory, "helper-failed", error); }
            return true;
        }
        /// <summary>
        /// Needs exactly the directory and nonce, that the running executable is the job's target,
        /// and that it matches the offered hash. Any mismatch throws before trialDirectory is set.
        /// </summary>
        internal static void ConfigureTrial(string[] args)
        {
            if (args.Length == 0 || args[0] != "--update-trial")
            {
                return;
            }
            if (args.Length != 3)
            {
                throw new InvalidDataException("Invalid startup confirmation arguments.");
            }
            string directory = Path.GetFullPath(args[1]);
            string executable = System.Reflection.Assembly
                .GetExecutingAssembly().Location;
            BridgeUpdateJob job = Load(directory);
            if (Path.GetFullPath(Target(directory, job)) !=
                Path.GetFullPath(executable) || job.Nonce != args[2])
            {
                throw new InvalidDataException("Invalid startup confirmation job.");
            }
            BridgeUpdateClient.VerifyCandidate(executable, Offer(job));
            trialDirectory = directory;
        }
        internal static void ConfirmReady()
        {
            if (trialDirectory == null) { return; }
            // Content is '<nonce>|<pid>', since the trial directory is named by the nonce.
            File.WriteAllText(Path.Combine(trialDirectory, "ready"),
                new DirectoryInfo(trialDirectory).Name + "|" +
                Process.GetCurrentProcess().Id);
        }
        /// <summary>
        /// Polls every 100 ms for up to 15 seconds until committed holds the job hash, then writes
        /// the notice unless one for this nonce exists. IOException from racing writes is retried,
        /// and a timeout returns false.
        /// </summary>
        internal static bool WaitForCommit()
        {
            if (trialDirectory == null) { return true; }
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < 15)
            {
                try
                {
                    string marker = Path.Combine(trialDirectory, "committed");
                    BridgeUpdateJob job = Load(trialDirectory);
                    if (File.Exists(marker) && File.ReadAllText(marker) == job.Hash)
                    {
                        BridgeUpdateNoticeRecord notice = BridgeUpdateNotice.Read(Root(trialDirectory));
                        if (notice == null || notice.Id != job.Nonce)
                        {
                            BridgeUpdateNotice.Write(Root(trialDirectory), job.Nonce, job.Version);
                        }
                        return true;
                    }
                }
                catch (IOException) { }
                Thread.Sleep(100);
            }
            return false;
        }
        /// <summary>
        /// Deletes any old helper-ready first so a stale marker is not taken as the handshake.
        /// After the helper answers with the nonce, canInstall is checked again and reserveInstall
        /// called. True leaves the helper running, since only the Process object is disposed, and
        /// any refusal kills it.
        /// </summary>
        internal static bool StartHelper(string directory,
            Func<bool> canInstall = null, Func<bool> reserveInstall = null)
        {
            if (canInstall != null && !canInstall())
            {
                return false;
            }
            BridgeUpdateJob job = Load(directory);
            File.Delete(Path.Combine(directory, "helper-ready"));
            Process process = Process.Start(new ProcessStartInfo(
                Path.Combine(directory, "updater.exe"), "--apply-update")
            { WorkingDirectory = Root(directory), UseShellExecute = false,
                CreateNoWindow = true });
            try
            {
                Stopwatch clock = Stopwatch.StartNew();
                while (clock.Elapsed.TotalSeconds < 10 && !process.HasExited)
                {
                    string marker = Path.Combine(directory, "helper-ready");
                    try
                    {
                        if (File.Exists(marker) &&
                            File.ReadAllText(marker) == job.Nonce)
                        {
                            if ((canInstall == null || canInstall()) &&
                                (reserveInstall == null || reserveInstall()))
                            {
                                return true;
                            }
                            process.Kill();
                            process.WaitForExit(10000);
                            return false;
                        }
                    }
                    catch (IOException) { }
                    Thread.Sleep(100);
                }
                // Timeout or an early helper exit counts as not started; a helper still running is
                // killed, so it cannot apply later without the checks above.
                if (!process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit(10000);
                }
                return false;
            }
            finally { process.Dispose(); }
        }
        /// <summary>
        /// Returns null when failed.sha256 holds the offer's hash, otherwise the new job folder.
        /// job.xml is saved last, after the download and updater copy, so a folder with job.xml is
        /// fully staged. This process's id and start ticks are recorded for Apply's wait, and any
        /// failure removes the folder and rethrows.
        /// </summary>
        internal static string Prepare(string currentExe, BridgeUpdateOffer offer, string token)
        {
            string appDirectory = Path.GetDirectoryName(currentExe);
            RetainHistory(appDirectory);
            string failed = Path.Combine(appDirectory, ".bridge-update", "failed.sha256");
            if (File.Exists(failed) &&
                File.ReadAllText(failed).Trim() == offer.Hash)
            {
                return null;
            }
            // The N format gives 32 lowercase hex digits, the only folder name Root accepts.
            string nonce = Guid.NewGuid().ToString("N");
            string directory = Path.Combine(appDirectory, ".bridge-update", nonce);
            Directory.CreateDirectory(directory);
            try
            {
                using (Process self = Process.GetCurrentProcess())
                {
                    BridgeUpdateJob job = new BridgeUpdateJob {
                        TargetName = Path.GetFileName(currentExe),
                        Version = offer.Version.ToString(),
                        Size = offer.Size,
                        Hash = offer.Hash,
                        OriginalHash = BridgeUpdateClient.HashFile(currentExe),
                        Nonce = nonce, ParentPid = self.Id,
                        ParentStarted = self.StartTime.ToUniversalTime().Ticks
                    };
                    BridgeUpdateClient.Download(offer, Path.Combine(directory, "candidate.exe"), token);
                    File.Copy(currentExe, Path.Combine(directory, "updater.exe"), false);
                    Save(directory, job);
                }
                return directory;
            }
            catch
            {
                ClearState(directory);
                RemoveJob(appDirectory, directory);
                throw;
            }
        }
        /// <summary>
        /// Re-verifies the staged candidate and shows an updating status in bridge_state.json while
        /// the helper starts. The status file is removed when StartHelper returns, whether or not
        /// the helper started.
        /// </summary>
        internal static bool StartPrepared(string directory, Func<bool> canInstall,
            Func<bool> reserveInstall = null)
        {
            if (!canInstall())
            {
                return false;
            }
            BridgeUpdateJob job = Load(directory);
            BridgeUpdateClient.VerifyCandidate(Path.Combine(directory, "candidate.exe"), Offer(job));
            File.WriteAllText(Path.Combine(Root(directory), "bridge_state.json"), "{\"status\":\"updating\",\"msg\":\"กำลังเตรียมอัปเดตระบบ กรุณารอสักครู่...\"}");
            try { return StartHelper(directory, canInstall, reserveInstall); }
            finally { ClearState(directory); }
        }
        /// <summary>
        /// Applies no activity gating. A previously failed hash gives false without downloading.
        /// </summary>
        internal static bool StageAndStart(string currentExe, BridgeUpdateOffer offer, string token)
        {
            string directory = Prepare(currentExe, offer, token);
            return directory != null &&
                StartPrepared(directory, () => true, null);
        }
        /// <summary>
        /// Deletes only a folder whose computed root matches the given one, that is not a reparse
        /// point and that has no subfolders. A non-job name makes Root throw, which is caught, and
        /// a partly deleted folder can remain.
        /// </summary>
        private static void RemoveJob(string root, string directory)
        {
            try
            {
                if (!string.Equals(Path.GetFullPath(root)
                        .TrimEnd(Path.DirectorySeparatorChar), Root(directory),
                        StringComparison.OrdinalIgnoreCase) ||
                    (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0 ||
                    Directory.GetDirectories(directory).Length != 0)
                {
                    return;
                }
                foreach (string file in Directory.GetFiles(directory))
                {
                    File.Delete(file);
                }
                Directory.Delete(directory);
            }
            catch {}
        }
        /// <summary>
        /// Keeps the three newest job folders by creation time, so five jobs lose the two oldest.
        /// Nothing is pruned when .bridge-update is missing or a reparse point, or while a helper
        /// holds transaction.lock.
        /// </summary>
        internal static void RetainHistory(string root)
        {
            string parent = Path.Combine(root, ".bridge-update");
            if (!Directory.Exists(parent) ||
                (File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0)
            {
                return;
            }
            try
            {
                using (new FileStream(Path.Combine(parent, "transaction.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    DirectoryInfo[] jobs = new DirectoryInfo(parent).GetDirectories()
                        .Where(d => Regex.IsMatch(d.Name, @"\A[a-f0-9]{32}\z") &&
                            (d.Attributes & FileAttributes.ReparsePoint) == 0)
                        .OrderByDescending(d => d.CreationTimeUtc).ToArray();
                    foreach (DirectoryInfo stale in jobs.Skip(3))
                    {
                        RemoveJob(root, stale.FullName);
                    }
                }
            }
            catch (IOException) { }
        }
    }
}
