using System;

namespace Utilities.Internal.Shared
{
    /// <summary>
    /// Helper-class for handling IP-address strings.
    /// </summary>
    internal static  class IPAddressStringHelper
    {
        /// <summary>
        /// Tries to parse a string-based address to a 4 byte-long byte-array.
        /// </summary>
        /// <param name="address">String representation of a multicast ip-address</param>
        /// <param name="bytes">Byte array (exactly 4 bytes long) to get the bytes of the parsed multicast ip-address.</param>
        /// <returns><c>true</c> if parsing succeeded to fill the target byte-array with parse address's byte values.</returns>
        public static bool TryGetIPAddressBytes(string address, byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes");
            }
            // The caller's array is the output buffer, and it is written in place as each part is
            // parsed.
            if (bytes.Length != 4)
            {
                throw new ArgumentException("Byte array must be exactly 4 bytes long", "bytes");
            }

            if (string.IsNullOrWhiteSpace(address))
                return false;

            string[] addressParts = address.Split('.');
            if(addressParts.Length != 4)
                return false;

            // byte.TryParse limits each part to 0 to 255. On failure, the earlier bytes have
            // already been overwritten.
            for(int i=0; i<4; i++)
            {
                if(!byte.TryParse(addressParts[i], out bytes[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks if a string-based IP-address is a multicast IP-address.
        /// </summary>
        /// <param name="address">String representation of an ip-address</param>
        /// <returns>True when address is a multicast ip-address.</returns>
        public static bool IsMulticastIPAddress(string address)
        {
            byte[] addressBytes = new byte[4];
            if (!TryGetIPAddressBytes(address, addressBytes))
                return false;

            return IsMulticastIPAddress(addressBytes);
        }

        /// <summary>
        /// Checks if a byte-array (exactly 4 bytes long) with byte values of an IP-address is a multicast IP-address.
        /// </summary>
        /// <param name="address">Byte array (exactly 4 bytes long) with the bytes of the ip-address.</param>
        /// <returns>True when address is a multicast ip-address.</returns>
        public static bool IsMulticastIPAddress(byte[] address)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }
            if (address.Length != 4)
            {
                throw new ArgumentException("Byte array must be exactly 4 bytes long", "address");
            }

            // Multicast is the IPv4 class D range, with a first octet from 224 to 239 inclusive.
            if (address[0] < 224 || address[0] > 239)
                return false;
            return true;
        }
    }
}
