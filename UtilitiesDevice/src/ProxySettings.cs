/*
 * Reads the proxy method and URL from a parsed key/value dictionary. A missing key or a null
 * dictionary gives an empty string.
 */
using System.Collections.Generic;

namespace Utilities.Device
{
    public class ProxySettings
    {
        public ProxySettings(Dictionary<string, string> content)
        {
            this.Method = SettingParserExtention.GetSettingValue("Method", content);
            this.URL = SettingParserExtention.GetSettingValue("URL", content);
        }

        public string URL { get; private set; }

        public string Method { get; private set; }

    }
}
