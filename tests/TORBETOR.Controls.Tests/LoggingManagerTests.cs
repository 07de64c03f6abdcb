/*
 * Checks that an error logged through LoggingManager reaches a trace listener as its level, a
 * colon and the message.
 */
using System.Diagnostics;
using System.IO;
using TORBETOR.Logging;
using Xunit;

namespace TORBETOR.Controls.Tests
{
    public class LoggingManagerTests
    {
        [Fact]
        public void ErrorLogReachesTraceListenerWithItsLevel()
        {
            var writer = new StringWriter();
            var listener = new TextWriterTraceListener(writer);
            Trace.Listeners.Add(listener);
            try
            {
                LoggingManager.Instance.AddLog(LoggingLevel.ERROR, "ItemsSource must implement INotifyCollectionChanged");
                // Flushing moves buffered text into the StringWriter before it is read.
                listener.Flush();
            }
            finally
            {
                // Removed even on failure, since Trace.Listeners is shared by the whole process.
                Trace.Listeners.Remove(listener);
            }

            Assert.Contains("ERROR: ItemsSource must implement INotifyCollectionChanged", writer.ToString());
        }
    }
}
