// Stand-in for the Torritix.Services.PHome.Log logging library, which this project does not hold:
// only the members DownloadManager calls, writing one line per event to standard error.
using System;

namespace Torritix.Services.PHome.Log
{
    public enum LogLevel
    {
        Debug,
        Information,
        Error
    }

    public class Logger
    {
        private static readonly Logger instance = new Logger();

        public static Logger GetInstance()
        {
            return instance;
        }

        public void LogEvent(string source, LogLevel level, string message)
        {
            Console.Error.WriteLine("{0:O} {1} {2}: {3}", DateTime.Now, level, source, message);
        }
    }
}
