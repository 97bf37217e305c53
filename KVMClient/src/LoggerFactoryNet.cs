using System;
using log4net.Config;

namespace KVMClient
{
	/// <summary>
	/// The Net-specific implementation that forwards to log4net.
	/// </summary>
	public sealed class LoggerFactoryNet : ILoggerFactory
	{
		static LoggerFactoryNet()
		{
			XmlConfigurator.Configure();
		}

		/// <summary>
		/// Gets a NetLogger instance.
		/// </summary>
		public ILogger GetLogger(Type declaringType)
		{
			// Throws NullReferenceException if declaringType is null.
			return new LoggerNet(declaringType.FullName);
		}

		/// <summary>
		/// Gets a NetLogger instance.
		/// </summary>
		public ILogger GetLogger(string declaringTypeName)
		{
			return new LoggerNet(declaringTypeName);
		}
	}
}
