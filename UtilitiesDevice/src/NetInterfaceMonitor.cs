using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using log4net;
using Utilities.Internal.Shared;

namespace Utilities.Device
{
    /// <summary>
    /// Monitors ethernet ports (both lan and wan) and throws an event when an IP change notification is received
    /// </summary>
    public class NetInterfaceMonitor
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(NetInterfaceMonitor));

        /// <summary>
        /// The delegate is kept in a field so it stays referenced, and cannot be garbage collected,
        /// while native code holds it as the callback.
        /// </summary>
        private NativeMethods.OnIPChange netInterfaceHandler;
        /// <summary>
        /// Highest event mark processed for each interface name. It is used to drop stale or
        /// repeated notifications.
        /// </summary>
        private Dictionary<string, int> addressChangeEventMarkerByNetInterfaceName = new Dictionary<string, int>();

        /// <summary>
        /// Initializes a new instance of the <see cref="NetInterfaceMonitor"/> class
        /// </summary>
        public NetInterfaceMonitor()
        {
            this.netInterfaceHandler = new NativeMethods.OnIPChange(this.OnIPChange);
        }

        /// <summary>
        /// Event triggered whenever an IP is changed on an active network interface.
        /// </summary>
        public event EventHandler<IPChangedEventArgs> IPChanged;

        /// <summary>
        /// Return true if at least one LAN or WAN port has an address already assigned
        /// </summary>
        /// <returns>True/False operation status</returns>
        public static bool IsAtLeastOneAddressAssigned()
        {
            bool atLeastOneAddressIsAssigned = false;
            foreach (DeviceNetworkInterface netInterface in DeviceNetworkSettings.GetNetworkInterfaces())
            {
                Log.DebugFormat("NetInterface ID: {0}, " +
                                     "Interface={1}, " +
                                     "Service={2}, " +
                                     "Type={3}, " +
                                     "State={4}, " +
                                     "Connection method = {5}, " +
                                     "IPv4={6}",
                                     netInterface.Ethernet != null ? netInterface.Ethernet.Interface : "None",
                                     netInterface.InterfaceName,
                                     netInterface.ServiceName,
                                     netInterface.InterfaceType,
                                     netInterface.InterfaceState,
                                     netInterface.Ethernet != null ? netInterface.Ethernet.Method : "None",
                                     netInterface.IPV4 == null ? "None" : netInterface.IPV4.Address);
                if (netInterface.InterfaceType == "ethernet")
                {
                    if (netInterface.InterfaceState == "ready")
                    {
                        if (netInterface.IPV4 != null && !string.IsNullOrWhiteSpace(netInterface.IPV4.Address) && netInterface.IPV4.Address.Trim() != "127.0.0.1")
                        {
                            atLeastOneAddressIsAssigned = true;
                            // Stops at the first match, so the remaining interfaces are not
                            // logged.
                            break;
                        }
                    }
                }
            }

            return atLeastOneAddressIsAssigned;
        }

        /// <summary>
        /// Start monitoring IP changes by registering callback with OS using P/Invokes.
        /// </summary>
        public void Start()
        {
            // Start throws when IPChanged has no subscriber, so subscribe before calling it.
            if (this.IPChanged != null)
            {
                NativeMethods.StartMonitoringIPChanges(this.netInterfaceHandler);
            }
            else
            {
                throw new Exception("Must instanciate at least one callback before Starting");
            }
        }

        /// <summary>
        /// Stop monitoring IP changes, remove callbacks with OS using P/Invokes
        /// </summary>
        public void Stop()
        {
            NativeMethods.StopMonitoringIPChanges();
        }

        /// <summary>
        /// Protected handler for IP Change callback.
        /// Convert byte buffer to CopyData and process the data.
        /// </summary>
        /// <param name="returnData">The data that was returned from OS via callback.</param>
        internal void OnIPChange(ref NativeMethods.InterfaceChangeValue returnData)
        {
            // The handler is copied once so an unsubscribe between the null check and the call
            // cannot cause a null invocation.
            EventHandler<IPChangedEventArgs> threadSafeHandler = this.IPChanged;
            // Any nonzero operation code is reported as DELETE, and a deleted address is reported
            // as "None".
            string operation = returnData.operation == 0 ? "ADD" : "DELETE";
            string ip_Address = returnData.operation == 0 ? returnData.IPAdress : "None";
            int lastKnownEventMark;
            // An interface seen for the first time starts at -1, so its first mark of 0 or more is
            // accepted.
            if (!this.addressChangeEventMarkerByNetInterfaceName.TryGetValue(returnData.InterfaceName, out lastKnownEventMark))
            {
                lastKnownEventMark = -1;
            }

            // Only strictly newer marks pass. After #5, a second #5 or a #4 is ignored and #6 is
            // raised. The mark is stored before handlers run, so a throwing handler still leaves
            // it recorded.
            if (returnData.eventMark > lastKnownEventMark)
            {
                this.addressChangeEventMarkerByNetInterfaceName[returnData.InterfaceName] = returnData.eventMark;

                Log.Info($"IP change notification #{returnData.eventMark} received: {returnData.InterfaceName} changed to {ip_Address}");
                if (threadSafeHandler != null)
                {
                    threadSafeHandler(this, new IPChangedEventArgs(operation, returnData.InterfaceName, ip_Address));
                }
            }
            else
            {
                Log.Debug($"IP change notification received out-of-order: last processed was #{lastKnownEventMark}, just received #{returnData.eventMark}: {returnData.InterfaceName} changed to {ip_Address}. Notification ignored!");
            }
        }
    }

    /// <summary>
    /// Event arguments for network configuration change notifications.
    /// </summary>
    public class IPChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IPChangedEventArgs"/> class.
        /// </summary>
        /// <param name="operation">The operation that happend. ADD or DELETE.</param>
        /// <param name="interfaceName">The name of the ethernet interface that was added/removed.</param>
        /// <param name="ipAddress">The new IP address.</param>
        public IPChangedEventArgs(string operation, string interfaceName, string ipAddress)
        {
            this.Operation = operation;
            this.InterfaceName = interfaceName;
            this.IPAddress = ipAddress;
        }

        /// <summary>
        /// Gets the operation that occurred.
        /// </summary>
        public string Operation { get; private set; }

        /// <summary>
        /// Gets the name of the network interface that was added or removed.
        /// </summary>
        public string InterfaceName { get; private set; }

        /// <summary>
        /// Gets the new IP address.
        /// </summary>
        public string IPAddress { get; private set; }
    }
}
