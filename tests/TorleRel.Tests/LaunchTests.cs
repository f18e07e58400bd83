using System;
using System.IO;
using System.Threading;
using Xunit;

namespace TorleRel.Tests
{
    public class LaunchTests
    {
        [Fact]
        public void OpensTheWebAppInAChromeAppWindow()
        {
            string google = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google");
            string chrome = Path.Combine(google, "Chrome", "Application", "chrome.exe");
            bool placedGoogle = !Directory.Exists(google);
            string log = Path.Combine(TestFiles.NewFolder(), "stubs.log");
            Environment.SetEnvironmentVariable("STUBS_LOG", log);
            Directory.CreateDirectory(Path.GetDirectoryName(chrome));
            File.Copy(TestFiles.Stub("chrome.exe"), chrome, true);
            try
            {
                Program.LaunchSmartAppStandalone(new[] { "http://127.0.0.1:8780" });
                for (int i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(100);

                string line = File.ReadAllText(log);
                Assert.StartsWith("chrome.exe --app=http://127.0.0.1:8780/app?hwid=" + HardwareIdProvider.GetHardwareId() + "&", line);
                Assert.Contains("&fitHub=0", line);
            }
            finally
            {
                if (placedGoogle) Directory.Delete(google, true);
                else File.Delete(chrome);
            }
        }
    }
}
