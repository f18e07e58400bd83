using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace TorleRel.Tests
{
    public class LoggerAndHardwareIdTests
    {
        [Fact]
        public void PurgeDeletesOnlyOldBridgeLogs()
        {
            string logs = BridgeLogger.GetLogsDirectory();
            string old = Path.Combine(logs, "bridge_2020-01-01.log"), recent = Path.Combine(logs, "bridge_test-recent.log"), other = Path.Combine(logs, "other_test.log");
            foreach (string file in new[] { old, recent, other }) File.WriteAllText(file, "line");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-91));
            File.SetLastWriteTime(recent, DateTime.Now.AddDays(-89));
            File.SetLastWriteTime(other, DateTime.Now.AddDays(-91));
            try
            {
                BridgeLogger.PurgeOldLogs(90);
                Assert.False(File.Exists(old));
                Assert.True(File.Exists(recent));
                Assert.True(File.Exists(other));
            }
            finally { File.Delete(old); File.Delete(recent); File.Delete(other); }
        }

        [Fact]
        public void HardwareIdHasItsFormAndStaysTheSame()
        {
            string id = HardwareIdProvider.GetHardwareId();
            Assert.Matches(new Regex(@"\AHW-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}\z"), id);
            Assert.Equal(id, HardwareIdProvider.GetHardwareId());
        }
    }
}
