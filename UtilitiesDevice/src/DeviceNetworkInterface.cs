/*
 * Turns one connman service's parsed properties into typed settings objects. The constructor pulls
 * each block out of the loosely typed dictionary through Get, which yields null for a missing key
 * or for a value of another type. Ethernet and IPV4 then stay null, while the IPv6, name server,
 * time server and proxy objects are always built, with empty lists taking the place of missing
 * server lists.
 */
using System.Collections.Generic;

namespace Utilities.Device
{
    /// <summary>
    /// One network service of the device, as connman describes it.
    /// </summary>
    public class DeviceNetworkInterface
    {
        /// <summary>
        /// serviceName is kept as given and every other value comes from content, which must not be
        /// null because Get calls TryGetValue on it.
        /// </summary>
        public DeviceNetworkInterface(string serviceName, Dictionary<string, object> content)
        {
            this.ServiceName = serviceName;
            this.InterfaceName = Get<string>("Name", content);
            this.InterfaceType = Get<string>("Type", content);
            this.InterfaceState = Get<string>("State", content);
            Dictionary<string, string> ethernet = Get<Dictionary<string, string>>("Ethernet", content);
            if (ethernet != null)
            {
                this.Ethernet = new EthernetSettings(ethernet);
            }

            Dictionary<string, string> ipv4 = Get<Dictionary<string, string>>("IPv4", content);
            if (ipv4 != null)
            {
                // IPv4.Configuration is read only when an IPv4 block exists, and it may itself be
                // null.
                this.IPV4 = new IPV4Settings(ipv4, Get<Dictionary<string, string>>("IPv4.Configuration", content));
            }

            this.IPV6 = new IPV6Settings(Get<Dictionary<string, string>>("IPv6", content));
            this.Nameservers = new NameServerSettings(Get<List<string>>("Nameservers", content) ?? new List<string>());
            this.Timeservers = new TimeServerSettings(Get<List<string>>("Timeservers", content) ?? new List<string>());
            this.Proxy = new ProxySettings(Get<Dictionary<string, string>>("Proxy", content));
        }

        public string ServiceName { get; private set; }

        public string InterfaceName { get; private set; }

        public string InterfaceType { get; private set; }

        public string InterfaceState { get; private set; }

        public EthernetSettings Ethernet { get; private set; }

        public IPV4Settings IPV4 { get; private set; }

        public IPV6Settings IPV6 { get; private set; }

        public NameServerSettings Nameservers { get; private set; }

        public TimeServerSettings Timeservers { get; private set; }

        public ProxySettings Proxy { get; private set; }

        /// <summary>
        /// The as-cast makes a value of the wrong type look absent: a "Nameservers" value held as a
        /// string array rather than a List&lt;string&gt; gives null here.
        /// </summary>
        private static T Get<T>(string name, Dictionary<string, object> content)
            where T : class
        {
            object value;
            return content.TryGetValue(name, out value) ? value as T : null;
        }
    }
}
