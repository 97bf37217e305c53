namespace Utilities.Device
{
    /// <summary>
    /// Defines the EthernetPortPriority as integers
    /// </summary>
    public enum EthernetPortPriority
    {
        /// <summary>
        /// First (default) ethernet port is used.
        /// </summary>
        First,

        /// <summary>
        /// Second ethernet port is used.
        /// </summary>
        Second,

        /// <summary>
        /// Use first port and if first port is unavailable, use second port.
        /// </summary>
        FirstThenSecond,

        /// <summary>
        /// Use second port and if second port is unavailable, use first port.
        /// </summary>
        SecondThenFirst
    }
}
