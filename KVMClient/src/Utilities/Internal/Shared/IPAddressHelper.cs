using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace Utilities.Internal.Shared
{
    /// <summary>
    /// Static class containing convenience methods related to <seealso cref="System.Net.IPAddress" />
    /// </summary>
    internal static  class IPAddressHelper
    {
        /// <summary>
        /// Returns the local IP address of the first operational <see cref="NetworkInterface"/>
        /// </summary>
        /// <value>The local IP.</value>
        public static IPAddress LocalIP
        {
            get
            {
                // The first address found is cached for the process lifetime, so later adapter or
                // address changes are not seen; when nothing qualifies, the field stays null and
                // the adapters are scanned again on every read.
                if (localIP == null)
                {
                    foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (adapter.OperationalStatus == OperationalStatus.Up)
                        {
                            foreach (UnicastIPAddressInformation addressInfo in adapter.GetIPProperties().UnicastAddresses)
                            {
                                bool isValid = false;
                                try
                                {
                                    // Only addresses whose duplicate detection finished in the
                                    // Preferred state qualify, which skips tentative, duplicate
                                    // and deprecated addresses.
                                    isValid = addressInfo.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Preferred;
                                }
                                catch (NotImplementedException)
                                {
                                    // Some runtimes do not implement this property; every address
                                    // is then accepted so that a local address can still be found.
                                    isValid = true;
                                }
                                // Loopback and IPv6 addresses are skipped even when the adapter is
                                // up.
                                if (isValid && addressInfo.Address.IsIPv4Address()
                                    && !IPAddress.IsLoopback(addressInfo.Address))
                                {
                                    localIP = addressInfo.Address;
                                    return localIP;
                                }
                            }
                        }
                    }
                }
                return localIP;
            }
        }
        private static IPAddress localIP;

        /// <summary>
        /// Determines whether the <paramref name="address1"/> instance is greater or equal to <paramref name="address2"/>.
        /// False is returned if any address is not in IPv4 format.
        /// </summary>
        public static bool IsGreaterOrEqual(this IPAddress address1, IPAddress address2)
        {
            if (!IsValidIPv4Address(address1, "address1") || !IsValidIPv4Address(address2, "address2"))
            {
                return false;
            }
            return address1.IPAddressToValue() >= address2.IPAddressToValue();
        }

        /// <summary>
        /// Determines whether the <paramref name="address1"/> instance is lower or equal to <paramref name="address2"/>.
        /// False is returned if any address is not in IPv4 format.
        /// </summary>
        public static bool IsLowerOrEqual(this IPAddress address1, IPAddress address2)
        {
            if (!IsValidIPv4Address(address1, "address1") || !IsValidIPv4Address(address2, "address2"))
            {
                return false;
            }
            return address1.IPAddressToValue() <= address2.IPAddressToValue();
        }

        /// <summary>
        /// Returns the numerical representation of the <paramref name="address"/> instance. If the address is
        /// not in IPv4 format, Zero is returned.
        /// </summary>
        public static uint IPAddressToValue(this IPAddress address)
        {
            if (!IsValidIPv4Address(address, "address"))
            {
                return 0;
            }
            return BitConverter.ToUInt32(address.GetAddressBytes().Reverse().ToArray(), 0);
        }

        /// <summary>
        /// Returns the broadcast IP Address for the <paramref name="address"/> instance using the given
        /// <paramref name="subnetMask"/>. null is returned if either address is not in IPv4 format or
        /// the subnet mask does not match the address in length.
        /// </summary>
        public static IPAddress GetBroadcastAddress(this IPAddress address, IPAddress subnetMask)
        {
            if (!IsValidIPv4Address(address, "address") || !IsValidIPv4Address(subnetMask, "subnetMask"))
            {
                return null;
            }
            byte[] addressBytes = address.GetAddressBytes();
            byte[] subnetBytes = subnetMask.GetAddressBytes();

            if (addressBytes.Length != subnetBytes.Length)
            {
                return null;
            }

            byte[] broadcastAddress = new byte[addressBytes.Length];
            for (int i = 0; i < broadcastAddress.Length; i++)
            {
                broadcastAddress[i] = (byte)(addressBytes[i] | (subnetBytes[i] ^ 0xff));
            }
            return new IPAddress(broadcastAddress);
        }

        /// <summary>
        /// Returns the network address for the <paramref name="address"/> instance using the given
        /// <paramref name="subnetMask"/>. null is returned if either address is not in IPv4 format or
        /// the subnet mask does not match the address in length.
        /// </summary>
        public static IPAddress GetNetworkAddress(this IPAddress address, IPAddress subnetMask)
        {
            if (!IsValidIPv4Address(address, "address") || !IsValidIPv4Address(subnetMask, "subnetMask"))
            {
                return null;
            }
            byte[] addressBytes = address.GetAddressBytes();
            byte[] subnetBytes = subnetMask.GetAddressBytes();

            if (addressBytes.Length != subnetBytes.Length)
            {
                return null;
            }

            byte[] broadcastAddress = new byte[addressBytes.Length];
            for (int i = 0; i < broadcastAddress.Length; i++)
            {
                broadcastAddress[i] = (byte)(addressBytes[i] & (subnetBytes[i]));
            }
            return new IPAddress(broadcastAddress);
        }

        /// <summary>
        /// Determines whether the <paramref name="address1"/> instance is in the same subnet as <paramref name="address2"/>.
        /// False is returned if either address is not in IPv4 format or could not determine a matching
        /// <see cref="NetworkInterface"/> for the <paramref name="address2"/>.
        /// </summary>
        public static bool IsInSameSubnet(this IPAddress address1, IPAddress address2)
        {
            if (!IsValidIPv4Address(address1, "address1") || !IsValidIPv4Address(address2, "address2"))
            {
                return false;
            }

            byte[] address1Bytes = address1.GetAddressBytes();
            byte[] address2Bytes = address2.GetAddressBytes();

            // Only the mask of the local interface that owns address2 is used, so address2 must be
            // one of this machine's own IPv4 addresses or the result is always false.
            if (address2.GetSubnetMask() != null)
            {
                byte[] address2SubnetMaskBytes = address2.GetSubnetMask().GetAddressBytes();

                if (address1Bytes.Length != address2Bytes.Length)
                {
                    return false;
                }

                for (int i = 0; i < address1Bytes.Length; i++)
                {
                    if ((address1Bytes[i] & address2SubnetMaskBytes[i]) != (address2Bytes[i] & address2SubnetMaskBytes[i]))
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Determines whether the given <paramref name="address"/> is in IPv4 format
        /// </summary>
        /// <returns><c>true</c> if the address is in IPv4 format; otherwise, <c>false</c>.</returns>
        public static bool IsIPv4Address(this IPAddress address)
        {
            return address != null && address.AddressFamily == AddressFamily.InterNetwork;
        }

        /// <summary>
        /// Gets the subnet mask for the <see cref="NetworkInterface"/> instance that has the given
        /// <paramref name="localInterface"/>.
        /// </summary>
        /// <param name="localInterface">Local interface.</param>
        public static IPAddress GetSubnetMask(this IPAddress localInterface)
        {
            // Every adapter is searched regardless of operational status, and the first exact IPv4
            // match wins.
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation unicastIPAddressInformation in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (unicastIPAddressInformation.Address.AddressFamily == AddressFamily.InterNetwork
                        && localInterface.Equals(unicastIPAddressInformation.Address))
                    {
                        return unicastIPAddressInformation.IPv4Mask;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Determines whether the <paramref name="address"/> appears to be in IPv4 format.
        /// </summary>
        public static bool IsDecentIPv4Address(string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                return false;
            }
            bool isIPv4Address = true;

            // Try parsing the IP address
            string[] ipParts = address.Split('.');
            if (ipParts.Length != 4)
            {
                isIPv4Address = false;
            }
            else
            {
                // Try converting each byte text to an int.
                int[] ipNums = new int[4];
                for (int i = 0; i < 4; i++)
                {
                    // int.TryParse accepts a leading sign or surrounding whitespace, so parts such
                    // as "+1" or " 1" still pass.
                    if (!int.TryParse(ipParts[i], out ipNums[i]))
                    {
                        isIPv4Address = false;
                        break;
                    }

                    // Validate the converted number
                    if (ipNums[i] < 0 || ipNums[i] > 255)
                    {
                        isIPv4Address = false;
                        break;
                    }
                }
                if (isIPv4Address)
                {
                    // First byte must be greater then zero.
                    isIPv4Address = ipNums[0] > 0;
                }
            }
            return isIPv4Address;
        }


        /// <summary>
        /// Determines whether the <paramref name="address"/> is in use by pinging it.
        /// </summary>
        public static bool IsIPAddressInUse(string address)
        {
            bool isInUse = false;

            if (IsDecentIPv4Address(address))
            {
                // This blocks the caller for up to 10 seconds when there is no reply. Any status
                // other than Success, including a timeout, counts as not in use.
                Ping ping = new Ping();
                try
                {
                    PingReply replyMsg = ping.Send(address, 10000);
                    if (replyMsg.Status == IPStatus.Success)
                    {
                        isInUse = true;
                    }
                }
                catch (PingException)
                {
                    // That means the address is not in use
                }
            }
            return isInUse;
        }


        /// <summary>
        /// Determines whether the <paramref name="address"/> is in use by pinging it.
        /// </summary>
        public static bool IsIPAddressInUse(IPAddress address)
        {
            bool isInUse = false;

            Ping ping = new Ping();
            try
            {
                PingReply replyMsg = ping.Send(address, 10000);
                if (replyMsg.Status == IPStatus.Success)
                {
                    isInUse = true;
                }
            }
            catch (PingException)
            {
                // That means the address is not in use
            }
            return isInUse;
        }

        /// <summary>
        /// The name argument is not used; only null and the address family are checked.
        /// </summary>
        static bool IsValidIPv4Address(IPAddress address, string addressName)
        {
            if (address == null)
            {
                return false;
            }
            if (address.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }
            return true;
        }

    }
}
