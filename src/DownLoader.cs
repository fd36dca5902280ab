/*
 * Saves a URL's body to a file, one byte range at a time. The constructor creates the output file
 * and sends a first request, and that response supplies the range support flag and the body
 * length. Each DownloadStream call then requests its segment's range and appends the bytes to the
 * same file stream, so the file holds segments in call order. Setting Stop ends the read loop
 * early. Dispose releases both the first response and the file.
 */
using Torritix.Services.PHome.Log;
using System;
using System.Net;

namespace DownloadManager
{
    internal class DownLoader:IDisposable
    {
        private static Logger log = Logger.GetInstance();
        private System.IO.FileStream fileStream;
        private string url;
        private HttpWebRequest req;
        private HttpWebResponse res;
        private static readonly object stopLock = new object();
        private bool stop;

        internal bool Stop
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

        internal bool IsChunkDownloadSupported
        {
            get
            {
                // A missing header reads as null, so only an exact "bytes" value returns true.
                return res.Headers["Accept-Ranges"] == "bytes";
            }
        }

        internal long ContentLength 
        {
            get
            {
                // -1 when the response carries no length.
                return res.ContentLength;
            }
        }

        internal DownLoader(string url, string outputFile)
        {
            // FileMode.Create truncates any existing file of that name.
            fileStream = new System.IO.FileStream(outputFile, System.IO.FileMode.Create);
            this.url = url;
            req = (HttpWebRequest)WebRequest.Create(url);
            try
            {
                // This response stays open until Dispose, because both properties above read it.
                res = (HttpWebResponse)req.GetResponse();
            }
            catch
            {
                // The caller never gets this instance to dispose, so the file is closed here.
                fileStream.Close();
                throw;
            }
        }

        internal void DownloadStream(Segment segment)
        {
            try
            {
                // Attempts run at Retry 0, 1 and 2; once Retry is 3 this returns and State keeps
                // the last Timeout.
                if (segment.Retry > 2)
                    return;

                var seg_req = (HttpWebRequest)WebRequest.Create(url);
                seg_req.ServicePoint.ConnectionLimit = 5;
                // Both bounds are inclusive, so 0 to 1048575 asks for 1048576 bytes.
                seg_req.AddRange(segment.StartPosition, segment.EndPosition);
                using var seg_res = (HttpWebResponse)seg_req.GetResponse();
                segment.SegmentStream = seg_res.GetResponseStream();
                WriteToFile(segment);
                // Set whenever WriteToFile returns, including after a stop.
                segment.State = WebExceptionStatus.Success;
            }
            catch (WebException wx)
            {
                log.LogEvent(typeof(DownloadManager).Name, LogLevel.Error, string.Format("DownLoad not successfull. Status: {0} Message: {1}", wx.Status, wx.Message));
                segment.State = wx.Status;
                if (wx.Status == WebExceptionStatus.Timeout)
                {
                    segment.Retry++;
                    log.LogEvent(typeof(DownloadManager).Name, LogLevel.Error, string.Format("Timeout error for download. Retrying: {0}", segment.Retry > 2 ? 2 : segment.Retry));
                    // The recursive call re-checks Retry, which limits a segment to three
                    // timed-out attempts.
                    DownloadStream(segment);
                }
            }
            catch (Exception ex)
            {
                // Failures other than WebException are logged once and not retried.
                segment.State = WebExceptionStatus.UnknownError;
                log.LogEvent(typeof(DownloadManager).Name, LogLevel.Error, string.Format("DownLoad not successfull. Message: {0}", ex.Message));
            }
        }

        private void WriteToFile(Segment segment)
        {
            var buf = new byte[1024 * 100];
            int size = 0;
            while ((size = segment.SegmentStream.Read(buf, 0, buf.Length)) > 0)
            {
                // Checked after each read, so the block just read is not written on a stop.
                if (Stop)
                {
                    log.LogEvent(typeof(DownloadManager).Name, LogLevel.Information, "Stopping Download.....");
                    return;
                }
                // Writes at the stream's current position, so segments are never placed by their
                // StartPosition.
                fileStream.Write(buf, 0, size);
            }
        }

        public void Dispose()
        {
            res.Close();
            fileStream.Close();
        }
    }
}
