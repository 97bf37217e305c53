/*
 * Builds and parses SSDP messages, the HTTP-over-UDP discovery protocol used by UPnP: an M-SEARCH
 * request for a given search target, and a reply parser that takes the URI from the LOCATION
 * header and the UUID from the USN header.
 */
using System;
using System.Linq;

namespace KVMClient.Internal
{
    internal static class SsdpUtils
    {
        /// <summary>
        /// 1900 is the standard SSDP port and is written into the HOST header even for unicast
        /// requests; the unicast contact client sends its datagrams to the port on the next line.
        /// </summary>
        public const string SsdpPort = "1900";
        public const string UnicastSsdpPort = "51900";

        public static byte[] CreateSsdpRequest(string host, string urn, bool includeDelay)
        {
            string endOfLine = "\r\n";
            string ssdpRequest = "M-SEARCH * HTTP/1.1" + endOfLine
                + "HOST: " + host + ":" + SsdpPort + endOfLine
                + "MAN: \"ssdp:discover\"" + endOfLine
                + "ST: " + urn + endOfLine;
            if (includeDelay)
            {
                // MX is the maximum number of seconds a responder may wait before replying; the
                // unicast client leaves it out.
                ssdpRequest += "MX: 1" + endOfLine;
            }
            // The empty line ends the header block, as HTTP requires.
            ssdpRequest += endOfLine;

            return System.Text.Encoding.UTF8.GetBytes(ssdpRequest);
        }

        /// <summary>
        /// Attempts to parse an SSDP response, and will return a UnitDiscoveryEntry if successful.
        /// </summary>
        public static UnitDiscoveryEntry ParseSsdpResponse(string urn, byte[] response)
        {
            // Header names are matched without regard to case, and only the first matching line is
            // used. For example, "USN: uuid:abc-1::urn:x" gives the UUID "abc-1". The prefix must
            // have exactly one space, and a USN line without "::" makes Substring throw. A missing
            // header gives a null URI or UUID, and a LOCATION value that is not a valid URI throws
            // UriFormatException.
            var stringData = System.Text.Encoding.UTF8.GetString(response, 0, response.Length);

            string locationPrefix = "location:";
            string uuidPrefix = "usn: uuid:";
            var uri = stringData.Split('\r', '\n')
                .Where(line => line.ToLowerInvariant().StartsWith(locationPrefix))
                .Select(line => new Uri(line.Substring(locationPrefix.Length).Trim()))
                .FirstOrDefault();
            var uuid = stringData.Split('\r', '\n')
                .Where(line => line.ToLowerInvariant().StartsWith(uuidPrefix))
                .Select(line => line.Substring(uuidPrefix.Length, line.IndexOf("::", uuidPrefix.Length) - uuidPrefix.Length).Trim())
                .FirstOrDefault();

            return new UnitDiscoveryEntry(urn, uuid, uri);
        }
    }
}
