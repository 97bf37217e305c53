using System;

namespace KVMClient
{
    /// <summary>
    /// IP-KVM unit capabilities.
    /// </summary>
    [Flags]
    public enum UnitCapabilities
    {
        /// <summary>
        /// Unknown
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Can receive video and audio.
        /// </summary>
        CanDecode = 1,

        /// <summary>
        /// Can send video and audio.
        /// </summary>
        CanEncode = 2
    }
}
