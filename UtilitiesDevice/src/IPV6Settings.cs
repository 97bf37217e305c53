/*
 * Reads IPv6 settings from a parsed key/value dictionary. Each key that is absent, or a null
 * dictionary, gives an empty string.
 */
using System.Collections.Generic;

namespace Utilities.Device
{
    public class IPV6Settings
    {
        public IPV6Settings(Dictionary<string, string> content)
        {
            this.Address = SettingParserExtention.GetSettingValue("Address", content);
            this.Method = SettingParserExtention.GetSettingValue("Method", content);
            this.Gateway = SettingParserExtention.GetSettingValue("Gateway", content);
            // PrefixLength is kept as text exactly as found and is never parsed as a number.
            this.PrefixLength = SettingParserExtention.GetSettingValue("PrefixLength", content);
            this.Privacy = SettingParserExtention.GetSettingValue("Privacy", content);
        }

        public string Address { get; private set; }

        public string Method { get; private set; }

        public string PrefixLength { get; private set; }

        public string Gateway { get; private set; }

        public string Privacy { get; private set; }

    }
}
