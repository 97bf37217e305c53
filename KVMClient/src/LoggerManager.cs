using System;
using System.Runtime.CompilerServices;

namespace KVMClient
{
	/// <summary>
	/// Provides access to the ILogger instances based on the bound ILoggerFactory instance.
	/// </summary>
	public static class LoggerManager
	{
		private static ILoggerFactory factory = null;
		private static object factorySyncLock = new object();

		static LoggerManager()
		{
			LogLevel = LogLevel.Error;
			Separator = " | ";
		}

		/// <summary>
		/// Allows for getting / setting the bound ILoggerFactory instance.
		/// </summary>
		public static ILoggerFactory LoggerFactory
		{
			get
			{
				// Double-checked lock, so the default factory is created only once even if several
				// threads ask for it.
				if (factory == null)
				{
					lock (factorySyncLock)
					{
						if (factory == null)
							factory = new LoggerFactoryDebug();
					}
				}

				return factory;
			}

			// Assigning null makes the next get create a new default factory.
			set
			{
				lock (factorySyncLock)
				{
					factory = value;
				}
			}
		}

		/// <summary>
		/// Gets / sets the log entry separator for the current environment.
		/// </summary>
		public static string Separator { get; set; }

		/// <summary>
		/// Gets / sets the log level.
		/// </summary>
		public static LogLevel LogLevel { get; set; }

		/// <summary>
		/// Retrieve a logger instance based on a Type instance.
		/// </summary>
		public static ILogger GetLogger(Type declaringType)
		{
			// Every call returns a new logger from the current factory. Changing the factory later
			// doesn't affect loggers already handed out.
			return LoggerFactory.GetLogger(declaringType);
		}

		/// <summary>
		/// Retrieve a logger instance based on a declaring type name value.
		/// </summary>
		public static ILogger GetLogger(string declaringTypeName)
		{
			return LoggerFactory.GetLogger(declaringTypeName);
		}
	}
}
