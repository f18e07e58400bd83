/*
 * Tests how the server address is resolved and how BridgeUpdateTransaction.Apply runs a trial of a
 * new build. The Runtime fake stands in for process control. Stage builds a folder with an old
 * executable and a candidate. Apply then either commits the candidate or restores the old build,
 * depending on whether the trial run confirms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace TorleRel.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void ServerAddressPrefersArgumentThenConfigThenServerFile()
        {
            // ResolveServerUrl reads these files from the test binary's base directory. The
            // finally block deletes them so no other test sees them.
            string serverFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SERVER_URL.txt");
            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".bridge_config.json");
            try
            {
                File.WriteAllText(serverFile, "http://localhost:3000");
                Assert.Equal("https://webapp.example", Program.ResolveServerUrl(new string[0]));
                File.WriteAllText(serverFile, "https://server.example");
                Assert.Equal("https://server.example", Program.ResolveServerUrl(new string[0]));
                File.WriteAllText(config, "{ \"webUrl\": \"https://config.example\" }");
                Assert.Equal("https://config.example", Program.ResolveServerUrl(new string[0]));
                Assert.Equal("http://127.0.0.1:8790", Program.ResolveServerUrl(new[] { "http://127.0.0.1:8790" }));
            }
            finally { File.Delete(serverFile); File.Delete(config); }
        }

        /// <summary>
        /// Plays the old program's side: the new build confirms when started for a trial only if
        /// told to.
        /// </summary>
        private sealed class Runtime : IBridgeUpdateRuntime
        {
            internal bool Confirm;
            internal readonly List<string> Started = new List<string>();
            internal readonly List<int> Stopped = new List<int>();
            public bool WaitForParent(int pid, long started) { return true; }
            public int Start(string path, string arguments)
            {
                Started.Add(arguments);
                // Confirmation writes "nonce|42" to the job's ready file, matching what
                // WaitForReady expects, because 42 is the pid that Start returns.
                if (Confirm && arguments.StartsWith("--update-trial"))
                    File.WriteAllText(Path.Combine(Path.GetDirectoryName(path), ".bridge-update", Nonce, "ready"), Nonce + "|42");
                return 42;
            }
            /// <summary>
            /// A process counts as ready only when the ready file exists and holds exactly the
            /// nonce, a bar, and that pid.
            /// </summary>
            public bool WaitForReady(int pid, string readyFile, string nonce) { return File.Exists(readyFile) && File.ReadAllText(readyFile) == nonce + "|" + pid; }
            public void Stop(int pid) { Stopped.Add(pid); }
            internal const string Nonce = "0123456789abcdef0123456789abcdef";
        }

        /// <summary>
        /// Lays out root/TorleRel.exe holding "old build" and
        /// root/.bridge-update/&lt;nonce&gt;/candidate.exe holding "new build". The job carries the
        /// hashes of both files so Apply can check each side.
        /// </summary>
        private static BridgeUpdateJob Stage(out string root, out string directory)
        {
            root = TestFiles.NewFolder();
            directory = Path.Combine(root, ".bridge-update", Runtime.Nonce);
            Directory.CreateDirectory(directory);
            string target = Path.Combine(root, "TorleRel.exe");
            File.WriteAllText(target, "old build");
            File.WriteAllText(Path.Combine(directory, "candidate.exe"), "new build");
            return new BridgeUpdateJob {
                TargetName = "TorleRel.exe", Version = "1.0.1.0", Nonce = Runtime.Nonce,
                Hash = BridgeUpdateClient.HashFile(Path.Combine(directory, "candidate.exe")),
                OriginalHash = BridgeUpdateClient.HashFile(target)
            };
        }

        [Fact]
        public void ApplyCommitsABuildThatConfirms()
        {
            string root, directory;
            BridgeUpdateJob job = Stage(out root, out directory);
            Runtime runtime = new Runtime { Confirm = true };

            // On success the target holds the candidate and a "committed" file records its hash.
            // The notice id is the nonce, and exactly one process was started, with the trial
            // arguments.
            Assert.True(BridgeUpdateTransaction.Apply(directory, job, runtime, delegate { }));
            Assert.Equal("new build", File.ReadAllText(Path.Combine(root, "TorleRel.exe")));
            Assert.Equal(job.Hash, File.ReadAllText(Path.Combine(directory, "committed")));
            Assert.Equal(Runtime.Nonce, BridgeUpdateNotice.Read(root).Id);
            Assert.Equal(new[] { "--update-trial \"" + directory + "\" " + Runtime.Nonce }, runtime.Started);
        }

        [Fact]
        public void ApplyRollsBackABuildThatDoesNotConfirm()
        {
            string root, directory;
            BridgeUpdateJob job = Stage(out root, out directory);
            Runtime runtime = new Runtime();

            // Without a ready file, Apply returns false and the old build is restored.
            Assert.False(BridgeUpdateTransaction.Apply(directory, job, runtime, delegate { }));
            Assert.Equal("old build", File.ReadAllText(Path.Combine(root, "TorleRel.exe")));
            // The candidate's hash goes into failed.sha256, which Prepare checks in
            // UpdateTransactionTests before accepting the same candidate again.
            Assert.Equal(job.Hash, File.ReadAllText(Path.Combine(root, ".bridge-update", "failed.sha256")));
            // The unconfirmed trial process, pid 42, is stopped, and a second start runs with
            // --update-recovered. No notice is left behind.
            Assert.Equal(new[] { 42 }, runtime.Stopped);
            Assert.Equal("--update-recovered", runtime.Started[1]);
            Assert.Null(BridgeUpdateNotice.Read(root));
        }
    }
}
