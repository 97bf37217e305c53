using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using log4net;
using System.Text.RegularExpressions;

namespace Utilities.Internal.Shared
{
    /// <summary>
    /// Helper class used to find IP addresses from a domain name.
    /// </summary>
    internal static class DnsHostLookupHelper
    {
        /// <summary>
        /// Log4net instance used to handle the Logging.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(DnsHostLookupHelper));

        /// <summary>
        /// A regex instance used to validate host strings.
        /// </summary>
        static Regex regex = new Regex(
            @"^([a-zA-Z0-9]([-_a-zA-Z0-9]*[a-zA-Z0-9])?\.)+([a-zA-Z0-9]{1,63})$", RegexOptions.Compiled);

        /// <summary>
        /// Checks if the given host is a valid one.
        /// </summary>
        /// <param name="host">The host.</param>
        /// <returns>True if the host is valid.</returns>
        public static bool IsHostValid(string host)
        {
            // Needs at least one dot-ended label and a final alphanumeric part of up to 63
            // characters. So "localhost" is rejected, while "0.pool.ntp.org", "192.168.1.1" and
            // "time.example.technology" pass. A null host makes IsMatch throw.
            return regex.IsMatch(host);
        }

        /// <summary>
        /// Try to resolve a host into IP addresses.
        /// </summary>
        /// <param name="host">The host.</param>
        /// <param name="addresses">The resolved IP addresses.</param>
        /// <returns>True if was able to get any IP address.</returns>
        public static bool TryGetHostAddresses(string host, out string[] addresses)
        {
            var success = false;
            // Hosts that fail the pattern never reach DNS. They give null and false without
            // logging anything.
            if (IsHostValid(host))
            {
                string[] resultAddresses = null;
                try
                {
                    var result = Dns.GetHostAddresses(host);
                    if (result != null)
                    {
                        Log.Info(string.Format("Resolving {0} into IP addresses:", host));
                        foreach (var resultDns in result)
                            Log.Info(string.Format("{0}", resultDns.ToString()));

                        // Only IPv4 addresses are returned, although every address family is
                        // logged above. A host with only IPv6 records gives an empty array and
                        // false.
                        resultAddresses = result
                            .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork)
                            .Select(ip => ip.ToString())
                            .ToArray();
                        success = resultAddresses.Any();
                    }
                }
                catch (SocketException)
                {
                    Log.Error(string.Format("Unable to resolve host addresses for {0}.", host));
                }
                catch (ArgumentOutOfRangeException)
                {
                    // Dns.GetHostAddresses raises this for names longer than 255 characters.
                    Log.Error(string.Format("The length of {0} is greater than 255 characters.", host));
                }
                
                // After an exception this stays null. When resolution works but finds no IPv4
                // address, it is an empty array.
                addresses = resultAddresses;
            }
            else
            {
                addresses = null;
            }
            return success;
        }
    }
}
