/*
 * Runs DownloadManager against a local TestServer and checks the returned status, the output
 * file's bytes, the progress reports and the server's ranged request count. The cases cover one
 * manager reused for several downloads, a server without range support, a stop from a progress
 * handler, and failures on a missing path or a failed segment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Xunit;

namespace DownloadManager.Tests
{
    public class DownloadManagerTests
    {
        private const int MiB = 1024 * 1024;

        /// <summary>
        /// Seeding with the length gives each size its own repeatable bytes.
        /// </summary>
        private static byte[] Body(int length)
        {
            var body = new byte[length];
            new Random(length).NextBytes(body);
            return body;
        }

        [Fact]
        public void RangedDownloadsOnOneManagerWriteIdenticalFilesAndReportProgressTo100()
        {
            var manager = new DownloadManager();
            var reports = new List<int>();
            manager.Progress += reports.Add;
            var file = Path.GetTempFileName();

            // One byte past 2 MiB forces a third segment that holds a single byte.
            var first = Body(2 * MiB + 1);
            using (var server = new TestServer(first, true))
            {
                Assert.Equal(WebExceptionStatus.Success, manager.DownLoad(server.Url, file));
                Assert.Equal(3, server.RangedRequests);
            }
            Assert.Equal(first, File.ReadAllBytes(file));
            // The expected reports are completed segments out of three, rounded up: 1/3 is 33.3,
            // reported as 34, and 2/3 is 66.7, reported as 67.
            Assert.Equal(new[] { 34, 67, 100 }, reports);

            reports.Clear();
            var second = Body(10 * MiB + 5000);
            using (var server = new TestServer(second, true))
            {
                Assert.Equal(WebExceptionStatus.Success, manager.DownLoad(server.Url, file));
            }
            Assert.Equal(second, File.ReadAllBytes(file));
            // The same rounding over 11 segments: 1/11 is 9.09, reported as 10, and 10/11 is 90.9,
            // reported as 91.
            Assert.Equal(new[] { 10, 19, 28, 37, 46, 55, 64, 73, 82, 91, 100 }, reports);

            // The shorter first body must replace the longer second one exactly, here with chunked
            // responses that carry no length.
            using (var server = new TestServer(first, true) { Chunked = true })
            {
                Assert.Equal(WebExceptionStatus.Success, manager.DownLoad(server.Url, file));
            }
            Assert.Equal(first, File.ReadAllBytes(file));
        }

        [Fact]
        public void DownloadWithoutRangeSupportFetchesTheWholeBodyAtOnce()
        {
            var body = Body(2500000);
            var manager = new DownloadManager();
            var reports = new List<int>();
            manager.Progress += reports.Add;
            var file = Path.GetTempFileName();
            using (var server = new TestServer(body, false))
            {
                Assert.Equal(WebExceptionStatus.Success, manager.DownLoad(server.Url, file));
            }
            Assert.Equal(body, File.ReadAllBytes(file));
            // Without range support the body comes in one response, hence the single report.
            Assert.Equal(new[] { 100 }, reports);
        }

        [Fact]
        public void StopFromProgressRequestsNoFurtherSegmentAndTheNextDownloadRunsWhole()
        {
            var body = Body(2500000);
            var manager = new DownloadManager();
            // An earlier stop must not cancel the next download; the one ranged request counted
            // below shows that it ran.
            manager.StopDownload();
            // Held in a variable so the same delegate can be removed with -= later.
            DownloadManager.Notify stop = percentage => manager.StopDownload();
            manager.Progress += stop;
            var file = Path.GetTempFileName();
            using (var server = new TestServer(body, true))
            {
                manager.DownLoad(server.Url, file);
                Assert.Equal(1, server.RangedRequests);
                Assert.Equal(body[..MiB], File.ReadAllBytes(file));

                manager.Progress -= stop;
                Assert.Equal(WebExceptionStatus.Success, manager.DownLoad(server.Url, file));
            }
            Assert.Equal(body, File.ReadAllBytes(file));
        }

        [Fact]
        public void FailuresReturnTheirStatusAndRequestNoLaterSegment()
        {
            var manager = new DownloadManager();
            var file = Path.GetTempFileName();
            using (var server = new TestServer(Body(2500000), true) { FailRangedRequest = 2 })
            {
                // The 404 on the unknown path is expected as UnknownError, and it is not counted
                // as a ranged request.
                Assert.Equal(WebExceptionStatus.UnknownError, manager.DownLoad(server.Url + ".missing", file));
                // Throws while the failed download still holds the output file open.
                File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
                // The second ranged request gets a 500; a count of exactly 2 shows that the third
                // segment was never requested.
                Assert.Equal(WebExceptionStatus.ProtocolError, manager.DownLoad(server.Url, Path.GetTempFileName()));
                Assert.Equal(2, server.RangedRequests);
            }
        }
    }
}
