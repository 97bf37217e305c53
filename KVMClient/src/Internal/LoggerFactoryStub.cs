/*
 * Hands out a new LoggerStub on every call, named after the type's full name or the name given.
 */
using System;

namespace KVMClient.Internal
{
    internal sealed class LoggerFactoryStub : ILoggerFactory
    {
        public ILogger GetLogger(Type declaringType)
        {
            return new LoggerStub(declaringType.FullName);
        }

        public ILogger GetLogger(string declaringTypeName)
        {
            return new LoggerStub(declaringTypeName);
        }
    }
}
