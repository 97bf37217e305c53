using System;
using System.Runtime.CompilerServices;

namespace KVMClient
{
    /// <summary>
    /// This logger interface describes a system which handles the adding of log messages based
    /// on log level.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Gets the separator used in log messages to mark the beginning of a new message
        /// </summary>
        /// <value>End-of-line.</value>
        string Separator { get; }

        /// <summary>
        /// Gets the over-arching method call site string.
        /// </summary>
        /// <returns>The call site.</returns>
        /// <param name="callSite">Caller string.</param>
        string GetCallSite([CallerMemberName]string callSite = "");

        /// <summary>
        /// Add a debug message
        /// </summary>
        void Debug(object message, [CallerMemberName]string callSite = "");

        /// <summary>
        /// Add a debug message with exception
        /// </summary>
        void Debug(object message, Exception ex, [CallerMemberName]string callSite = "");

        /// <summary>
        /// Add a debug message with string formatting
        /// </summary>
        void DebugFormat(string format, params object[] args);

        /// <summary>
        /// Add an information message
        /// </summary>
        void Info(object message, [CallerMemberName]string callSite = "");

        /// <summary>
        /// Add an information message with exception
        /// </summary>
        void Info(object message, Exception ex, [CallerMemberName]string callSite = "");

        /// <summary>
        /// Add an information message with string formatting
        /// </summary>
        void InfoFormat(string format, params object[] args);

        /// <summary>
        /// Add a warning message
        /// </summary>
        void Warn(object message, [CallerMemberName]string callSite = "");

        /// <summary>
        /// Add a warning message with exception
        /// </summary>
        void Warn(object message, Exception ex, [CallerMemberName]string callSite = "");

        /// <summary>
        /// Add a warning message with string formatting
        /// </summary>
        void WarnFormat(string format, params object[] args);

        /// <summary>
        /// Add an error message
        /// </summary>
        void Error(object message, [CallerMemberName]string callSite = "");

        /// <summary>
        /// Add an error message with exception
        /// </summary>
        void Error(object message, Exception ex, [CallerMemberName]string callSite = "");

        /// <summary>
        /// Add an error message with string formatting
        /// </summary>
        void ErrorFormat(string format, params object[] args);

        /// <summary>
        /// Add a fatal message
        /// </summary>
        void Fatal(string message, [CallerMemberName]string callSite = "");

        /// <summary>
        /// Add a fatal message with exception
        /// </summary>
        void Fatal(string message, Exception ex, [CallerMemberName]string callSite = "");

        /// <summary>
        /// Add a fatal message with string formatting
        /// </summary>
        void FatalFormat(string format, params object[] args);
    }
}
