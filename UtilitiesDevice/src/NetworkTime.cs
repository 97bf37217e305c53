namespace Utilities.Device
{
    /// <summary>
    /// A class which references the relevant network time protocol files
    /// </summary>
    public static class NetworkTime
    {
        /// <summary>
        /// The NTP daemon initialization file path
        /// </summary>
        private const string NetworkTimeProtocolDaemonInitFilePath = "/rw/etc/S65ntp.sh";

        /// <summary>
        /// The NTP time server file path
        /// </summary>
        private const string NetworkTimeProtocolServerFilePath = "/rw/etc/ntpservername";

        /// <summary>
        /// The NTP timezone file path
        /// </summary>
        private const string NetworkTimeProtocolLocalTimeFilePath = "/rw/etc/localtime";
    }
}
