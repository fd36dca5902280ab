/*
 * Hosts an HttpListener on a free loopback port and answers each request on its own task from one
 * byte array. Serve accepts contexts until Dispose closes the listener. Answer chooses the status
 * from the path, the Range header and the ranged request count, which answering threads raise with
 * Interlocked and the test thread reads with Volatile.Read.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace DownloadManager.Tests
{
    /// <summary>
    /// Serves one body at Url on 127.0.0.1, with or without byte range support, and 404 elsewhere.
    /// Counts the ranged requests and answers 500 to the one numbered FailRangedRequest. Chunked
    /// sends bodies without a length.
    /// </summary>
    internal class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly byte[] body;
        private readonly bool ranges;
        private int rangedRequests;

        public string Url { get; private set; }
        public int FailRangedRequest { get; set; }
        public bool Chunked { get; set; }
        public int RangedRequests { get { return Volatile.Read(ref rangedRequests); } }

        public TestServer(byte[] body, bool ranges)
        {
            this.body = body;
            this.ranges = ranges;
            // Port 0 lets the OS pick an unused port, which is released again for the HttpListener
            // prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var prefix = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(prefix);
            listener.Start();
            Url = prefix + "file";
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    // Once Dispose closes the listener this call throws, which ends the loop.
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                // Not awaited, so a slow answer does not hold up accepting the next request.
                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            var range = context.Request.Headers["Range"];
            // With no Range header, or with range support off, the whole body goes out with the
            // default status 200.
            long start = 0;
            long end = body.Length - 1;
            if (context.Request.Url.AbsolutePath != "/file")
            {
                response.StatusCode = 404;
            }
            else if (ranges && range != null)
            {
                // The number is taken before the status is chosen, so requests answered 500 or 416
                // are counted too.
                var number = Interlocked.Increment(ref rangedRequests);
                // Expects both ends of the range; an end past the body is clamped, so
                // bytes=2097152-3145727 on a 2500000-byte body sends 402848 bytes.
                var positions = range.Substring("bytes=".Length).Split('-');
                start = long.Parse(positions[0]);
                end = Math.Min(long.Parse(positions[1]), end);
                // The numbered failure wins over 416, and both are sent with no body.
                response.StatusCode = number == FailRangedRequest ? 500 : start >= body.Length ? 416 : 206;
            }
            if (ranges)
                response.AddHeader("Accept-Ranges", "bytes");
            try
            {
                if (response.StatusCode == 200 || response.StatusCode == 206)
                {
                    // SendChunked leaves out Content-Length, so the client reads until the stream
                    // ends.
                    if (Chunked)
                        response.SendChunked = true;
                    else
                        response.ContentLength64 = end - start + 1;
                    response.OutputStream.Write(body, (int)start, (int)(end - start + 1));
                }
                response.Close();
            }
            catch (HttpListenerException)
            {
                // DownLoader closes its first, plain GET once it has read the headers.
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
