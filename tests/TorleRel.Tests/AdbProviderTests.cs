using System;
using Xunit;

namespace TorleRel.Tests
{
    public class AdbProviderTests
    {
        [Fact]
        public void ListsTheStandInsPhonesAsJson()
        {
            TestFiles.ListPhones(
                "emulator-5554\tdevice product:sdk_gphone64 model:Pixel_7_Pro device:emu64a transport_id:1",
                "R58N12ABC\tunauthorized transport_id:2");

            Assert.Equal(
                "[{\"serial\":\"emulator-5554\",\"state\":\"device\",\"model\":\"Pixel 7 Pro\",\"product\":\"sdk_gphone64\",\"device\":\"emu64a\"}," +
                "{\"serial\":\"R58N12ABC\",\"state\":\"unauthorized\",\"model\":\"Unknown\",\"product\":\"\",\"device\":\"\"}]",
                AdbProvider.GetConnectedDevicesJson(TestFiles.Stub("adb")));
            Assert.Equal("[]", AdbProvider.GetConnectedDevicesJson(TestFiles.Stub("no-such-adb")));
        }

        [Fact]
        public void DevicePresentOrUnknownIsFalseOnlyForTheHeaderAlone()
        {
            Environment.SetEnvironmentVariable("ADB_DEVICES", null);
            Assert.False(BridgeUpdateActivity.DevicePresentOrUnknown(TestFiles.Stub("adb")));

            TestFiles.ListPhones("emulator-5554\tdevice");
            Assert.True(BridgeUpdateActivity.DevicePresentOrUnknown(TestFiles.Stub("adb")));
            Assert.True(BridgeUpdateActivity.DevicePresentOrUnknown(TestFiles.Stub("no-such-adb")));
        }
    }
}
