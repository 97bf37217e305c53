using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace KVMClient
{
    /// <summary>
    /// An interface implemented by a class used for managing and monitoring IP-KVM units.
    /// </summary>
    public interface IUnitsMonitor : IDisposable
    {
        /// <summary>
        /// Gets the units that are being monitored as an array of <see cref="UnitSnapshot" /> instances.
        /// </summary>
        UnitSnapshot[] Units { get; }

        /// <summary>
        /// Gets an <see cref="IExcludedUnits" /> instance with various exclusion methods.
        /// </summary>
        IExcludedUnits Exclusion { get; }

        /// <summary>
        /// Registers progress
        /// </summary>
        /// <param name="progress">Progress.</param>
        void RegisterProgress(IProgress<UnitProgressSnapshot> progress);

        /// <summary>
        /// Unregisters the specified progress of a <see cref="UnitSnapshot" />.
        /// </summary>
        /// <param name="progress">Progress.</param>
        void UnregisterProgress(IProgress<UnitProgressSnapshot> progress);

        /// <summary>
        /// Attempts to manually add a <see cref="UnitSnapshot" /> to the list of units.
        /// </summary>
        /// <param name="unitTypeUrn">Unique device type name.</param>
        /// <param name="uri">The device's HTTP URI.</param>
        /// <param name="cancelToken">The cancellation token that will cancel the task if it runs too long.</param>
        Task<bool> TryAddUnitAsync(string unitTypeUrn, Uri uri, CancellationToken cancelToken);

        /// <summary>
        /// Removes the unit by its given <paramref name="uuid" />.
        /// </summary>
        /// <param name="uuid">The IP device's UUID.</param>
        /// <param name="cancelToken">The cancellation token that will cancel the task if it runs too long.</param>
        Task RemoveUnitAsync(string uuid, CancellationToken cancelToken);

        /// <summary>
        /// This adds previously known units to the monitored set.
        /// </summary>
        Task AddKnownUnitsAsync(IEnumerable<KnownUnit> knownUnits);

        /// <summary>
        /// This builds KnownUnit entries from the current unit snapshots, which can be passed back
        /// to AddKnownUnitsAsync.
        /// </summary>
        KnownUnit[] GetKnownUnitsFromSnapshots();
    }
}
