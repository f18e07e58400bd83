/*
 * Tests BridgeUpdateNotice. Rollback puts back the notice that PrepareCommit replaced, but only if
 * the current notice still carries the update's id. Acknowledge marks a notice only when the id
 * matches.
 */
using System.IO;
using Xunit;

namespace TorleRel.Tests
{
    public class UpdateNoticeTests
    {
        [Fact]
        public void RollbackRestoresTheEarlierNoticeAndLeavesANewerOneAlone()
        {
            string root = TestFiles.NewFolder(), job = TestFiles.NewFolder();
            BridgeUpdateNotice.Write(root, "before", "1.0.0");
            BridgeUpdateNotice.PrepareCommit(root, job, "update", "1.0.1");
            Assert.Equal("update", BridgeUpdateNotice.Read(root).Id);
            // Rollback is given the same job folder, and the earlier "before" notice comes back.
            BridgeUpdateNotice.Rollback(root, job, "update");
            Assert.Equal("before", BridgeUpdateNotice.Read(root).Id);

            BridgeUpdateNotice.Write(root, "newer", "1.0.2");
            // The current notice is now "newer", not "update", so the rollback leaves it in place.
            BridgeUpdateNotice.Rollback(root, job, "update");
            Assert.Equal("newer", BridgeUpdateNotice.Read(root).Id);
        }

        [Fact]
        public void AcknowledgeRefusesAnotherId()
        {
            string root = TestFiles.NewFolder();
            BridgeUpdateNotice.Write(root, "update", "1.0.1");
            Assert.False(BridgeUpdateNotice.Acknowledge(root, "other"));
            Assert.False(BridgeUpdateNotice.Read(root).Acknowledged);
            Assert.True(BridgeUpdateNotice.Acknowledge(root, "update"));
            Assert.True(BridgeUpdateNotice.Read(root).Acknowledged);
        }
    }
}
