/*
 * Extension methods that report the first IPv4 unicast address of a network interface, or null
 * when there is none.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Utilities.Device
{
    public static class NetworkInterfaceExtensions
    {
        /// <summary>
        /// True only when GetIPv4Address returns a non-blank string.
        /// </summary>
        public static bool HasIPv4Address(this NetworkInterface networkInterface)
        {
            return !string.IsNullOrWhiteSpace(networkInterface.GetIPv4Address());
        }

        public static string GetIPv4Address(this NetworkInterface networkInterface)
        {
            // An interface that is not Up returns null, even if addresses are still configured on
            // it.
            if (networkInterface.OperationalStatus == OperationalStatus.Up)
            {
                foreach (UnicastIPAddressInformation ip in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    // The first IPv4 entry in enumeration order wins. IPv6 addresses are skipped.
                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return ip.Address.ToString();
                    }
                }
            }

            return null;
        }
    }
}
