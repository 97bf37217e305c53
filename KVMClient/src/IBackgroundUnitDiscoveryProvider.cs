using System;

namespace KVMClient
{
    /// <summary>
    /// An interface implemented by a class used for running IP-KVM unit discovery in the background.
    /// </summary>
    public interface IBackgroundUnitDiscoveryProvider
    {
        /// <summary>
        /// Gets a value indicating whether the background monitoring is still active.
        /// </summary>
        bool BackgroundMonitoringActive { get; }

        /// <summary>
        /// Activates the background monitoring.
        /// </summary>
        /// <param name="progress">The progress instance which will receive progress outputs.</param>
        void ActivateBackgroundMonitoring(IProgress<UnitDiscoveryEntry> progress);

        /// <summary>
        /// Deactivates the background monitoring.
        /// </summary>
        void DeactivateBackgroundMonitoring();
    }
}
