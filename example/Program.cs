using System;

namespace Example
{
    /// <summary>
    /// Downloads args[0] to args[1], printing each progress report; Ctrl+C stops the download.
    /// </summary>
    internal class Program
    {
        private static void Main(string[] args)
        {
            var manager = new DownloadManager.DownloadManager();
            manager.Progress += percentage => Console.WriteLine("Progress: {0}%", percentage);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                manager.StopDownload();
            };
            Console.WriteLine(manager.DownLoad(args[0], args[1]));
        }
    }
}
