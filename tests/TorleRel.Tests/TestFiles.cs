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
