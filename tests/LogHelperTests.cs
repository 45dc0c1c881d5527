/*
 * Tests LogHelper: a blank logger name is refused, and captured Trace output shows the severity,
 * category, logger name and message of each Write and WriteException line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Rendario.Applications;
using Xunit;

namespace Rendario.Common.Utils.Tests
{
    public class LogHelperTests
    {
        [Fact]
        public void GetLoggerRefusesBlankName()
        {
            // A name of only white space counts as blank and must throw ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => LogHelper.GetLogger(" "));
        }

        [Fact]
        public void WriteAndWriteExceptionReachTheLogWithOriginatorAndCategory()
        {
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            // The listener is removed in finally, so it stops capturing Trace output for later
            // tests even if a log call throws.
            Trace.Listeners.Add(listener);
            try
            {
                ILogHelper logger = LogHelper.GetLogger("Scan");
                logger.Write("started", LogHelperSeverity.Warning);
                logger.WriteException("failed", new InvalidOperationException("boom"));
                // Flushing first ensures the StringWriter holds both lines before they are read.
                listener.Flush();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            // Other tests may log at the same time; only this logger's lines are looked at.
            string[] lines = log.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                .Where(line => line.Contains(" Scan: ")).ToArray();
            // Lines have the form Severity [Category] Originator: message. Write logs under
            // category Information and WriteException under category Error, followed by the
            // exception text.
            Assert.Equal("Warning [Information] Scan: started", lines[0]);
            Assert.StartsWith("Error [Error] Scan: failed System.InvalidOperationException: boom", lines[1]);
        }
    }
}
