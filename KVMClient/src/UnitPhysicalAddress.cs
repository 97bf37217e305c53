namespace KVMClient
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Utility Class methods for managing Unit Physical Acccess and information.
    /// </summary>
    public static class UnitPhysicalAddress
    {
        /// <summary>
        /// Gets the mac address asynchronously of a device via its IP string identifier.
        /// </summary>
        /// <param name="ip">The ip address of the network device.</param>
        /// <param name="token">A cancellation token to use.</param>
        /// <returns>The normal representation of a HEX string without a preceding 0 X absent from the response with the address.</returns>
        public static Task<string> GetMACAddressAsync(string ip, CancellationToken token)
        {
            // MAC lookup always goes through the Linux ARP table, whatever the host platform.
            return UnitPhysicalAddressLinux.GetMACAddressAsync(ip, token);
        }

        /// <summary>
        /// Gets the mac address asynchronously of a device via its IP string identifier.
        /// </summary>
        /// <param name="ip">The ip address of the network device.</param>
        /// <param name="token">A cancellation token to use.</param>
        /// <returns>The normal representation of a HEX string without a preceding 0 X absent from the response with the address.</returns>
        public static Task<string> GetMACAddressAsync(IPAddress ip, CancellationToken token)
        {
            // Throws if ip is null.
            return GetMACAddressAsync(ip.ToString(), token);
        }

        /// <summary>
        /// Converts the MAC address into a formatted string.
        /// </summary>
        /// <param name="mac">The mac address.</param>
        /// <returns>A formatted string.</returns>
        public static string MACAddressToFormattedString(PhysicalAddress mac)
        {
            string address = string.Empty;
            foreach (byte b in mac.GetAddressBytes())
            {
                address += b.ToString("X2");
            }

            if (string.IsNullOrWhiteSpace(address))
            {
                // An empty address becomes twelve zeros, the same not-found value that the ARP
                // lookup returns.
                return "000000000000";
            }

            return address;
        }
    }

    /// <summary>
    /// Assists with IP and MAC Address identification under Linux.
    /// </summary>
    internal static class UnitPhysicalAddressLinux
    {
        // The /proc/net/arp has fields with their corresponding values suggested below.
        // [ IP address ] [ HW type ] [ Flags ] [ HW address ] [ Mask ] [ Device ]

        /// <summary>
        /// The system path to the ARP file.
        /// </summary>
        private static readonly string ArpPath = @"/proc/net/arp";

        /// <summary>
        /// Gets the mac address asynchronously given an ip address on the target operating system.
        /// </summary>
        /// <param name="ip">The ip address to search for.</param>
        /// <param name="token">The cancellation token to use.</param>
        /// <returns>The normal representation of a HEX string without a preceding 0 X absent from the response with the address.</returns>
        public static Task<string> GetMACAddressAsync(string ip, CancellationToken token)
        {
            // IPAddress.Parse throws on malformed input rather than returning the not-found value.
            return GetMACAddressAsync(IPAddress.Parse(ip), token);
        }

        /// <summary>
        /// Gets the mac address asynchronously given an ip address on the target operating system.
        /// </summary>
        /// <param name="ip">The ip address to search for.</param>
        /// <param name="token">The cancellation token to use.</param>
        /// <returns>The normal representation of a HEX string without a preceding 0 X absent from the response with the address.</returns>
        public static async Task<string> GetMACAddressAsync(IPAddress ip, CancellationToken token)
        {
            // Cancellation is checked before opening the file and between lines. A cancelled
            // lookup returns the not-found value instead of throwing.
            if (token.IsCancellationRequested == false)
            {
                using (StreamReader file = new StreamReader(ArpPath))
                {
                    // skip the header line
                    await file.ReadLineAsync().ConfigureAwait(false);
                    string addressIP = ip.ToString();
                    string line;

                    while ((line = await file.ReadLineAsync().ConfigureAwait(false)) != null && (token.IsCancellationRequested == false))
                    {
                        // split on one or more spaces!
                        string[] lineParts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                        // if we have an IP match on the last IP requested, return the HW address which is the 4th piece of data
                        if (lineParts[0] == addressIP && lineParts.Length >= 4 && lineParts[3] != "00:00:00:00:00:00")
                        {
                            // Colons are removed and hex is upper-cased, so "aa:bb:cc:00:11:22"
                            // becomes "AABBCC001122", the same shape as
                            // MACAddressToFormattedString.
                            return lineParts[3].ToUpperInvariant().Replace(":", "");
                        }
                    }
                }
            }

            return "000000000000";
        }

    }
}
