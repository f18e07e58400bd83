using System;
using System.IO;
using Xunit;

// Tests share the base directory, the environment and the local port, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorleRel.Tests
{
    internal static class TestFiles
    {
        /// <summary>
        /// A stand-in from the repository's stubs/ folder.
        /// </summary>
        internal static string Stub(string name)
        {
            DirectoryInfo folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs"))) folder = folder.Parent;
            return Path.Combine(folder.FullName, "stubs", name);
        }

        internal static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "torlerel-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Points STUBS_LOG at a new file, where the stand-ins record how they were started.
        /// </summary>
        internal static string NewStubsLog()
        {
            string log = Path.Combine(NewFolder(), "stubs.log");
            Environment.SetEnvironmentVariable("STUBS_LOG", log);
            return log;
        }

        /// <summary>
        /// What a stand-in recorded, once it has written it (it starts as its own process).
        /// </summary>
        internal static string ReadStubsLog(string log)
        {
            for (int i = 0; i < 100 && !File.Exists(log); i++) System.Threading.Thread.Sleep(100);
            return File.ReadAllText(log);
        }

        /// <summary>
        /// Puts stubs/ first on PATH and returns the PATH to put back.
        /// </summary>
        internal static string PutStubsFirstOnPath()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(Stub("adb")) + Path.PathSeparator + path);
            return path;
        }

        /// <summary>
        /// Writes the stand-in's phone list and points ADB_DEVICES at it.
        /// </summary>
        internal static void ListPhones(params string[] lines)
        {
            string list = Path.Combine(NewFolder(), "devices.txt");
            File.WriteAllLines(list, lines);
            Environment.SetEnvironmentVariable("ADB_DEVICES", list);
        }
    }
}
