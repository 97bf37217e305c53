namespace KVMClient
{
    /// <summary>
    /// IP-KVM unit responsiveness.
    /// </summary>
    public enum UnitResponsiveness
    {
        /// <summary>
        /// Unknown
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Fully responsive.
        /// </summary>
        Responsive = 1,
        /// <summary>
        /// Slow to respond.
        /// </summary>
        SlowToRespond = 2,
        /// <summary>
        /// Unresponsive due unit error.
        /// </summary>
        InError = 3
    }
}
