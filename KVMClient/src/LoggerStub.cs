/*
 * A logger whose every level and overload does nothing with its input, so it writes nothing
 * whatever LoggerManager.LogLevel or Separator hold.
 */
using System;

namespace KVMClient
{
	/// <summary>
	/// A stub logger implementation that results in no output.
	/// </summary>
	internal class LoggerStub : LoggerBase
	{
		/// <summary>
		/// Initialize the stub logger.
		/// </summary>
		public LoggerStub(string declaringTypeName) { }

		// DEBUG 
		public override void Debug(object message, string callSite = "") { }
		/// <summary>
		/// The exception is dropped too, where LoggerDebug would append its message to the trace
		/// line.
		/// </summary>
		public override void Debug(object message, Exception ex, string callSite = "") { }
		/// <summary>
		/// Format overloads never call string.Format, so a malformed format string or mismatched
		/// args cannot throw here.
		/// </summary>
		public override void DebugFormat(string format, params object[] args) { }

		// INFO
		public override void Info(object message, string callSite = "") { }
		public override void Info(object message, Exception ex, string callSite = "") { }
		public override void InfoFormat(string format, params object[] args) { }

		// WARN
		public override void Warn(object message, string callSite = "") { }
		public override void Warn(object message, Exception ex, string callSite = "") { }
		public override void WarnFormat(string format, params object[] args) { }

		// ERROR
		public override void Error(object message, string callSite = "") { }
		public override void Error(object message, Exception ex, string callSite = "") { }
		public override void ErrorFormat(string format, params object[] args) { }

		// FATAL
		public override void Fatal(string message, string callSite = "") { }
		/// <summary>
		/// Fatal takes a string message, matching LoggerBase, where the other levels take object.
		/// </summary>
		public override void Fatal(string message, Exception ex, string callSite = "") { }
		public override void FatalFormat(string format, params object[] args) { }
	}
}
