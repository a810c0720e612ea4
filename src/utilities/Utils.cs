using System;
using System.Diagnostics;

namespace utilities
{
    /// <summary>
    /// Logging for the library. Every line goes through System.Diagnostics.Trace, so the caller
    /// chooses where lines end up by adding trace listeners.
    /// </summary>
    public static class Utils
    {
        public static readonly Logger Log = new Logger();

        public class Logger
        {
            public void Info(string message)
            {
                Write("INFO", message);
            }

            public void Warning(string message)
            {
                Write("WARNING", message);
            }

            public void Error(string message)
            {
                Write("ERROR", message);
            }

            private void Write(string level, string message)
            {
                Trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message);
            }
        }
    }
}
