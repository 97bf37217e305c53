using System;
using System.Linq;

namespace Utilities.Internal.Shared
{
    /// <summary>
    /// Static class containing convenience methods related to Multicast Addressing.
    /// </summary>
    internal static class MulticastHelper
    {
        /// <summary>
        /// Generates a unique Multicast IP Address with the specified <paramref name="deviceLocalID"/>
        /// </summary>
        /// <param name="deviceLocalID">Identifier for the multicast address</param>
        /// <param name="addressBytes">IP address fillin for the multicast address. Must be at 
        /// least 4 bytes long.</param>
        public static bool GenerateMultiCastAddressBytes(uint deviceLocalID, ref byte[] addressBytes)
        {
            // The ID must fit in a single byte because it becomes one octet of the result.
            if (addressBytes == null || addressBytes.Length < 4 || deviceLocalID > 255)
            {
                return false;
            }
            // If no local address is available, the first two output bytes come from random values
            // in 1 to 253; both are 0 when that path is taken.
            byte[] localIPBytes = IPAddressHelper.LocalIP?.GetAddressBytes();

            // without a local IP address, random values are used instead
            if (localIPBytes == null)
            {
                localIPBytes = new byte[4];
                // The seed is only the current millisecond (0 to 999), so calls within the same
                // millisecond produce the same bytes.
                Random r = new Random(DateTime.Now.Millisecond);
                for (int i = 2; i < 4; i++)
                {
                    localIPBytes[i] = (byte)r.Next(1, 254);
                }
            }

            //Note that it should be reversed in some way, so that the diversifier differs at the
            //far most bytes. This is to avoid the situation where this multicast address isn't used,
            //but instead another subnetted multicast address is used.
            //In other words; Multicast addresses have to be far from eachother to be
            //completely distinct of eachother.
            addressBytes[0] = localIPBytes[3];
            addressBytes[1] = localIPBytes[2];
            addressBytes[2] = (byte)deviceLocalID;

            // The forth byte defines the which range the IP address lies within.
            // It's number must lie between 224 - 239.
            addressBytes[3] = 239;
            return true;
        }
    }
}
