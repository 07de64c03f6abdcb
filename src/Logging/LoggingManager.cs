using System.Diagnostics;

namespace TORBETOR.Logging
{
    /// <summary>
    /// Writes the log to System.Diagnostics.Trace, so the application's trace listeners get it.
    /// </summary>
    public class LoggingManager
    {
        private static readonly LoggingManager instance = new LoggingManager();

        public static LoggingManager Instance
        {
            get { return instance; }
        }

        private LoggingManager()
        {
        }

        public void AddLog(LoggingLevel level, string message)
        {
            // The level is the category, so a listener sees e.g. "ERROR: message".
            Trace.WriteLine(message, level.ToString());
        }
    }
}
