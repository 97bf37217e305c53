using System;

namespace KVMClient
{
	/// <summary>
	/// The default debug logger factory.
	/// </summary>
	public sealed class LoggerFactoryDebug : ILoggerFactory
	{
		/// <summary>
		/// Gets a debug logger instance.
		/// </summary>
		public ILogger GetLogger(Type declaringType)
		{
			// Throws NullReferenceException if declaringType is null.
			return new LoggerDebug(declaringType.FullName);
		}

		/// <summary>
		/// Gets a debug logger instance.
		/// </summary>
		public ILogger GetLogger(string declaringTypeName)
		{
			return new LoggerDebug(declaringTypeName);
		}
	}
}
