using Torritix.Services.PHome.Log;
using System;
using System.Collections.Generic;
using System.Net;

namespace DownloadManager
{
    /// <summary>
    /// Downloads one URL to one file, requesting consecutive byte ranges of segmentSize and writing
    /// them in order to the same stream.
    /// </summary>
    public class DownloadManager
    {
        private static Logger log = Logger.GetInstance();
        private static readonly object stopLock = new object();
        private long segmentSize = (1024 * 1024);
        private List<Segment> _segments;
        private DownLoader _downLoader;
        private long startPosition;
        private long endPosition;
        public delegate void Notify(int percentage);
        public event Notify Progress;
        private bool stop;

        private bool stopDownload
		{
			get
			{
                lock (stopLock)
                {
                    return stop;
                }
            }

            set
			{
                lock (stopLock)
                {
                    stop = value;
                }
            }
        }

        public WebExceptionStatus DownLoad(string url, string outputFile)
        {
            WebExceptionStatus state = WebExceptionStatus.Success;
            stopDownload = false;
            try
            {
                log.LogEvent(typeof(DownloadManager).Name, LogLevel.Information, "Starting Download of : " + url);
                _downLoader = new DownLoader(url, outputFile);

                DetermineSegment();
                int i = 1;
                // Progress per segment, rounded up; dividing by the count last makes the last report
                // exactly 100 and none above it.
                foreach (var s in _segments)
                {
                    log.LogEvent(typeof(DownloadManager).Name, LogLevel.Debug, "Downloading segment : " + i);
                    // Checked before each segment so a stop requested between segments skips the
                    // remaining ranges without another request.
                    if (stopDownload)
                    {
                        log.LogEvent(typeof(DownloadManager).Name, LogLevel.Information, "Stopping Download.....");
                        break;
                    }

                    _downLoader.DownloadStream(s);
                    // A failed segment ends the loop so later ranges are never appended after a
                    // gap in the file.
                    if (s.State != WebExceptionStatus.Success)
                    {
                        state = s.State;
                        break;
                    }

                    if(Progress != null)
					{
                        Progress((int)Math.Ceiling(i * 100.0 / _segments.Count));
                    }
                    i++;
                }
            }

            catch (Exception ex)
            {
                if (ex is WebException wx)
                {
                    var resp = (HttpWebResponse)wx.Response;
                    if (resp != null && resp.StatusCode == HttpStatusCode.NotFound)
                    {
                        log.LogEvent(typeof(DownloadManager).Name, LogLevel.Error, "File requested by URL : " + url + " cannot be found");
                    }
                    else
                    {
                        log.LogEvent(typeof(DownloadManager).Name, LogLevel.Error, "Some error occured while downloading file : " + ex.Message);
                    }
                }
                else
                {
                    log.LogEvent(typeof(DownloadManager).Name, LogLevel.Error, "Some error occured while downloading file : " + ex.Message);
                }
                // Any exception, including a 404 from the initial request in the DownLoader
                // constructor, is reported to the caller as UnknownError.
                state = WebExceptionStatus.UnknownError;
            }
            finally
            {
                // Null when the constructor threw, because the assignment never completed.
                if (_downLoader != null)
                    _downLoader.Dispose();
            }

            return state;
        }

        public void StopDownload()
        {
            stopDownload = true;
            // Also sets the DownLoader flag so a segment already streaming stops inside its read
            // loop, not only at the next segment. While DownLoad is still making the first
            // DownLoader, the flag above alone stops it before its first segment.
            if (_downLoader != null)
                _downLoader.Stop = true;
        }

        private void DetermineSegment()
        {
            log.LogEvent(typeof(DownloadManager).Name, LogLevel.Debug, "Content length :" + _downLoader.ContentLength + "bytes");

            log.LogEvent(typeof(DownloadManager).Name, LogLevel.Debug, "Determining the number of segment...");
            // HTTP ranges are inclusive, so with a 2,500,000 byte body this gives 2 full segments
            // and a 402,848 byte remainder.
            long div = (_downLoader.ContentLength / segmentSize);
            long remainder = (_downLoader.ContentLength % segmentSize);
            startPosition = 0;
            endPosition = segmentSize - 1;

            _segments = new List<Segment>();
            // Without Accept-Ranges support, or without a length (-1, as with a chunked response),
            // the whole body is requested as one range from 0 to ContentLength, or to the end.
            if (!_downLoader.IsChunkDownloadSupported || _downLoader.ContentLength < 0)
            {
                log.LogEvent(typeof(DownloadManager).Name, LogLevel.Debug, "Chunk download not supported");
                div = 1;
                remainder = 0;
                endPosition = _downLoader.ContentLength < 0 ? long.MaxValue : _downLoader.ContentLength;
            }

            for (long i = 0; i < div; i++)
            {
                var seg = new Segment { StartPosition = startPosition, EndPosition = endPosition };
                _segments.Add(seg);
                // Next range starts one past the inclusive end of the previous one.
                startPosition = endPosition + 1;
                endPosition += segmentSize;
            }

            if (remainder > 0)
            {
                // For the 2,500,000 example this covers 2097152 to 2500000, and the server clamps
                // the end to the body length.
                var seg = new Segment { StartPosition = startPosition, EndPosition = (startPosition + remainder) };
                _segments.Add(seg);
            }

            log.LogEvent(typeof(DownloadManager).Name, LogLevel.Debug, "Number of segment : " + _segments.Count);
        }
    }
}
