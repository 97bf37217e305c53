using System;

namespace Utilities.Device
{
    /// <summary>
    /// The status report has the following format
    /// Timezone * (+0000, +0300, +0300)
    /// Network Time On: yes
    /// NTP Synchronized:yes
    /// Or in newer versions has the following format
    /// Time Zone: Europe/Bucharest(+0000, +0300, +0300)
    /// NTP enabled: no/yes
    /// NTP synchronized: no
    /// </summary>
    internal class TimeDateCtlParser
    {
        public const string UnknownTimeZoneName = "n/a";

        public TimeDateCtlParser(string outputContent)
        {
            this.TimeZoneName = UnknownTimeZoneName;
            this.IsNTPEnabled = false;
            this.IsNTPSynchronized = false;
            string[] statusLines = outputContent.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in statusLines)
            {
                string[] lineParts = line.Split(':');
                if (lineParts.Length == 2)
                {
                    switch (lineParts[0].Trim().ToUpperInvariant())
                    {
                        case "TIME ZONE":
                            int pos = lineParts[1].IndexOf('(');
                            if (pos > 0)
                            {
                                this.TimeZoneName = lineParts[1].Substring(0, pos).Trim();
                            }
                            else
                            {
                                this.TimeZoneName = lineParts[1].Trim();
                            }

                            break;
                        case "NTP ENABLED":
                        case "NETWORK TIME ON":
                            this.IsNTPEnabled = lineParts[1].Trim().ToUpperInvariant() == "YES";
                            break;
                        case "NTP SYNCHRONIZED":
                            this.IsNTPSynchronized = lineParts[1].Trim().ToUpperInvariant() == "YES";
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the Time Zone Name Property as reported by timedatectl default is n/a
        /// </summary>
        public string TimeZoneName { get; private set; }

        /// <summary>
        /// Gets the NTP value as enabled/disabled as reported by timedatectl default is false
        /// </summary>
        public bool IsNTPEnabled { get; private set; }

        /// <summary>
        /// Gets the NTP value as synchronised/not synchronised as reported by timedatectl default is false
        /// </summary>
        public bool IsNTPSynchronized { get; private set; }
    }
}
