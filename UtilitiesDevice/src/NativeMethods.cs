/*
 * Declares the device's native entry points and runs a netlink listener that reports IPv4 address
 * changes. StartMonitoringIPChanges opens a route socket subscribed to the IPv4 address group and
 * hands it to a background thread. There ReadAddressEvents polls the socket and splits each
 * datagram into messages, and TryReadAddressMessage turns each new-address or deleted-address
 * message into an InterfaceChangeValue for the callback. Start and stop are serialized by
 * MonitorLock and reach the worker only through the volatile monitorStopping flag and Join; the
 * worker owns and closes the socket.
 */
namespace Utilities.Device
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Native calls of the device: systemd's notification, the video board's SDK and the IP change monitor.
    /// </summary>
    internal static class NativeMethods
    {
        private const int AF_NETLINK = 16;
        private const int SOCK_RAW = 3;
        private const int NETLINK_ROUTE = 0;
        private const uint RTMGRP_IPV4_IFADDR = 0x10;
        private const ushort RTM_NEWADDR = 20;
        private const ushort RTM_DELADDR = 21;
        private const ushort IFA_ADDRESS = 1;
        private const ushort IFA_LOCAL = 2;
        private const short POLLIN = 1;

        private static readonly object MonitorLock = new object();
        /// <summary>
        /// Counts changes per interface name for eventMark. It is never cleared, so counts keep
        /// rising across stops and restarts of the monitor.
        /// </summary>
        private static readonly Dictionary<string, int> EventMarkByInterfaceName = new Dictionary<string, int>();
        private static Thread monitorThread;
        /// <summary>
        /// Volatile so that the worker, which never takes MonitorLock, sees a stop request on its
        /// next loop.
        /// </summary>
        private static volatile bool monitorStopping;

        /// <summary>
        /// Callback invoked for every address added to or removed from a network interface.
        /// </summary>
        /// <param name="value">The change.</param>
        internal delegate void OnIPChange(ref InterfaceChangeValue value);

        [DllImport("libsystemd.so.0")]
        internal static extern int sd_notify(int unset_environment, string state);

        [DllImport("libliberatus")]
        internal static extern IntPtr Liberatus_GetDevice(int index);

        [DllImport("libliberatus")]
        internal static extern int LBoard_GetBoardInformation(IntPtr device, ref LBoard_Info boardInfo);

        /// <summary>
        /// Starts listening to the kernel's address events; the callback is invoked from a worker thread.
        /// </summary>
        /// <param name="callback">The callback.</param>
        internal static void StartMonitoringIPChanges(OnIPChange callback)
        {
            // Stop is called with MonitorLock already held, which works because the lock is
            // reentrant, and it shuts down any running monitor before a new socket opens. The
            // callback must not call either method, since Join would then wait on the thread
            // running it.
            lock (MonitorLock)
            {
                StopMonitoringIPChanges();

                int socketHandle = socket(AF_NETLINK, SOCK_RAW, NETLINK_ROUTE);
                SockAddrNetlink address = new SockAddrNetlink { nl_family = (ushort)AF_NETLINK, nl_groups = RTMGRP_IPV4_IFADDR };
                // socket returns -1 on failure. Setting nl_groups in bind subscribes to the IPv4
                // address notifications, and leaving nl_pid at 0 lets the kernel choose the port
                // id.
                if (socketHandle < 0 || bind(socketHandle, ref address, Marshal.SizeOf(address)) < 0)
                {
                    int error = Marshal.GetLastWin32Error();
                    if (socketHandle >= 0)
                    {
                        close(socketHandle);
                    }

                    throw new InvalidOperationException("Unable to listen to IP changes, errno " + error);
                }

                monitorStopping = false;
                monitorThread = new Thread(() => ReadAddressEvents(socketHandle, callback)) { Name = "NetIfMon/Netlink", IsBackground = true };
                monitorThread.Start();
            }
        }

        /// <summary>
        /// Stops listening to the kernel's address events.
        /// </summary>
        internal static void StopMonitoringIPChanges()
        {
            lock (MonitorLock)
            {
                if (monitorThread != null)
                {
                    monitorStopping = true;
                    monitorThread.Join();
                    monitorThread = null;
                }
            }
        }

        private static void ReadAddressEvents(int socketHandle, OnIPChange callback)
        {
            byte[] buffer = new byte[65536];
            PollFd[] pollFds = { new PollFd { fd = socketHandle, events = POLLIN } };
            try
            {
                while (!monitorStopping)
                {
                    // The 200 ms timeout bounds how long a stop request goes unseen. A timeout (0)
                    // or an error (negative) simply loops back to check monitorStopping.
                    if (poll(pollFds, 1, 200) <= 0)
                    {
                        continue;
                    }

                    int length = recv(socketHandle, buffer, (IntPtr)buffer.Length, 0);
                    // Each message begins with a 16-byte header holding its total length at offset
                    // 0 and its type at offset 4. A zero or negative recv result skips this loop
                    // entirely.
                    for (int offset = 0; length > 0 && offset + 16 <= length;)
                    {
                        int messageLength = BitConverter.ToInt32(buffer, offset);
                        ushort messageType = BitConverter.ToUInt16(buffer, offset + 4);
                        // A length below the header size would keep offset from advancing (zero
                        // would loop forever), so parsing of this datagram stops here.
                        if (messageLength < 16)
                        {
                            break;
                        }

                        if (messageType == RTM_NEWADDR || messageType == RTM_DELADDR)
                        {
                            InterfaceChangeValue change;
                            if (TryReadAddressMessage(buffer, offset + 16, offset + messageLength, messageType == RTM_NEWADDR, out change))
                            {
                                callback(ref change);
                            }
                        }

                        // Messages are 4-byte aligned: a 70-byte message advances offset by (70 +
                        // 3) & ~3 = 72.
                        offset += (messageLength + 3) & ~3;
                    }
                }
            }
            finally
            {
                close(socketHandle);
            }
        }

        private static bool TryReadAddressMessage(byte[] buffer, int start, int end, bool added, out InterfaceChangeValue change)
        {
            change = new InterfaceChangeValue { operation = added ? 0 : 1 };
            // The payload opens with an 8-byte address header whose interface index sits at byte
            // 4, and the attributes follow from byte 8.
            uint interfaceIndex = BitConverter.ToUInt32(buffer, start + 4);
            byte[] address = null;
            for (int offset = start + 8; offset + 4 <= end;)
            {
                int attributeLength = BitConverter.ToUInt16(buffer, offset);
                ushort attributeType = BitConverter.ToUInt16(buffer, offset + 2);
                if (attributeLength < 4)
                {
                    break;
                }

                // Only 8-byte attributes, a 4-byte header plus an IPv4 address, are taken.
                // IFA_LOCAL always overwrites, while IFA_ADDRESS is kept only when nothing was
                // found yet, so IFA_LOCAL wins in either order. With IFA_ADDRESS A then IFA_LOCAL
                // B the result is B, and with B first it stays B.
                if ((attributeType == IFA_LOCAL || (attributeType == IFA_ADDRESS && address == null)) && attributeLength == 8)
                {
                    address = new byte[4];
                    Array.Copy(buffer, offset + 4, address, 0, 4);
                }

                offset += (attributeLength + 3) & ~3;
            }

            StringBuilder name = new StringBuilder(16);
            // A message without an IPv4 address, or an index whose interface no longer has a name,
            // drops the event without calling the callback.
            if (address == null || if_indextoname(interfaceIndex, name) == IntPtr.Zero)
            {
                return false;
            }

            change.IPAdress = new IPAddress(address).ToString();
            change.InterfaceName = name.ToString();
            lock (EventMarkByInterfaceName)
            {
                int eventMark;
                // TryGetValue leaves eventMark at 0 for an unseen name, so the first change of an
                // interface gets 1 and the next gets 2.
                EventMarkByInterfaceName.TryGetValue(change.InterfaceName, out eventMark);
                EventMarkByInterfaceName[change.InterfaceName] = ++eventMark;
                change.eventMark = eventMark;
            }

            return true;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int socket(int domain, int type, int protocol);

        [DllImport("libc", SetLastError = true)]
        private static extern int bind(int socketHandle, ref SockAddrNetlink address, int addressLength);

        [DllImport("libc", SetLastError = true)]
        private static extern int poll([In, Out] PollFd[] fds, uint count, int timeout);

        [DllImport("libc", SetLastError = true)]
        private static extern int recv(int socketHandle, byte[] buffer, IntPtr length, int flags);

        [DllImport("libc")]
        private static extern int close(int handle);

        [DllImport("libc")]
        private static extern IntPtr if_indextoname(uint index, StringBuilder name);

        /// <summary>
        /// An address change of a network interface.
        /// </summary>
        internal struct InterfaceChangeValue
        {
            /// <summary>0 when the address was added, 1 when it was removed.</summary>
            public int operation;

            /// <summary>The address.</summary>
            public string IPAdress;

            /// <summary>The interface's name.</summary>
            public string InterfaceName;

            /// <summary>The number of the change, increasing for each interface.</summary>
            public int eventMark;
        }

        /// <summary>
        /// The board information of the video board's SDK.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct LBoard_Info
        {
            public uint uiSize;
            public uint uiDecoderLimit;
            public uint uiEncoderLimit;

            public static LBoard_Info Create()
            {
                // Fills uiSize with the struct's marshalled size, three uints or 12 bytes; both
                // limits stay 0 until LBoard_GetBoardInformation fills them.
                return new LBoard_Info { uiSize = (uint)Marshal.SizeOf(typeof(LBoard_Info)) };
            }

            public override string ToString()
            {
                return $"Decoder limit: {this.uiDecoderLimit}, Encoder limit: {this.uiEncoderLimit}";
            }
        }

        /// <summary>
        /// Laid out like the kernel's sockaddr_nl in 12 bytes, and its marshalled size is passed to
        /// bind as the address length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SockAddrNetlink
        {
            public ushort nl_family;
            public ushort nl_pad;
            public uint nl_pid;
            public uint nl_groups;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }
    }
}
