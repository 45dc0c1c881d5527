using System;
using Rendario.Applications.Common.Utils;

namespace Rendario.Applications
{
    /// <summary>
    /// A class that helps log a message with a specific Severity.
    /// </summary>
    public class LogHelper: ILogHelper
    {
        /// <summary>
        /// The identity of the caller, set on each logged line.
        /// </summary>
        private string originator;

        /// <summary>
        /// Static method used to get an interface for logging messages.
        /// </summary>
        /// <param name="originator">A string describing the class that is asking for an interface to logging. @example GetLogger("Scan")</param>
        /// <returns>Returns the ILogHelper interface.</returns>
        /// <exception cref="ArgumentNullException">When originator is null or whitespace.</exception>
        public static ILogHelper GetLogger(string originator)
        {
            // Whitespace-only names are rejected as well as null and empty, so every logged line
            // carries a usable origin.
            if (String.IsNullOrWhiteSpace(originator))
            {
                throw new ArgumentNullException("Originator should have a value");
            }

            // Creates a new log helper used by the instance to provide logging functionality, setting the identity of the caller for each logged line.
            return new LogHelper { originator = originator };
        }

        /// <summary>
        /// Static method used to log a Message at the designed severity.
        /// </summary>
        /// <param name="message">the message that should be logged.</param>
        /// <param name="originator">The <b>unique</b> name or description of the origin of the request, identifying the class requesting the log functionality.</param>
        /// <param name="severity">The severity level of the log message.</param>
        public static void Write(string message, string originator, LogHelperSeverity severity = LogHelperSeverity.Information)
        {

            // Only Verbose keeps its own category; every other severity, including Warning or
            // Error passed here, is filed under the Information category while the severity itself
            // is still passed through.
            var category = severity == LogHelperSeverity.Verbose ?
                EnumStringAttribute.GetStringValue(LogHelperSeverity.Verbose) :
                EnumStringAttribute.GetStringValue(LogHelperSeverity.Information);
            Rendario.Logging.Log.Write(message, severity, category, originator);
        }

        /// <summary>
        /// Static method used to log a Message for an Exception with the Error severity.
        /// </summary>
        /// <param name="message">The message that should accompany the Exception log.</param>
        /// <param name="originator">The <b>unique</b> name or description of the origin of the request, identifying the class requesting the log functionality.</param>
        /// <param name="exceptionToHandle">The Exception that should be accompanied with this message in the log.</param>
        public static void WriteException(string message, string originator, Exception exceptionToHandle)
        {
            // Exceptions are always filed under the Error category, whatever severity the caller
            // had in mind.
            Rendario.Logging.Log.WriteException(message, EnumStringAttribute.GetStringValue(LogHelperSeverity.Error), originator, exceptionToHandle);
        }

        #region LogHelper member functions
        /// <summary>
        /// The member function to log a message with a given severity.
        /// </summary>
        /// <param name="message">the message that should be logged.</param>
        /// <param name="severity">The severity level of the log message.</param>
        public void Write(string message, LogHelperSeverity severity = LogHelperSeverity.Information)
        {
            // Forwards to the static overload with the originator captured by GetLogger, so
            // instances created that way never log without an origin.
            Write(message, originator, severity);
        }

        /// <summary>
        /// The member function to log an Exception and message with LogHelperSeverity.Error.
        /// </summary>
        /// <param name="message">message to be logged.</param>
        /// <param name="exceptionToHandle">The exception to log.</param>
        public void WriteException(string message, Exception exceptionToHandle)
        {
            WriteException(message, originator, exceptionToHandle);
        }

        #endregion
    }
}
