/*
 * Lists connman's services by running connmanctl in two stages. The first call gets the service
 * list, and the last whitespace-separated column of each non-empty line is taken as the service
 * name. A second call per service gets its properties, which UniversalUnixParser turns into the
 * dictionary DeviceNetworkInterface reads. If connmanctl cannot be started, RunConnmanctl logs the
 * error and returns an empty string, so the list comes back empty instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;

namespace Utilities.Device
{
    /// <summary>
    /// Reads the device's network services from connman (connmanctl, found on the PATH).
    /// </summary>
    public static class DeviceNetworkSettings
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(DeviceNetworkSettings));

        /// <summary>
        /// Gets every network service connman knows, one interface each.
        /// </summary>
        /// <returns>The network interfaces.</returns>
        public static List<DeviceNetworkInterface> GetNetworkInterfaces()
        {
            List<DeviceNetworkInterface> interfaces = new List<DeviceNetworkInterface>();
            foreach (string line in RunConnmanctl("services").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] columns = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (columns.Length > 0)
                {
                    string serviceName = columns[columns.Length - 1];
                    interfaces.Add(new DeviceNetworkInterface(serviceName, UniversalUnixParser.ParseProcessContent(RunConnmanctl("services " + serviceName))));
                }
            }

            return interfaces;
        }

        private static string RunConnmanctl(string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("connmanctl", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };

            try
            {
                using (Process process = Process.Start(startInfo))
                {
                    // Standard output is read to the end before WaitForExit, because waiting first
                    // could block forever once the child fills the pipe and waits for a reader.
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return output;
                }
            }
            catch (Win32Exception e)
            {
                Log.Error("connmanctl " + arguments + " failed: " + e.Message);
                return string.Empty;
            }
        }
    }
}
