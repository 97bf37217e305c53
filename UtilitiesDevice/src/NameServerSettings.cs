/*
 * Joins the name server entries with single spaces, for example ["a","b"] gives "a b". An empty
 * list gives an empty string.
 */
using System.Collections.Generic;

namespace Utilities.Device
{
    public class NameServerSettings
    {
        public NameServerSettings(List<string> content)
        {
            this.Nameservers = SettingParserExtention.GetAllSettingValues(content);
        }

        public string Nameservers { get; private set; }

    }
}
