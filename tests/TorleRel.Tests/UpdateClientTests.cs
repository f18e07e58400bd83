/*
 * Tests BridgeUpdateClient, which parses update metadata, works out when to retry, and copies
 * streams with a size limit. The Metadata helper builds a JSON answer that passes by default. Each
 * failing case then changes one field, so each assertion shows one rule of the parser.
 */
using System;
using System.IO;
using Xunit;

namespace TorleRel.Tests
{
    public class UpdateClientTests
    {
        private static readonly Uri Origin = new Uri("https://updates.example");
        private static readonly string Hash = new string('A', 64);

        /// <summary>
        /// The JSON is built by plain string concatenation with no escaping, so override values
        /// must not contain quotes or backslashes.
        /// </summary>
        private static string Metadata(string version = "1.2.3", string hash = null, long size = 40000, string url = "/api/bridge/download/TorleRel.exe")
        {
            return "{\"success\":true,\"version\":\"" + version + "\",\"sha256\":\"" + (hash ?? Hash) + "\",\"size\":" + size + ",\"downloadUrl\":\"" + url + "\"}";
        }

        [Fact]
        public void ParseMetadataAcceptsAGoodAnswerOnly()
        {
            BridgeUpdateOffer offer = BridgeUpdateClient.ParseMetadata(Metadata(), Origin);
            Assert.Equal(new Version(1, 2, 3, 0), offer.Version);
            // The hash is returned in lower case even though the input is upper case, so later
            // comparisons can rely on one case.
            Assert.Equal(new string('a', 64), offer.Hash);
            // A relative downloadUrl is resolved against the origin the metadata came from.
            Assert.Equal(new Uri("https://updates.example/api/bridge/download/TorleRel.exe"), offer.Download);
            Assert.NotNull(BridgeUpdateClient.ParseMetadata(Metadata(), new Uri("http://127.0.0.1:8790")));

            Assert.Throws<InvalidDataException>(() => BridgeUpdateClient.ParseMetadata(Metadata(), new Uri("http://updates.example")));
            Assert.Throws<InvalidDataException>(() => BridgeUpdateClient.ParseMetadata(Metadata(version: "1.2"), Origin));
            Assert.Throws<InvalidDataException>(() => BridgeUpdateClient.ParseMetadata(Metadata(hash: "abc123"), Origin));
            // 29999 is refused and the default 40000 passes, so the lower size limit lies between
            // 30000 and 40000.
            Assert.Throws<InvalidDataException>(() => BridgeUpdateClient.ParseMetadata(Metadata(size: 29999), Origin));
            Assert.Throws<InvalidDataException>(() => BridgeUpdateClient.ParseMetadata(Metadata(size: BridgeUpdateClient.MaxBytes + 1), Origin));
            // An absolute download URL on another host is refused even though it uses https.
            Assert.Throws<InvalidDataException>(() => BridgeUpdateClient.ParseMetadata(Metadata(url: "https://other.example/TorleRel.exe"), Origin));
        }

        [Fact]
        public void RetryTimeReadsSecondsOrADateAndClamps()
        {
            DateTime now = new DateTime(2026, 12, 14, 6, 0, 0, DateTimeKind.Utc);
            // 120 seconds plus the third argument, 5, gives 125 seconds.
            Assert.Equal(now.AddSeconds(125), BridgeUpdateClient.RetryTime("120", now, 5));
            // "1" plus 0 would be 1 second, but the result is raised to 15 seconds.
            Assert.Equal(now.AddSeconds(15), BridgeUpdateClient.RetryTime("1", now, 0));
            // 9999 seconds plus 99 is capped, giving 315 seconds.
            Assert.Equal(now.AddSeconds(315), BridgeUpdateClient.RetryTime("9999", now, 99));
            // An RFC 1123 date, the "r" format, is read as an absolute time, giving exactly 60
            // seconds from now.
            Assert.Equal(now.AddSeconds(60), BridgeUpdateClient.RetryTime(now.AddSeconds(60).ToString("r"), now, 0));
            // An unreadable value falls back to 30 seconds, even with a negative third argument.
            Assert.Equal(now.AddSeconds(30), BridgeUpdateClient.RetryTime("soon", now, -3));
        }

        [Fact]
        public void CopyBoundedRefusesPastTheLimitAndAnIncompleteExactCopy()
        {
            // With the exact flag false, 11 bytes still exceed the limit of 10 and are refused.
            Assert.Throws<InvalidDataException>(() => BridgeUpdateClient.CopyBounded(new MemoryStream(new byte[11]), new MemoryStream(), 10, false));
            // With the exact flag true, a stream that ends early (9 of 10 bytes) is refused.
            Assert.Throws<InvalidDataException>(() => BridgeUpdateClient.CopyBounded(new MemoryStream(new byte[9]), new MemoryStream(), 10, true));
            MemoryStream target = new MemoryStream();
            BridgeUpdateClient.CopyBounded(new MemoryStream(new byte[10]), target, 10, true);
            Assert.Equal(10, target.Length);
        }
    }
}
