/*
 * Loads the XML settings file once, on the first Get, into a flat dictionary keyed by each text
 * node's slash-joined element path, then answers typed lookups from it. Every typed Get goes
 * through Get(name, string), passing its default as text, and returns the default when the stored
 * text does not parse. A missing file leaves the dictionary empty, so every lookup yields its
 * default. Loading is never retried.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;

namespace Utilities.Device
{
    /// <summary>
    /// Provides read-only access to the settings in /rw/config/settings.xml.
    /// </summary>
    /// <remarks>
    /// If the settings file does not exist (e.g. in QNX), it doesn't matter; the Get method will always return
    /// the given default values.
    /// </remarks>
    public static class ReadOnlySettings
    {
        /// <summary>
        /// Keys such as "network/mode", values as raw text. The dictionary is filled only by Load.
        /// </summary>
        private static Dictionary<string, string> settings = new Dictionary<string, string>();
        private static bool alreadyLoaded = false;

        public static string Get(string name)
        {
            return Get(name, string.Empty);
        }

        public static string Get(string name, string defaultValue)
        {
            Load();

            string value = defaultValue;
            // TryGetValue writes null into value on a miss, which is why the default is assigned
            // again.
            if (!settings.TryGetValue(name, out value))
            {
                value = defaultValue;
            }

            return value;
        }

        public static bool Get(string name, bool defaultValue)
        {
            bool value;
            // The default is formatted as "True" or "False", which round-trips through
            // bool.TryParse. That parse ignores case, so "true" in the file also works.
            if (!bool.TryParse(Get(name, defaultValue.ToString()), out value))
            {
                value = defaultValue;
            }

            return value;
        }

        public static int Get(string name, int defaultValue)
        {
            int value;
            // Text such as "5.0" or "abc" fails to parse as an int and yields the default.
            if (!int.TryParse(Get(name, defaultValue.ToString(CultureInfo.InvariantCulture)), out value))
            {
                value = defaultValue;
            }

            return value;
        }

        public static long Get(string name, long defaultValue)
        {
            long value;
            if (!long.TryParse(Get(name, defaultValue.ToString(CultureInfo.InvariantCulture)), out value))
            {
                value = defaultValue;
            }

            return value;
        }

        public static double Get(string name, double defaultValue)
        {
            double value;
            // Parsing is invariant, with thousands separators allowed, so "1,234.5" gives 1234.5.
            if (!double.TryParse(Get(name, defaultValue.ToString(CultureInfo.InvariantCulture)), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
            {
                value = defaultValue;
            }

            return value;
        }

        // A second caller waits here until the first has read the whole file.
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void Load()
        {
            if (alreadyLoaded)
            {
                return;
            }

            // The flag is set before any reading, so a missing file or an exception partway
            // through leaves whatever was read and is never loaded again.
            alreadyLoaded = true;

            string filename = "/rw/config/settings.xml";
            if (!new FileInfo(filename).Exists)
            {
                return;
            }

            List<string> path = new List<string>();
            using (XmlTextReader reader = new XmlTextReader(filename))
            {
                // With no resolver, external DTDs and entities are not fetched while reading.
                reader.XmlResolver = null;
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            // A self-closing element has no end element to take its name off.
                            if (!reader.IsEmptyElement)
                            {
                                // The path list acts as a stack of open element names, pushed here
                                // and popped on the matching end element.
                                path.Add(reader.Name);
                            }

                            break;

                        case XmlNodeType.Text:
                            // Text is stored under the current path. For example,
                            // <network><mode>dhcp</mode></network> stores "network/mode" = "dhcp".
                            AddSetting(path, reader.Value);
                            break;

                        case XmlNodeType.EndElement:
                            // The guard keeps a stray end element from popping an empty stack.
                            if (path.Count > 0)
                            {
                                path.RemoveAt(path.Count - 1);
                            }

                            break;
                        default:
                            break;
                    }
                }
            }
        }

        private static void AddSetting(List<string> path, string value)
        {
            // Text outside every element has no path and is dropped.
            if (path.Count == 0)
            {
                return;
            }

            StringBuilder name = new StringBuilder();
            foreach (string element in path)
            {
                if (name.Length != 0)
                {
                    name.Append("/");
                }

                name.Append(element);
            }

            // A repeated path overwrites the earlier value, so among sibling elements with the
            // same name the last one wins.
            settings[name.ToString()] = value;
        }
    }
}
