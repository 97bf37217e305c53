using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Upnp;
using Version = System.Version;

namespace KVMClient.Internal
{
    /// <summary>
    /// Reports units announced over UPnP through Mono.Upnp, filtered to the configured unit type
    /// URNs.
    /// </summary>
    internal sealed class UnitDiscoveryProviderNonWindows: IDisposable, IBackgroundUnitDiscoveryProvider 
    {
        // Type member field(s)
        #region Type member fields

        private static readonly ILogger Log = LoggerManager.GetLogger(typeof (UnitDiscoveryProviderNonWindows));
        #endregion // Type member fields

        // Member field(s)
        #region Private fields

        private Client upnpClient;
        private IProgress<UnitDiscoveryEntry> progress;
        #endregion // Private fields

        // Constructor(s) 
        #region Constructros

        /// <summary>
        /// Initializes a new instance of the <see cref="UnitDiscoveryProviderNonWindows" /> class.
        /// </summary>
        /// <param name="supportedUnitTypeUrns">The collection containing zero or more instances of the <c>string</c>,
        /// each representing URN of the unit type expected and supported by the device executing an instance
        /// of this class.</param>
        /// <exception cref="System.ArgumentException">If <paramref name="supportedUnitTypeUrns" /> is <c>null</c>.</exception>
        public UnitDiscoveryProviderNonWindows(IEnumerable<string> supportedUnitTypeUrns)
        {
            // The parameter name passed to the exception does not match the actual parameter name.
            if (supportedUnitTypeUrns == null)
            {
                throw new ArgumentException("Valid unit type URN must be provided", "supportedUnitTypeUrn");
            }

            // Copied into a set so lookups are exact, case-sensitive string matches and duplicate
            // URNs collapse.
            UnitTypeUrns = new HashSet<string>(supportedUnitTypeUrns);
        }
        #endregion // Constructor(s)

        // Public properties
        #region Public properties

        /// <summary>
        /// Gets a value indicating whether background monitoring is currently active.
        /// </summary>
        /// <value>
        ///   <c>true</c> if active; otherwise, <c>false</c>.
        /// </value>
        public bool BackgroundMonitoringActive
        {
            get
            {
                // The client field doubles as the on/off state, so activation and deactivation
                // must keep it in step.
                return upnpClient != null;
            }
        }

        /// <summary>
        /// Gets the set containing URNs of unit types currently being discovered.
        /// </summary>
        /// <value>
        /// The set.
        /// </value>
        public HashSet<string> UnitTypeUrns { get; private set; }
        #endregion // Public properties

        // Public methods
        #region Public methods

        /// <summary>
        /// Activates the background monitoring. In this mode the UPnP discovery session will remain
        /// open until explicitly stopped. Progress of discovery will be reported on the supplied
        /// <paramref name="progress" /> object.
        /// </summary>
        public void ActivateBackgroundMonitoring(IProgress<UnitDiscoveryEntry> progress)
        {
            if (progress == null)
            {
                throw new ArgumentNullException("progress");
            }

            // A second activation while already active is ignored, including its progress object;
            // the first one stays in use.
            if (upnpClient == null)
            {
                this.progress = progress;
                upnpClient = new Client();
                // Subscribe before BrowseAll so announcements arriving during the initial browse
                // are not missed.
                upnpClient.DeviceAdded += UpnpUnitAddedOrUpdatedHandler;
                upnpClient.BrowseAll();
            }
        }

        /// <summary>
        /// Deactivates the background monitoring and the UPnP event will no longer be generated.
        /// </summary>
        public void DeactivateBackgroundMonitoring()
        {
            if (upnpClient != null)
            {
                // Unsubscribe before disposing so no further progress is reported after
                // deactivation.
                upnpClient.DeviceAdded -= UpnpUnitAddedOrUpdatedHandler;
                upnpClient.Dispose();
                upnpClient = null;
            }
        }
        #endregion // Public methods

        #region IDisposable interface

        /// <summary>
        /// Performs any application tier (i.e. unmanaged resources) disposal and 
        /// furtherp. Suppresses subsequent finalization.
        /// </summary>
        public void Dispose()
        {
            DeactivateBackgroundMonitoring();

            // Ensure that any subsequent finalization of this instance is suppressed
            GC.SuppressFinalize(this);
        }
        #endregion // IDisposable interface

        // Private method(s)
        #region Private methods

        /// <summary>
        /// Gets the uuid directly from <paramref name="uniqueDeviceName"/> argument provided. If uuid prefix is not found
        /// the given <paramref name="uniqueDeviceName"/> is returned unchanged.
        /// </summary>
        /// <param name="uniqueDeviceName">Unique name of the network device (in UDN format).</param>
        /// <returns>UUID extracted from the given UDN.</returns>
        private static string GetUUIDFromUDN(string uniqueDeviceName)
        {
            if (uniqueDeviceName != null)
            {
                // Prefix check ignores case; "UUID:1234" yields "1234", and a name without the
                // prefix is returned as is.
                if (uniqueDeviceName.StartsWith("uuid:", StringComparison.OrdinalIgnoreCase))
                {
                    return uniqueDeviceName.Remove(0, "uuid:".Length);
                }
            }

            return uniqueDeviceName;
        }

        /// <summary>
        /// Tries the parse UPnP URN - extracting from the given URN UPnP type and version is possible.
        /// </summary>
        /// <param name="unitTypeUrn">The UPnP type URN.</param>
        /// <param name="unitUpnpType">Type of the unit UPnP.</param>
        /// <param name="version">The version.</param>
        /// <returns><c>true</c>if UPnP type and version have been extracted successfully; otherwise <c>false</c>.</returns>
        private bool TryParseUrn(string unitTypeUrn, out string unitUpnpType, out Version version)
        {
            bool parsed = false;
            unitUpnpType = string.Empty;
            version = new Version();

            if (!string.IsNullOrWhiteSpace(unitTypeUrn))
            {
                // Expected shape is "urn:schemas-upnp-org:device:Type:1"; any other segment count
                // returns false without logging.
                string[] segments = unitTypeUrn.Split(new[] { ':' });

                if (segments.Length == 5)
                {
                    if (segments[0].Trim().ToLowerInvariant() == "urn" &&
                        segments[1].Trim().ToLowerInvariant() == "schemas-upnp-org" &&
                        segments[2].Trim().ToLowerInvariant() == "device")
                    {
                        // Always attempt to complete the minor version
                        unitUpnpType = segments[3].Trim();

                        // A bare major version such as "1" becomes "1.0", because Version.TryParse
                        // needs at least two components.
                        if (!segments[4].Contains('.'))
                        {
                            segments[4] += ".0";
                        }

                        // On failure TryParse sets version to null, overwriting the default set
                        // above.
                        if (Version.TryParse(segments[4].Trim(), out version))
                        {
                            parsed = true;
                        }
                        else
                        {
                            Log.ErrorFormat("{0}{1}Unable to extract version from UPnP URN \"{2}\"",
                                Log.GetCallSite("TryParseUrn"), Log.Separator, unitTypeUrn);
                        }
                    }
                    else
                    {
                        Log.ErrorFormat("{0}{1}UPnP URN doesn't begin with \"urn:schemas-upnp-org\" as expected: \"{2}\"",
                            Log.GetCallSite("TryParseUrn"), Log.Separator, unitTypeUrn);
                    }
                }
            }
            else
            {
                Log.Error("UPnP URN is null, empty or filled with white spaces", "TryParseUrn");
            }

            return parsed;
        }

        /// <summary>
        /// Handles the <see cref="Client.DeviceAddedOrUpdated" /> event.
        /// </summary>
        /// <param name="sender">The UPnP client in the form of of <see cref="Client" /> instance.</param>
        /// <param name="e">The device args.</param>
        private void UpnpUnitAddedOrUpdatedHandler(object sender, DeviceEventArgs e)
        {
            // Make sure always the UUID is reported (not the entire UDN)
            string uuid = GetUUIDFromUDN(e.Device.Udn);
            // Only the first advertised location is used.
            string location = e.Device.Locations.FirstOrDefault();
            
            if (!string.IsNullOrWhiteSpace(location))
            {
                // UUID extracted valid and we still care about this unit type
                if (!string.IsNullOrWhiteSpace(uuid))
                {
                    string deviceTypeUrn = e.Device.Type.ToString();

                    // Exact string match against the configured set; a type differing only in case
                    // or version is not reported.
                    if (UnitTypeUrns.Contains(deviceTypeUrn))
                    {
                        // Throws UriFormatException if the location text is not an absolute URI.
                        progress.Report(new UnitDiscoveryEntry(deviceTypeUrn, uuid, new Uri(location)));
                    }
                }
            }
            else
            {
                Log.Error("Unable to determine unit network location from UPNP discovery data", "UpnpUnitAddedOrUpdatedHandler");
            }
        }
        #endregion // Private methods
    }
}
