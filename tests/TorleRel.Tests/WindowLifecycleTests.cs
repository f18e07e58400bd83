/*
 * Tests the BridgeWindowLifecycle model functions. These cover claiming a saved window snapshot,
 * releasing a claim by token, fitting a window into a work area, pruning pending launches, and
 * matching an owned window's identity. Process liveness is passed in as a (pid, started) callback
 * so each test can choose which owners count as alive.
 */
using System;
using Xunit;

namespace TorleRel.Tests
{
    public class WindowLifecycleTests
    {
        private const long Now = 1000000000L;
        /// <summary>
        /// Later is 151 seconds after Now, long enough that a claim made at Now no longer holds.
        /// </summary>
        private static readonly long Later = Now + TimeSpan.FromSeconds(151).Ticks;

        [Fact]
        public void ATrayOnlySnapshotIsClaimedWholeUnlessALiveClaimHoldsIt()
        {
            BridgeWindowRestore pending = new BridgeWindowRestore { Id = "snapshot" };
            BridgeWindowRestore first = BridgeWindowLifecycle.ClaimRestoreModel(pending, 10, 1, Now, (pid, started) => true);
            Assert.True(first.IsTray);
            Assert.Equal(pending.TrayClaim.ClaimToken, first.TrayClaim.ClaimToken);

            // Pid 10 is still alive, so pid 20 gets no tray.
            Assert.False(BridgeWindowLifecycle.ClaimRestoreModel(pending, 20, 2, Now + 1, (pid, started) => true).IsTray);
            // The callback now reports pid 10 dead, so pid 20 takes the tray.
            Assert.True(BridgeWindowLifecycle.ClaimRestoreModel(pending, 20, 2, Now + 1, (pid, started) => pid != 10).IsTray);
            // At Later the claim is taken over by pid 30 even though every owner reports alive.
            Assert.True(BridgeWindowLifecycle.ClaimRestoreModel(pending, 30, 3, Later, (pid, started) => true).IsTray);
            Assert.Equal(30, pending.TrayClaim.OwnerPid);
        }

        [Fact]
        public void OnlyTheClaimsOwnTokenReleasesIt()
        {
            BridgeWindowRestore pending = new BridgeWindowRestore { Id = "snapshot" };
            pending.Windows.Add(new BridgeWindowPosition { Index = 0 });
            BridgeWindowPosition claimed = BridgeWindowLifecycle.ClaimRestoreModel(pending, 10, 1, Now, (pid, started) => true).Windows[0];

            Assert.False(BridgeWindowLifecycle.ReleaseClaimModel(pending, 0, "wrong"));
            Assert.Equal(10, pending.Windows[0].OwnerPid);
            Assert.True(BridgeWindowLifecycle.ReleaseClaimModel(pending, 0, claimed.ClaimToken));
            Assert.Equal(0, pending.Windows[0].OwnerPid);
        }

        [Fact]
        public void ClampFitsTheSavedWindowIntoTheNewWorkArea()
        {
            // The 800-wide window cannot fit the 600-wide area, so it spans 0 to 600. Top 50 and
            // bottom 450 already fit the height of 1000 and stay the same, and index 2 is kept.
            BridgeWindowPosition clamped = BridgeWindowLifecycle.Clamp(new BridgeWindowPosition { Left = 100, Top = 50, Right = 900, Bottom = 450, Index = 2 }, 0, 0, 600, 1000);
            Assert.Equal(new[] { 0, 50, 600, 450, 2 }, new[] { clamped.Left, clamped.Top, clamped.Right, clamped.Bottom, clamped.Index });
        }

        [Fact]
        public void PruneLaunchesDropsExpiredAndDeadOwners()
        {
            BridgeWindowRegistry registry = new BridgeWindowRegistry();
            registry.Launches.Add(new BridgePendingLaunch { Token = "expired", OwnerPid = 1, Expires = Now });
            registry.Launches.Add(new BridgePendingLaunch { Token = "dead", OwnerPid = 2, Expires = Later });
            registry.Launches.Add(new BridgePendingLaunch { Token = "live", OwnerPid = 1, Expires = Later });

            // "expired" goes because Expires equal to Now counts as expired, and "dead" goes
            // because pid 2 fails the liveness check. That removes 2 and leaves only "live".
            Assert.Equal(2, BridgeWindowLifecycle.PruneLaunches(registry, Now, (pid, started) => pid == 1));
            Assert.Equal("live", registry.Launches[0].Token);
        }

        [Fact]
        public void IdentityNeedsEveryMarkOfTheOwnedWindow()
        {
            BridgeOwnedWindow stored = new BridgeOwnedWindow { Handle = 7, ProcessId = 8, Started = 9, Token = "0123456789abcdef0123456789abcdef" };
            // The match needs handle 7, pid 8, start time 9, the class name and both flags.
            // Changing the start time, the class name or the last flag fails.
            Assert.True(BridgeWindowLifecycle.IsMatchingIdentity(stored, 7, 8, 9, "Chrome_WidgetWin_1", "chrome", true, true));
            Assert.False(BridgeWindowLifecycle.IsMatchingIdentity(stored, 7, 8, 10, "Chrome_WidgetWin_1", "chrome", true, true));
            Assert.False(BridgeWindowLifecycle.IsMatchingIdentity(stored, 7, 8, 9, "Notepad", "chrome", true, true));
            Assert.False(BridgeWindowLifecycle.IsMatchingIdentity(stored, 7, 8, 9, "Chrome_WidgetWin_1", "chrome", true, false));
            // A token not in the 32-hex form fails even when every other mark matches.
            stored.Token = "NOT-A-TOKEN";
            Assert.False(BridgeWindowLifecycle.IsMatchingIdentity(stored, 7, 8, 9, "Chrome_WidgetWin_1", "chrome", true, true));
        }
    }
}
