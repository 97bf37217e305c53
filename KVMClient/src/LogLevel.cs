namespace KVMClient
{
    /// <summary>
    /// Type describing various logging levels, in increasing verbosity.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// No logging
        /// </summary>
        None = 0,

        /// <summary>
        /// Fatal logging only
        /// </summary>
        Fatal = 1,

        /// <summary>
        /// Error logging
        /// </summary>
        Error = 16,

        /// <summary>
        /// Warning and Error logging
        /// </summary>
        Warning = 256,

        /// <summary>
        /// Information, Warning, and Error logging
        /// </summary>
        Info = 4096,

        /// <summary>
        /// Debug, Information, Warning, and Error logging
        /// </summary>
        Debug = 65536
    }
}
