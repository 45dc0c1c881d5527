/*
 * Declares a two-value projection technique enum and a logging contract whose severity levels
 * carry string labels through EnumString attributes.
 */
using System;
using Rendario.Applications.Common.Utils;

namespace Rendario.Applications.Common.Utils
{
    public enum ProjectionTechnique { Mip, Aip };
}

namespace Rendario.Applications
{
    public interface ILogHelper
    {
        /// <summary>
        /// Callers that omit the severity log at Information.
        /// </summary>
        void Write(string message, LogHelperSeverity severity = LogHelperSeverity.Information);
        void WriteException(string message, Exception exceptionToHandle);
    }

    public enum LogHelperSeverity
    {
        [EnumString("Error")]
        Error,
        [EnumString("Warning")]
        Warning,
        [EnumString("Information")]
        Information,
        [EnumString("Verbose")]
        Verbose
    }
}
