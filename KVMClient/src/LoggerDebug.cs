using System;
using System.Runtime.CompilerServices;

namespace KVMClient
{
	/// <summary>
	/// A debug logger implementation.
	/// </summary>
	internal sealed class LoggerDebug : LoggerBase
	{
		private const string DebugPrefix = "DEBUG";
		private const string InfoPrefix = "INFO";
		private const string WarnPrefix = "WARN";
		private const string ErrorPrefix = "ERROR";
		private const string FatalPrefix = "FATAL";

		private string declaringTypeName;

		/// <summary>
		/// Initialize the debug logger.
		/// </summary>
		public LoggerDebug(string declaringTypeName)
		{
			// Stored as given and placed in every entry.
			this.declaringTypeName = declaringTypeName;
		}

		// DEBUG

		/// <summary>
		/// Write the log message and/or exception (if provided) with the DEBUG level.
		/// </summary>
		/// <param name="message">The message</param>
		/// <param name="callSite"></param>
		/// <remarks>IMPORTANT: The callSite arg is automatically populated by the .NET runtime, so should NOT be specified by the caller.</remarks>
		public override void Debug(object message, [CallerMemberName] string callSite = "")
		{
			// Level values are compared numerically. A higher LogLevel setting allows more
			// detailed levels through.
			if (LoggerManager.LogLevel < LogLevel.Debug)
				return;

			Log(DebugPrefix + LoggerManager.Separator + declaringTypeName + LoggerManager.Separator + callSite + LoggerManager.Separator + message);
		}

		/// <summary>
		/// Write the log message and/or exception (if provided) with the DEBUG level.
		/// </summary>
		/// <param name="message">The message</param>
		/// <param name="ex">The exception</param>
		/// <param name="callSite"></param>
		/// <remarks>IMPORTANT: The callSite arg is automatically populated by the .NET runtime, so should NOT be specified by the caller.</remarks>
		public override void Debug(object message, Exception ex, [CallerMemberName] string callSite = "")
		{
			if (LoggerManager.LogLevel < LogLevel.Debug)
				return;

			Log(DebugPrefix + LoggerManager.Separator + declaringTypeName + LoggerManager.Separator + callSite + LoggerManager.Separator + message, ex);
		}

		/// <summary>
		/// Write the log message and/or exception (if provided) with the DEBUG level.
		/// </summary>
		/// <param name="format">The format string</param>
		/// <param name="args">An arbitrary array of arguments</param>
		public override void DebugFormat(string format, params object[] args)
		{
			if (LoggerManager.LogLevel < LogLevel.Debug)
				return;

			LogFormat(DebugPrefix + LoggerManager.Separator + declaringTypeName + LoggerManager.Separator + format, args);
		}

		// INFO

		/// <summary>
		/// Write the log message and/or exception (if provided) with the INFO level.
		/// </summary>
		/// <param name="message">The message</param>
		/// <param name="callSite"></param>
		/// <remarks>IMPORTANT: The callSite arg is automatically populated by the .NET runtime, so should NOT be specified by the caller.</remarks>
		public override void Info(object message, [CallerMemberName] string callSite = "")
		{
			if (LoggerManager.LogLevel < LogLevel.Info)
				return;

			Log(InfoPrefix + LoggerManager.Separator + declaringTypeName + LoggerManager.Separator + callSite + LoggerManager.Separator + message);
		}

		/// <summary>
		/// Write the log message and/or exception (if provided) with the INFO level.
		/// </summary>
		/// <param name="message">The message</param>
		/// <param name="ex">The exception</param>
		/// <param name="callSite"></param>
		/// <remarks>IMPORTANT: The callSite arg is automatically populated by the .NET runtime, so should NOT be specified by the caller.</remarks>
		public override void Info(object message, Exception ex, [CallerMemberName] string callSite = "")
		{
			if (LoggerManager.LogLevel < LogLevel.Info)
				return;

			Log(InfoPrefix + LoggerManager.Separator + declaringTypeName + LoggerManager.Separator + callSite + LoggerManager.Separator + message, ex);
		}

		/// <summary>
		/// Write the log message and/or exception (if provided) with the INFO level.
		/// </summary>
		/// <param name="format">The format string</param>
		/// <param name="args">An arbitrary array of arguments</param>
		public override void InfoFormat(string format, params object[] args)
		{
			if (LoggerManager.LogLevel < LogLevel.Info)
				return;

			LogFormat(InfoPrefix + LoggerManager.Separator + declaringTypeName + LoggerManager.Separator + format, args);
		}

		// WARN

		/// <summary>
		/// Write the log message and/or exception (if provided) with the WARN level.
		/// </summary>
		/// <param name="message">The message</param>
		/// <param name="callSite"></param>
		/// <remarks>IMPORTANT: The callSite arg is automatically populated by the .NET runtime, so should NOT be specified by the caller.</remarks>
		public override void Warn(object message, [CallerMemberName] string callSite = "")
		{
			if (LoggerManager.LogLevel < LogLevel.Warning)
				return;

			Log(WarnPrefix + LoggerManager.Separator + declaringTypeName + LoggerManager.Separator + callSite + LoggerManager.Separator + message);
		}

		/// <summary>
		/// Write the log message and/or exception (if provided) with the WARN level.
		/// </summary>
		/// <param name="message">The message</param>
		/// <param name="ex">The exception</param>
		/// <param name="callSite"></param>
		/// <remarks>IMPORTANT: The callSite arg is automatically populated by the .NET runtime, so should NOT be specified by the caller.</remarks>
		public override void Warn(object message, Exception ex, [CallerMemberName] string callSite = "")
		{
			if (LoggerManager.LogLevel < LogLevel.Warning)
				return;

			Log(WarnPrefix + LoggerManager.Separator + declaringTypeName + LoggerManager.Separator + callSite + LoggerManager.Separator + message, ex);
		}

		/// <summary>
		/// Write the log message and/or exception (if provided) with the WARN level.
		/// </summary>
		/// <param name="format">The format string</param>
		/// <param name="args">An arbitrary array of arguments</param>
		public override void WarnFormat(string format, params object[] args)
		{
			if (LoggerManager.LogLevel < LogLevel.Warning)
				return;

			// This variant leaves out the declaring type name, unlike DebugFormat and InfoFormat.
			LogFormat(WarnPrefix + LoggerManager.Separator + format, args);
		}

		// ERROR

		/// <summary>
		/// Write the log message and/or exception (if provided) with the ERROR level.
		/// </summary>
		/// <param name="message">The message</param>
		/// <param name="callSite"></param>
		/// <remarks>IMPORTANT: The callSite arg is automatically populated by the .NET runtime, so should NOT be specified by the caller.</remarks>
		public override void Error(object message, [CallerMemberName] string callSite = "")
		{
			if (LoggerManager.LogLevel < LogLevel.Error)
				return;

			Log(ErrorPrefix + LoggerManager.Separator + declaringTypeName + LoggerManager.Separator + callSite + LoggerManager.Separator + message);
		}

		/// <summary>
		/// Write the log message and/or exception (if provided) with the ERROR level.
		/// </summary>
		/// <param name="message">The message</param>
		/// <param name="ex">The exception</param>
		/// <param name="callSite"></param>
		/// <remarks>IMPORTANT: The callSite arg is automatically populated by the .NET runtime, so should NOT be specified by the caller.</remarks>
		public override void Error(object message, Exception ex, [CallerMemberName] string callSite = "")
		{
			if (LoggerManager.LogLevel < LogLevel.Error)
				return;

			Log(ErrorPrefix + LoggerManager.Separator + declaringTypeName + LoggerManager.Separator + callSite + LoggerManager.Separator + message, ex);
		}

		/// <summary>
		/// Write the log message and/or exception (if provided) with the ERROR level.
		/// </summary>
		/// <param name="format">The format string</param>
		/// <param name="args">An arbitrary array of arguments</param>
		public override void ErrorFormat(string format, params object[] args)
		{
			if (LoggerManager.LogLevel < LogLevel.Error)
				return;

			// Leaves out the declaring type name, like WarnFormat.
			LogFormat(ErrorPrefix + LoggerManager.Separator + format, args);
		}

		// FATAL

		/// <summary>
		/// Write the log message and/or exception (if provided) with the FATAL level.
		/// </summary>
		/// <param name="message">The message</param>
		/// <param name="callSite"></param>
		/// <remarks>IMPORTANT: The callSite arg is automatically populated by the .NET runtime, so should NOT be specified by the caller.</remarks>
		public override void Fatal(string message, [CallerMemberName] string callSite = "")
		{
			if (LoggerManager.LogLevel < LogLevel.Fatal)
				return;

			Log(FatalPrefix + LoggerManager.Separator + declaringTypeName + LoggerManager.Separator + callSite + LoggerManager.Separator + message);
		}

		/// <summary>
		/// Write the log message and/or exception (if provided) with the FATAL level.
		/// </summary>
		/// <param name="message">The message</param>
		/// <param name="ex">The exception</param>
		/// <param name="callSite"></param>
		/// <remarks>IMPORTANT: The callSite arg is automatically populated by the .NET runtime, so should NOT be specified by the caller.</remarks>
		public override void Fatal(string message, Exception ex, [CallerMemberName] string callSite = "")
		{
			if (LoggerManager.LogLevel < LogLevel.Fatal)
				return;

			Log(FatalPrefix + LoggerManager.Separator + declaringTypeName + LoggerManager.Separator + callSite + LoggerManager.Separator + message, ex);
		}

		/// <summary>
		/// Write the log message and/or exception (if provided) with the FATAL level.
		/// </summary>
		/// <param name="format">The format string</param>
		/// <param name="args">An arbitrary array of arguments</param>
		public override void FatalFormat(string format, params object[] args)
		{
			if (LoggerManager.LogLevel < LogLevel.Fatal)
				return;

			// Leaves out the declaring type name, like WarnFormat.
			LogFormat(FatalPrefix + LoggerManager.Separator + format, args);
		}

		// PRIVATE HELPER METHODS

		private void Log(object message)
		{
			// A null message produces nothing.
			if (message == null)
				return;

			System.Diagnostics.Trace.WriteLine(message.ToString());
		}

		private void Log(object message, Exception ex)
		{
			// A null message becomes empty text, and the exception's message is appended on a new
			// line.
			var msg = message != null ? message.ToString() : string.Empty;
			if (ex != null)
				msg += Environment.NewLine + " exception: " + ex.Message;
			System.Diagnostics.Trace.WriteLine(msg);
		}

		private void LogFormat(string format, params object[] args)
		{
			System.Diagnostics.Trace.WriteLine(string.Format(format, args));
		}
	}
}
