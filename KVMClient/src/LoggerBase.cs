using System;
using System.Runtime.CompilerServices;

namespace KVMClient
{
	/// <summary>
	/// Abstract base for all logger implementations.
	/// </summary>
	public abstract class LoggerBase : ILogger
	{
		/// <summary>
		/// Log a message with the DEBUG level.
		/// </summary>
		/// <param name="message">The message to log</param>
		/// <param name="callSite"></param>
		/// <remarks>IMPORTANT: The callSite arg is automatically populated by the .NET runtime, so should NOT be specified by the caller.</remarks>
		public abstract void Debug(object message, [CallerMemberName] string callSite = "");

		/// <summary>
		/// Log a message with the DEBUG level.
		/// </summary>
		/// <param name="message">The message to log</param>
		/// <param name="ex">An exception</param>
		/// <param name="callSite"></param>
		/// <remarks>IMPORTANT: The callSite arg is automatically populated by the .NET runtime, so should NOT be specified by the caller.</remarks>
		public abstract void Debug(object message, Exception ex, [CallerMemberName] string callSite = "");

		/// <summary>
		/// Log a message with the DEBUG level.
		/// </summary>
		/// <param name="format">The format string</param>
		/// <param name="args">An arbitrary array of arguments</param>
		public abstract void DebugFormat(string format, params object[] args);

		/// <summary>
		/// Log a message with the INFO level.
		/// </summary>
		/// <param name="message">The message to log</param>
		/// <param name="callSite"></param>
		/// <remarks>IMPORTANT: The callSite arg is automatically populated by the .NET runtime, so should NOT be specified by the caller.</remarks>
		public abstract void Info(object message, [CallerMemberName] string callSite = "");

		/// <summary>
		/// Log a message with the INFO level.
		/// </summary>
		/// <param name="message">The message to log</param>
		/// <param name="ex">An exception</param>
		/// <param name="callSite"></param>
		/// <remarks>IMPORTANT: The callSite arg is automatically populated by the .NET runtime, so should NOT be specified by the caller.</remarks>
		public abstract void Info(object message, Exception ex, [CallerMemberName] string callSite = "");

		/// <summary>
		/// Log a message with the INFO level.
		/// </summary>
		/// <param name="format">The format string</param>
		/// <param name="args">An arbitrary array of arguments</param>
		public abstract void InfoFormat(string format, params object[] args);

		/// <summary>
		/// Log a message with the WARN level.
		/// </summary>
		/// <param name="message">The message to log</param>
		/// <param name="callSite"></param>
		/// <remarks>IMPORTANT: The callSite arg is automatically populated by the .NET runtime, so should NOT be specified by the caller.</remarks>
		public abstract void Warn(object message, [CallerMemberName] string callSite = "");

		/// <summary>
		/// Log a message with the WARN level.
		/// </summary>
		/// <param name="message">The message to log</param>
		/// <param name="ex">An exception</param>
		/// <param name="callSite"></param>
		/// <remarks>IMPORTANT: The callSite arg is automatically populated by the .NET runtime, so should NOT be specified by the caller.</remarks>
		public abstract void Warn(object message, Exception ex, [CallerMemberName] string callSite = "");

		/// <summary>
		/// Log a message with the WARN level.
		/// </summary>
		/// <param name="format">The format string</param>
		/// <param name="args">An arbitrary array of arguments</param>
		public abstract void WarnFormat(string format, params object[] args);

		/// <summary>
		/// Log a message with the ERROR level.
		/// </summary>
		/// <param name="message">The message to log</param>
		/// <param name="callSite"></param>
		/// <remarks>IMPORTANT: The callSite arg is automatically populated by the .NET runtime, so should NOT be specified by the caller.</remarks>
		public abstract void Error(object message, [CallerMemberName] string callSite = "");

		/// <summary>
		/// Log a message with the ERROR level.
		/// </summary>
		/// <param name="message">The message to log</param>
		/// <param name="ex">An exception</param>
		/// <param name="callSite"></param>
		/// <remarks>IMPORTANT: The callSite arg is automatically populated by the .NET runtime, so should NOT be specified by the caller.</remarks>
		public abstract void Error(object message, Exception ex, [CallerMemberName] string callSite = "");

		/// <summary>
		/// Log a message with the ERROR level.
		/// </summary>
		/// <param name="format">The format string</param>
		/// <param name="args">An arbitrary array of arguments</param>
		public abstract void ErrorFormat(string format, params object[] args);

		/// <summary>
		/// Log a message with the FATAL level.
		/// </summary>
		/// <param name="message">The message to log</param>
		/// <param name="callSite"></param>
		/// <remarks>IMPORTANT: The callSite arg is automatically populated by the .NET runtime, so should NOT be specified by the caller.</remarks>
		public abstract void Fatal(string message, [CallerMemberName] string callSite = "");

		/// <summary>
		/// Log a message with the FATAL level.
		/// </summary>
		/// <param name="message">The message to log</param>
		/// <param name="ex">An exception</param>
		/// <param name="callSite"></param>
		/// <remarks>IMPORTANT: The callSite arg is automatically populated by the .NET runtime, so should NOT be specified by the caller.</remarks>
		public abstract void Fatal(string message, Exception ex, [CallerMemberName] string callSite = "");

		/// <summary>
		/// Write the log message and/or exception (if provided) with the FATAL level.
		/// </summary>
		/// <param name="format">The format string</param>
		/// <param name="args">An arbitrary array of arguments</param>
		public abstract void FatalFormat(string format, params object[] args);

		/// <summary>
		/// Gets the log entry separator for the current environment.
		/// </summary>
		public string Separator
		{
			get { return LoggerManager.Separator; }
		}

		/// <summary>
		/// Returns the caller's member name, which the compiler fills in.
		/// </summary>
		public string GetCallSite([CallerMemberName] string callSite = "") => callSite;
	}
}
