using System;

namespace KVMClient
{
    /// <summary>
    /// An interface implemented by classes that have the ability to create a new <see cref="ILogger" />
    /// instance, given a declaring <see cref="Type" />.
    /// </summary>
    public interface ILoggerFactory
    {
        /// <summary>
        /// Creates a new named <see cref="ILogger" /> instance from the named <see cref="Type" />.
        /// </summary>
        /// <param name="declaringType">The <see cref="Type" /> that the <see cref="ILogger" /> will
        /// log for.</param>
        ILogger GetLogger(Type declaringType);

        /// <summary>
        /// Creates a new named <see cref="ILogger" /> instance from the given <see cref="Type" />
        /// by its fully-qualified name.
        /// </summary>
        /// <param name="declaringTypeName">The fully-qualified name that the <see cref="ILogger" />
        /// will log for.</param>
        ILogger GetLogger(string declaringTypeName);
    }
}
