// Stand-in for the maker's logging library (Rendario.Logging), which is not available here.
// Every call writes one line to System.Diagnostics.Trace.
using System;
using System.Diagnostics;

namespace Rendario.Logging
{
    public enum LogSeverity { Error, Warning, Information, Verbose }

    public static class Log
    {
        public static void Write(string message, Enum severity, string category = null, string originator = null)
        {
            Trace.WriteLine(string.Format("{0} [{1}] {2}: {3}", severity, category, originator, message));
        }

        public static void WriteException(string message, string category, string originator, Exception exception)
        {
            Trace.WriteLine(string.Format("{0} [{1}] {2}: {3} {4}", LogSeverity.Error, category, originator, message, exception));
        }
    }
}
