using System;
using System.Collections.Generic;
using System.Text;

namespace Utilities.Device
{
    internal class SettingParserExtention
    {
        /// <summary>
        /// Helper function for parsing setting values from Universal Unix output content
        /// </summary>
        /// <param name="listContent">Multi String content</param>
        /// <returns>String with values separated by spaces</returns>
        public static string GetAllSettingValues(List<string> listContent)
        {
            StringBuilder value = new StringBuilder();
            // Joins the entries with one space each and trims the trailing space, so ["a","b"]
            // gives "a b". An empty list gives an empty string, and a null list throws.
            if (listContent.Count != 0)
            {
                foreach (string entry in listContent)
                {
                    value.Append(entry).Append(" ");
                }

                return value.ToString().TrimEnd();
            }

            value.Append(string.Empty);
            return value.ToString();          
        }

        /// <summary>
        /// Helper function for parsing setting values from Universal Unix output content
        /// </summary>
        /// <param name="settingName">String</param>
        /// <param name="settingContent">Dictionary content</param>
        /// <returns>String with settings value</returns>
        public static string GetSettingValue(string settingName, Dictionary<string, string> settingContent)
        {
            // A null dictionary or a missing key both return an empty string. Null comes back only
            // when the stored value itself is null.
            string value = string.Empty;
            if (settingContent != null)
            {
                if (settingContent.TryGetValue(settingName, out value))
                {
                    return value;
                }
            }

            return string.Empty;
        }
    }
}
