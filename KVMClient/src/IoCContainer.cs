/*
 * Holds one process-wide Autofac container; Initialize may set it only while none is held, and
 * Dispose disposes and clears it so Initialize can run again.
 */
using Autofac;
using System;

namespace KVMClient
{
	static internal class IoCContainer
	{
		static public IContainer Instance
		{
			get;
			private set;
		}

		static public void Initialize(IContainer container)
		{
			if (Instance != null)
			{
				throw new InvalidOperationException("Assigning an IoCContainer instance when an instance is already assigned is not allowed.");
			}
			Instance = container;
		}
		
		static public void Dispose()
		{
			Instance?.Dispose();
			Instance = null;
		}
	}
}
