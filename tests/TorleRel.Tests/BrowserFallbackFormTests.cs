using System;
using System.Collections.Generic;
using Xunit;

namespace TorleRel.Tests
{
    public class BrowserFallbackFormTests
    {
        private const string App = "https://webapp.example/app?hwid=HW-1";

        [Fact]
        public void FiveSecondsOpenTheAppOnce()
        {
            List<string> opened = new List<string>();
            using (BrowserFallbackForm form = new BrowserFallbackForm(App, opened.Add))
            {
                form.CheckDeadline(TimeSpan.FromSeconds(4.9));
                Assert.Empty(opened);
                form.CheckDeadline(TimeSpan.FromSeconds(5));
                form.CheckDeadline(TimeSpan.FromSeconds(6));
                Assert.Equal(new[] { App }, opened);
            }
        }

        [Fact]
        public void DownloadOpensTheChromePage()
        {
            List<string> opened = new List<string>();
            using (BrowserFallbackForm form = new BrowserFallbackForm(App, opened.Add))
            {
                form.Choose(true);
                Assert.Equal(new[] { "https://www.google.com/chrome/" }, opened);
            }
        }

        [Fact]
        public void AFailedOpenLetsTheUserChooseAgain()
        {
            List<string> opened = new List<string>();
            bool fail = true;
            using (BrowserFallbackForm form = new BrowserFallbackForm(App, url => { if (fail) throw new InvalidOperationException(); opened.Add(url); }))
            {
                form.Choose(false);
                fail = false;
                form.Choose(false);
                Assert.Equal(new[] { App }, opened);
            }
        }
    }
}
