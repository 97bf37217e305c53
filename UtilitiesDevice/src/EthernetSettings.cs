/*
 * Holds the Ethernet block of one connman service, reading Method, Interface, Address and MTU by
 * key through SettingParserExtention.GetSettingValue; every value, MTU included, stays a string.
 */
using System.Collections.Generic;

namespace Utilities.Device
{
    public class EthernetSettings
    {
        public EthernetSettings(Dictionary<string, string> content)
        {
            this.Method = SettingParserExtention.GetSettingValue("Method", content);
            this.Interface = SettingParserExtention.GetSettingValue("Interface", content);
            this.Address = SettingParserExtention.GetSettingValue("Address", content);
            this.MTU = SettingParserExtention.GetSettingValue("MTU", content);
        }

        public string Method { get; private set; }

        public string Interface { get; private set; }

        public string Address { get; private set; }

        public string MTU { get; private set; }
    }
}
