/*
 * Appends timestamped lines to one log file per day under a fixed folder, and never lets a logging
 * failure reach the caller.
 */
using System;
using System.IO;
using System.Text;

namespace fenlevex
{
    public static class KsefLogger
    {
        private static readonly object _lock = new object();
        private static readonly string _logDir = @"C:\obvavan\KSeF_HTTP\Logs\";

        public static void Log(string message)
        {
            try
            {
                if (!Directory.Exists(_logDir)) Directory.CreateDirectory(_logDir);
                string path = Path.Combine(_logDir, $"KSeF_{DateTime.Now:yyyy-MM-dd}.log");
                string entry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {message}{Environment.NewLine}";

                // The lock serializes appends from threads in this process only, and the entry's
                // timestamp is taken before waiting for it.
                lock (_lock)
                {
                    File.AppendAllText(path, entry, Encoding.UTF8);
                }
            }
            catch { }
        }
    }
}
