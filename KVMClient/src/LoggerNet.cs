using log4net;
using System;
using System.Runtime.CompilerServices;

namespace KVMClient
{
    /// <summary>
    /// Provides application logging facility based on the Log4Net.
    /// </summary>
    internal sealed class LoggerNet : LoggerBase
    {
        // Member field(s)
        #region Private fields

        // Global static logger object
        private static readonly ILog Log = LogManager.GetLogger(typeof(LoggerNet));
        // Enclosing class type name
        private string declaringTypeName;
        #endregion // Private fields

        // Constructor(s)
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="LoggerNet"/> class.
        /// </summary>
        /// <param name="declaringTypeName">Name of the type declaring the calling code.</param>
        public LoggerNet(string declaringTypeName)
        {
            // Kept per instance so every message names the type that created this logger, while
            // all instances share the single static log4net logger.
            this.declaringTypeName = declaringTypeName;
        }
        #endregion // Constructors

        // Public methods
        #region Public methods

        /// <summary>
        /// Writes log message at <i>Debug</i> log severity level.
        /// </summary>
        /// <param name="message">The message to be written.</param>
        /// <param name="callSite">The caller site (method name).</param>
        public override void Debug(object message, [CallerMemberName] string callSite = "")
        {
            // Message layout is declaring type, separator, calling member, separator, message; for
            // example "Scanner|ScanAsync|started" when the separator is "|".
            Log.Debug(declaringTypeName + LoggerManager.Separator + callSite + LoggerManager.Separator + message);
        }

        /// <summary>
        /// Writes log message at <i>Debug</i> log severity level.
        /// </summary>
        /// <param name="message">The message to be written.</param>
        /// <param name="ex">The exception to be logged, including its stack trace.</param>
        /// <param name="callSite">The caller site (method name).</param>
        public override void Debug(object message, Exception ex, [CallerMemberName] string callSite = "")
        {
            // The exception goes to log4net as its own argument so its stack trace is rendered by
            // the appender rather than flattened into the text.
            Log.Debug(declaringTypeName + LoggerManager.Separator + callSite + LoggerManager.Separator + message, ex);
        }

        /// <summary>
        /// Writes a formatted log message at <i>Debug</i> log severity level.
        /// </summary>
        /// <param name="format">The format of the message to be written.</param>
        /// <param name="args">An object array containing zero or more objects formatting the message.</param>
        public override void DebugFormat(string format, params object[] args)
        {
            // Format variants take no caller member name, so only the declaring type is prefixed;
            // callers that want the call site must put it into the format themselves.
            Log.DebugFormat(declaringTypeName + LoggerManager.Separator + format, args);
        }

        /// <summary>
        /// Writes a log message at <i>Info</i> log severity level.
        /// </summary>
        /// <param name="message">The message to be written.</param>
        /// <param name="callSite">The caller site (method name).</param>
        public override void Info(object message, [CallerMemberName] string callSite = "")
        {
            Log.Info(declaringTypeName + LoggerManager.Separator + callSite + LoggerManager.Separator + message);
        }

        /// <summary>
        /// Writes a log message at <i>Info</i> log severity level.
        /// </summary>
        /// <param name="message">The message to be written.</param>
        /// <param name="ex">The exception to be logged, including its stack trace.</param>
        /// <param name="callSite">The caller site (method name).</param>
        public override void Info(object message, Exception ex, [CallerMemberName] string callSite = "")
        {
            Log.Info(declaringTypeName + LoggerManager.Separator + callSite + LoggerManager.Separator + message, ex);
        }

        /// <summary>
        /// Writes a formatted log message at <i>Info</i> log severity level.
        /// </summary>
        /// <param name="format">The format of the message to be written.</param>
        /// <param name="args">An object array containing zero or more objects formatting the message.</param>
        public override void InfoFormat(string format, params object[] args)
        {
            // The prefix is joined into the format string itself, so braces in the declaring type
            // name would be read as format placeholders.
            Log.InfoFormat(declaringTypeName + LoggerManager.Separator + format, args);
        }

        /// <summary>
        /// Writes a log message at <i>Warn</i> log severity level.
        /// </summary>
        /// <param name="message">The message to be written.</param>
        /// <param name="callSite">The caller site (method name).</param>
        public override void Warn(object message, [CallerMemberName] string callSite = "")
        {
            Log.Warn(declaringTypeName + LoggerManager.Separator + callSite + LoggerManager.Separator + message);
        }

        /// <summary>
        /// Writes a log message at <i>Warn</i> log severity level.
        /// </summary>
        /// <param name="message">The message to be written.</param>
        /// <param name="ex">The exception to be logged, including its stack trace.</param>
        /// <param name="callSite">The caller site (method name).</param>
        public override void Warn(object message, Exception ex, [CallerMemberName] string callSite = "")
        {
            Log.Warn(declaringTypeName + LoggerManager.Separator + callSite + LoggerManager.Separator + message, ex);
        }

        /// <summary>
        /// Writes a formatted log message at <i>Warn</i> log severity level.
        /// </summary>
        /// <param name="format">The format of the message to be written.</param>
        /// <param name="args">An object array containing zero or more objects formatting the message.</param>
        public override void WarnFormat(string format, params object[] args)
        {
            Log.WarnFormat(declaringTypeName + LoggerManager.Separator + format, args);
        }

        /// <summary>
        /// Writes a log message at <i>Error</i> log severity level.
        /// </summary>
        /// <param name="message">The message to be written.</param>
        /// <param name="callSite">The caller site (method name).</param>
        public override void Error(object message, [CallerMemberName] string callSite = "")
        {
            Log.Error(declaringTypeName + LoggerManager.Separator + callSite + LoggerManager.Separator + message);
        }

        /// <summary>
        /// Writes a log message at <i>Error</i> log severity level.
        /// </summary>
        /// <param name="message">The message to be written.</param>
        /// <param name="ex">The exception to be logged, including its stack trace.</param>
        /// <param name="callSite">The caller site (method name).</param>
        public override void Error(object message, Exception ex, [CallerMemberName] string callSite = "")
        {
            Log.Error(declaringTypeName + LoggerManager.Separator + callSite + LoggerManager.Separator + message, ex);
        }

        /// <summary>
        /// Writes a formatted log message at <i>Error</i> log severity level.
        /// </summary>
        /// <param name="format">The format of the message to be written.</param>
        /// <param name="args">An object array containing zero or more objects formatting the message.</param>
        public override void ErrorFormat(string format, params object[] args)
        {
            Log.ErrorFormat(declaringTypeName + LoggerManager.Separator + format, args);
        }

        /// <summary>
        /// Writes a log message at <i>Fatal</i> log severity level.
        /// </summary>
        /// <param name="message">The message to be written.</param>
        /// <param name="callSite">The caller site (method name).</param>
        public override void Fatal(string message, [CallerMemberName] string callSite = "")
        {
            // Fatal takes a string message, unlike the other levels, which accept any object.
            Log.Fatal(declaringTypeName + LoggerManager.Separator + callSite + LoggerManager.Separator + message);
        }

        /// <summary>
        /// Writes a log message at <i>Fatal</i> log severity level.
        /// </summary>
        /// <param name="message">The message to be written.</param>
        /// <param name="ex">The exception to be logged, including its stack trace.</param>
        /// <param name="callSite">The caller site (method name).</param>
        public override void Fatal(string message, Exception ex, [CallerMemberName] string callSite = "")
        {
            Log.Fatal(declaringTypeName + LoggerManager.Separator + callSite + LoggerManager.Separator + message, ex);
        }

        /// <summary>
        /// Writes a formatted log message at <i>Fatal</i> log severity level.
        /// </summary>
        /// <param name="format">The format of the message to be written.</param>
        /// <param name="args">An object array containing zero or more objects formatting the message.</param>
        public override void FatalFormat(string format, params object[] args)
        {
            // Same prefix rule as the other format variants: declaring type and separator only, no
            // call site.
            Log.FatalFormat(declaringTypeName + LoggerManager.Separator + format, args);
        }
        #endregion // Public methods
    }
}
