namespace KVMClient
{
    using System.Collections.Generic;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Threading.Tasks;

    /// <summary>
    /// Sends Wake-on-LAN magic packets over UDP to port 7.
    /// </summary>
    internal class UnitWakeOnLAN
    {
        private static readonly ILogger Log = LoggerManager.GetLogger(typeof(UnitWakeOnLAN));

        /// <summary>
        /// Wakes up a unit with the supplied mac address and ip address where the system will be contacted.
        /// </summary>
        /// <param name="macAddress">The mac address of the unit.</param>
        /// <param name="destination">The IPAddress of the unit.</param>
        /// <param name="broadcast">if set to <c>true</c> a boradcasting packet will be sent to all endpoints on the subnet.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public static async Task WakeUpAsync(PhysicalAddress macAddress, IPAddress destination, bool broadcast = false)
        {
            await WakeUpAsync(macAddress.GetAddressBytes(), destination, broadcast);
        }

        /// <summary>
        /// Wakes up a unit with the supplied mac address and ip address where the system will be contacted.
        /// </summary>
        /// <param name="macAddress">The mac address of the unit.</param>
        /// <param name="destination">The ip address of the unit.</param>
        /// <param name="broadcastAlso">if set to <c>true</c> a boradcasting packet will be sent to all endpoints on the subnet.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public static async Task WakeUpAsync(byte[] macAddress, IPAddress destination, bool broadcastAlso = false)
        {
            if (macAddress == null)
            {
                throw new System.ArgumentNullException("macAddress", "MAC Address must be specified");
            }

            if (macAddress.Length != 6)
            {
                throw new System.ArgumentOutOfRangeException("MAC Address is always 6 bytes");
            }

            List<byte> packet = new List<byte>();
            // The magic packet is six 0xFF bytes followed by the MAC address repeated 16 times,
            // 102 bytes in total.
            packet.AddRange(new byte[] { 255, 255, 255, 255, 255, 255 });

            for (int i = 0; i < 16; i++)
            {
                packet.AddRange(macAddress);
            }

            // With no destination, the packet goes to the limited broadcast address. In that case
            // the extra broadcast below is skipped.
            IPAddress destinationIP = destination != null ? destination : IPAddress.Broadcast;

            try
            {
                UdpClient client = new UdpClient();
                client.Connect(destinationIP, 0x7);

                // Each packet is sent three times, 100 ms apart, because UDP gives no delivery
                // guarantee.
                await client.SendAsync(packet.ToArray(), packet.Count).ConfigureAwait(false);
                await Task.Delay(100).ConfigureAwait(false);
                await client.SendAsync(packet.ToArray(), packet.Count).ConfigureAwait(false);
                await Task.Delay(100).ConfigureAwait(false);
                await client.SendAsync(packet.ToArray(), packet.Count).ConfigureAwait(false);
            }
            catch (SocketException)
            {
                // Socket errors are logged and swallowed, so the caller never learns whether a
                // send failed. Other exception types still propagate.
                Log.Warn($"{nameof(WakeUpAsync)} Socket Exception occurred.");
            }

            try
            {
                // The optional broadcast is sent in addition to the directed send, in case the
                // unicast does not reach the sleeping unit. Neither UdpClient is disposed here.
                if (destination != null && broadcastAlso)
                {
                    UdpClient broadCastClient = new UdpClient();
                    broadCastClient.Connect(IPAddress.Broadcast, 0x7);

                    await broadCastClient.SendAsync(packet.ToArray(), packet.Count).ConfigureAwait(false);
                    await Task.Delay(100).ConfigureAwait(false);
                    await broadCastClient.SendAsync(packet.ToArray(), packet.Count).ConfigureAwait(false);
                    await Task.Delay(100).ConfigureAwait(false);
                    await broadCastClient.SendAsync(packet.ToArray(), packet.Count).ConfigureAwait(false);
                }
            }
            catch (SocketException)
            {
                Log.Warn($"{nameof(WakeUpAsync)} Socket Exception occurred.");
            }
        }
    }
}
