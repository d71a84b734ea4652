/*
 * Single shared logger that writes each entry to standard error as the entry type, a colon and a
 * space, then the exception's message.
 */
using System;

namespace UT.Diagnostics
{
    /// <summary>
    /// Writes the log entries to standard error
    /// </summary>
    public class UtLogHandler
    {
        private static readonly UtLogHandler mInstance = new UtLogHandler();

        private UtLogHandler()
        {
        }

        public static UtLogHandler Instance()
        {
            return mInstance;
        }

        public void HandleLog(LOG_TYPE aType, UtException aException)
        {
            Console.Error.WriteLine("{0}: {1}", aType, aException.Message);
        }
    }
}
