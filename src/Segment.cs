/*
 * Holds one inclusive byte range, its response stream, the last attempt's status and a timeout
 * retry count.
 */
using System.IO;
using System.Net;

namespace DownloadManager
{
    public class Segment
    {
        public long StartPosition { get; set; }
        public long EndPosition { get; set; }
        public Stream SegmentStream { get; set; }
        public WebExceptionStatus State { get; set; }
        public int Retry { get; set; }
        public string Message { get; set; }
    }
}
