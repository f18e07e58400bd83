/*
 * Tests BridgeUpdateTransaction's checks on job folders, its refusal of candidates that failed
 * before, its pruning of old job folders, and its timeout on a helper that never gets ready.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TorleRel.Tests
{
    public class UpdateTransactionTests
    {
        /// <summary>
        /// A job id here is 32 lower-case hexadecimal characters.
        /// </summary>
        private const string Job = "0123456789abcdef0123456789abcdef";

        [Fact]
        public void RootAcceptsOnlyAJobFolderDirectlyUnderBridgeUpdate()
        {
            string root = TestFiles.NewFolder();
            // Root returns the folder that contains .bridge-update.
            Assert.Equal(root, BridgeUpdateTransaction.Root(Path.Combine(root, ".bridge-update", Job)));
            Assert.Throws<InvalidDataException>(() => BridgeUpdateTransaction.Root(Path.Combine(root, ".bridge-update", Job.ToUpperInvariant())));
            Assert.Throws<InvalidDataException>(() => BridgeUpdateTransaction.Root(Path.Combine(root, ".bridge-update", Job.Substring(1))));
            Assert.Throws<InvalidDataException>(() => BridgeUpdateTransaction.Root(Path.Combine(root, "other", Job)));
        }

        [Fact]
        public void PrepareRefusesACandidateThatFailedBefore()
        {
            string root = TestFiles.NewFolder();
            Directory.CreateDirectory(Path.Combine(root, ".bridge-update"));
            // The recorded hash is followed by a newline, and Prepare still matches it.
            File.WriteAllText(Path.Combine(root, ".bridge-update", "failed.sha256"), new string('a', 64) + "\n");

            Assert.Null(BridgeUpdateTransaction.Prepare(Path.Combine(root, "TorleRel.exe"), new BridgeUpdateOffer { Hash = new string('a', 64) }, null));
            // The refused Prepare returns null and creates no job folder.
            Assert.Empty(Directory.GetDirectories(Path.Combine(root, ".bridge-update")));
        }

        [Fact]
        public void RetainHistoryKeepsTheThreeNewestJobs()
        {
            string root = TestFiles.NewFolder();
            for (int i = 0; i < 5; i++)
            {
                // Each name is one letter repeated 32 times. The pause keeps the folders'
                // timestamps apart so "newest" has a clear order.
                Directory.CreateDirectory(Path.Combine(root, ".bridge-update", new string((char)('a' + i), 32)));
                Thread.Sleep(30);
            }
            BridgeUpdateTransaction.RetainHistory(root);
            // Of a to e, the three created last (c, d, e) survive.
            Assert.Equal(new[] { "ccc", "ddd", "eee" },
                Directory.GetDirectories(Path.Combine(root, ".bridge-update")).Select(d => Path.GetFileName(d).Substring(0, 3)).OrderBy(n => n));
        }

        [Fact]
        public void StartHelperEndsAHelperThatIsNotReadyInTime()
        {
            string directory = Path.Combine(TestFiles.NewFolder(), ".bridge-update", Job), pid = Path.Combine(directory, "pid");
            Directory.CreateDirectory(directory);
            BridgeUpdateTransaction.Save(directory, new BridgeUpdateJob { Nonce = Job });
            // The helper records its pid, then stays running past the wait without getting ready.
            File.WriteAllText(Path.Combine(directory, "updater.exe"), "#!/bin/sh\necho $$ > '" + pid + "'\nexec sleep 30\n");
            Process.Start("chmod", "+x " + Path.Combine(directory, "updater.exe")).WaitForExit();

            Assert.False(BridgeUpdateTransaction.StartHelper(directory));
            // GetProcessById throws ArgumentException when no process has that id, which shows
            // StartHelper ended the helper.
            Assert.Throws<ArgumentException>(() => Process.GetProcessById(int.Parse(File.ReadAllText(pid))));
        }
    }
}
