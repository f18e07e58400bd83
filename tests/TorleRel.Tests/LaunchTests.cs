using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Xunit;

namespace TorleRel.Tests
{
    public class LaunchTests
    {
        /// <summary>
        /// Runs the action with the Chrome stand-in where Chrome installs for one user, and returns
        /// what the stand-in recorded; what the test placed is removed after.
        /// </summary>
        private static string WithChrome(Action action)
        {
            string google = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google");
            string chrome = Path.Combine(google, "Chrome", "Application", "chrome.exe");
            bool placedGoogle = !Directory.Exists(google);
            string log = TestFiles.NewStubsLog();
            Directory.CreateDirectory(Path.GetDirectoryName(chrome));
            File.Copy(TestFiles.Stub("chrome.exe"), chrome, true);
            try
            {
                action();
                return TestFiles.ReadStubsLog(log);
            }
            finally
            {
                if (placedGoogle) Directory.Delete(google, true);
                else File.Delete(chrome);
            }
        }

        [Fact]
        public void OpensTheWebAppInAChromeAppWindow()
        {
            string line = WithChrome(() => Program.LaunchSmartAppStandalone(new[] { "http://127.0.0.1:8780" }));
            Assert.StartsWith("chrome.exe --app=http://127.0.0.1:8780/app?hwid=" + HardwareIdProvider.GetHardwareId() + "&", line);
            Assert.Contains("&fitHub=0", line);
        }

        [Fact]
        public void StartingTheBridgeServesTheCallsAndOpensTheWebApp()
        {
            TestFiles.ListPhones("emulator-5554\tdevice");
            string path = TestFiles.PutStubsFirstOnPath();
            Process bridge = null;
            try
            {
                string line = WithChrome(() => bridge = Process.Start(new ProcessStartInfo("mono", "TorleRel.exe http://127.0.0.1:8780") {
                    UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory }));
                Assert.StartsWith("chrome.exe --app=http://127.0.0.1:8780/app?hwid=", line);
                using (WebClient client = new WebClient())
                    Assert.Contains("\"serial\":\"emulator-5554\"", client.DownloadString(BridgeLocalServer.Prefix + "devices"));
                Assert.Contains("Launching BridgeAppContext...", File.ReadAllText(Path.Combine(BridgeLogger.GetLogsDirectory(), "bridge_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                if (bridge != null) { bridge.Kill(); bridge.WaitForExit(); }
            }
        }
    }
}
