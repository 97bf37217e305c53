using System.Collections.Generic;

namespace Utilities.Device
{
    public class TimeServerSettings
    {
        /// <summary>
        /// Joins the server entries with single spaces. An empty list gives an empty string.
        /// </summary>
        public TimeServerSettings(List<string> content)
        {
            this.Timeservers = SettingParserExtention.GetAllSettingValues(content);
        }

        public string Timeservers { get; private set; }
    }
}
