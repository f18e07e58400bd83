using System;
using Xunit;

namespace TorleRel.Tests
{
    public class UpdateActivityTests
    {
        private static readonly DateTime T = DateTime.UtcNow.AddMinutes(1);

        [Fact]
        public void IdleNeedsTwoInactiveReportsAtMost45SecondsApartThen5QuietSeconds()
        {
            BridgeUpdateActivity activity = new BridgeUpdateActivity();
            activity.Report(true, false, T);
            activity.Report(true, false, T.AddSeconds(4));
            Assert.False(activity.CanInstall(false, false, false, T.AddSeconds(4.9)));
            Assert.True(activity.CanInstall(false, false, false, T.AddSeconds(5)));

            activity.Report(true, false, T.AddSeconds(60));
            Assert.False(activity.CanInstall(false, false, false, T.AddSeconds(64)));
            activity.Report(true, true, T.AddSeconds(70));
            Assert.False(activity.CanInstall(false, false, false, T.AddSeconds(90)));
            activity.Report(false, false, T.AddSeconds(80));
            Assert.False(activity.CanInstall(false, false, false, T.AddSeconds(84)));
        }

        [Fact]
        public void APhoneASessionOrAnOperationBlocks()
        {
            BridgeUpdateActivity activity = new BridgeUpdateActivity();
            Assert.False(activity.CanInstall(true, false, false, T));
            Assert.False(activity.CanInstall(false, true, false, T.AddSeconds(10)));
            Assert.False(activity.CanInstall(false, false, true, T.AddSeconds(20)));
            Assert.True(activity.TryBeginOperation(T.AddSeconds(30)));
            Assert.False(activity.CanInstall(false, false, false, T.AddSeconds(40)));
            activity.EndOperation();
            Assert.True(activity.CanInstall(false, false, false, T.AddSeconds(50)));
        }

        [Fact]
        public void AReservedInstallationRefusesOperationsAndASecondReservation()
        {
            BridgeUpdateActivity activity = new BridgeUpdateActivity();
            Assert.True(activity.TryReserveInstallation(T));
            Assert.False(activity.TryBeginOperation(T));
            Assert.False(activity.TryReserveInstallation(T.AddSeconds(10)));
            activity.ReleaseReservation();
            Assert.True(activity.TryBeginOperation(T));
        }
    }
}
