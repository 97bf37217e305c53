/*
 * Reads IPv4 settings for one interface out of a parsed key/value dictionary. Any key that is
 * missing, or a null dictionary, yields an empty string. The gateway alone falls back to a second
 * configuration dictionary.
 */
using System.Collections.Generic;

namespace Utilities.Device
{
    public class IPV4Settings
    {
        public IPV4Settings(Dictionary<string, string> content, Dictionary<string, string> contentConfiguration)
        {
            this.Address = SettingParserExtention.GetSettingValue("Address", content);
            this.Method = SettingParserExtention.GetSettingValue("Method", content);
            this.Netmask = SettingParserExtention.GetSettingValue("Netmask", content);
            this.Gateway = SettingParserExtention.GetSettingValue("Gateway", content);
            // A blank or whitespace-only gateway in the primary content is replaced by the
            // configuration's gateway, which may itself be empty.
            if (string.IsNullOrWhiteSpace(this.Gateway))
            {
                this.Gateway = SettingParserExtention.GetSettingValue("Gateway", contentConfiguration);
            }
        }

        public string Address { get; private set; }

        public string Method { get; private set; }

        public string Netmask { get; private set; }

        public string Gateway { get; private set; }
    }
}
