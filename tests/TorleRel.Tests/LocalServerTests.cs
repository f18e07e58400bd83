using System;
using System.IO;
using System.Net;
using Xunit;

namespace TorleRel.Tests
{
    public class LocalServerTests : IDisposable
    {
        private readonly BridgeUpdateActivity activity = new BridgeUpdateActivity();
        private readonly BridgeLocalServer server;

        public LocalServerTests()
        {
            server = new BridgeLocalServer(activity, TestFiles.Stub("adb"));
            server.Start();
        }

        public void Dispose() { server.Stop(); }

        private static int Call(string method, string path, out string body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BridgeLocalServer.Prefix + path);
            request.Method = method;
            if (method == "POST") request.ContentLength = 0;
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException error) when (error.Response != null) { response = (HttpWebResponse)error.Response; }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                Assert.Equal("*", response.Headers["Access-Control-Allow-Origin"]);
                body = reader.ReadToEnd();
                return (int)response.StatusCode;
            }
        }

        [Fact]
        public void DevicesListsTheStandInsPhones()
        {
            TestFiles.ListPhones("emulator-5554\tdevice model:Pixel_7");
            string body;
            Assert.Equal(200, Call("GET", "devices", out body));
            Assert.Equal("[{\"serial\":\"emulator-5554\",\"state\":\"device\",\"model\":\"Pixel 7\",\"product\":\"\",\"device\":\"\"}]", body);
        }

        [Fact]
        public void MirrorStartsThePhonesMirroringWindow()
        {
            string log = TestFiles.NewStubsLog();
            string path = TestFiles.PutStubsFirstOnPath();
            try
            {
                string body;
                Assert.Equal(204, Call("POST", "mirror?serial=emulator-5554", out body));
                Assert.Equal("scrcpy -s emulator-5554", TestFiles.ReadStubsLog(log).Trim());
                Assert.True(server.PhoneSessionActive);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                System.Diagnostics.Process.Start("pkill", "-f " + TestFiles.Stub("scrcpy")).WaitForExit();
            }
        }

        [Fact]
        public void StatusReportsTheWorkspace()
        {
            string body;
            DateTime later = DateTime.UtcNow.AddSeconds(10);
            Assert.Equal(204, Call("POST", "status?workspace=1", out body));
            Assert.False(activity.CanInstall(false, false, false, later));
            Assert.Equal(204, Call("POST", "status?workspace=0", out body));
            Assert.Equal(204, Call("POST", "status?workspace=0", out body));
            Assert.True(activity.CanInstall(false, false, false, later));

            // A missing value counts as an unknown workspace, which makes the bridge busy again.
            System.Threading.Thread.Sleep(50);
            DateTime before = DateTime.UtcNow;
            Assert.Equal(204, Call("POST", "status", out body));
            Assert.False(activity.CanInstall(false, false, false, before.AddSeconds(4.95)));
        }

        [Fact]
        public void MirrorWithoutASerialIsRefused()
        {
            string body;
            Assert.Equal(400, Call("POST", "mirror", out body));
            Assert.False(server.PhoneSessionActive);
        }

        [Fact]
        public void AcknowledgingTheNoticeTakesItOutOfTheAddress()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            BridgeUpdateNotice.Write(root, "3f2a", "1.0.1");
            try
            {
                string body;
                Assert.Contains("updateNotice=3f2a", BridgeUpdateNotice.AddToUrl("https://webapp.example/app"));
                Assert.Equal(404, Call("POST", "update-notice/ack?id=other", out body));
                Assert.Equal(204, Call("POST", "update-notice/ack?id=3f2a", out body));
                Assert.Equal("https://webapp.example/app", BridgeUpdateNotice.AddToUrl("https://webapp.example/app"));
            }
            finally { File.Delete(Path.Combine(root, "bridge-update-notice.json")); }
        }

        [Fact]
        public void DevicesWaitWhileAnInstallationIsReserved()
        {
            Assert.True(activity.TryReserveInstallation(DateTime.UtcNow.AddSeconds(10)));
            string body;
            Assert.Equal(503, Call("GET", "devices", out body));
        }
    }
}
