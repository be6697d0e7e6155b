using System;
using System.Diagnostics;

namespace Logger
{
    /// <summary>
    /// Writes every entry to System.Diagnostics.Trace, never to standard output: the client reads the
    /// server's first output line as its start signal.
    /// </summary>
    public class LoggerMock : ILogger
    {
        public void Info(string message)
        {
            Write("INFO", message, null);
        }

        public void Warn(string message)
        {
            Write("WARN", message, null);
        }

        public void Error(string message, Exception exception = null)
        {
            Write("ERROR", message, exception);
        }

        private static void Write(string level, string message, Exception exception)
        {
            Trace.WriteLine($"{DateTime.Now:O} {level} {message}" + (exception == null ? string.Empty : Environment.NewLine + exception));
        }
    }
}
