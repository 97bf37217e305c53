using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace KVMClient
{
    /// <summary>
    /// Interface to manage the exclusion of specific IP-KVM units.
    /// </summary>
    public interface IExcludedUnits
    {
        /// <summary>
        /// Gets array of excluded unit UUIDs.
        /// </summary>
        string[] ExcludedUuids { get; }

        /// <summary>
        /// Gets array of excluded unit IP addresses.
        /// </summary>
        string[] ExcludedAddresses { get; }

        /// <summary>
        /// Gets array of excluded unit IP address ranges.
        /// </summary>
        string[] ExcludedRanges { get; }

        /// <summary>
        /// Excludes the units which have the given <paramref name="uuids" /> from being monitored.
        /// </summary>
        /// <param name="uuids">An enumeration of UUIDs belonging to the IP units.</param>
        /// <param name="cancelToken">The cancellation token that will cancel the task if it runs too long.</param>
        Task ExcludeUuidsAsync(IEnumerable<string> uuids, CancellationToken cancelToken);

        /// <summary>
        /// Excludes the unit with the given <paramref name="uuid" /> from being monitored.
        /// </summary>
        /// <param name="uuid">The UUID belonging to an IP-KVM unit.</param>
        /// <param name="cancelToken">The cancellation token that will cancel the task if it runs too long.</param>
        Task ExcludeUuidAsync(string uuid, CancellationToken cancelToken);

        /// <summary>
        /// Restores the previously excluded unit with the given <paramref name="uuid" />.
        /// </summary>
        /// <param name="uuid">The UUID belonging to an IP-KVM unit.</param>
        /// <param name="cancelToken">The cancellation token that will cancel the task if it runs too long.</param>
        Task<bool> RestoreUuidAsync(string uuid, CancellationToken cancelToken);

        /// <summary>
        /// Excludes the IP discovery responses being received from the given <paramref name="addresses" />
        /// so those IP-KVM units are not monitored.
        /// </summary>
        /// <param name="addresses">An enumeration of IP addresses belonging to the IP units.</param>
        /// <param name="cancelToken">The cancellation token that will cancel the task if it runs too long.</param>
        Task ExcludeIpAddressesAsync(IEnumerable<string> addresses, CancellationToken cancelToken);

        /// <summary>
        /// Excludes the IP discovery responses being received from the given <paramref name="address" />
        /// so that IP-KVM units are not monitored.
        /// </summary>
        /// <param name="address">An IP address belonging to an IP-KVM unit.</param>
        /// <param name="cancelToken">The cancellation token that will cancel the task if it runs too long.</param>
        Task ExcludeIpAddressAsync(string address, CancellationToken cancelToken);

        /// <summary>
        /// Restores the previously excluded unit with the given <paramref name="address" />.
        /// </summary>
        /// <param name="address">An IP address belonging to an IP-KVM unit.</param>
        /// <param name="cancelToken">The cancellation token that will cancel the task if it runs too long.</param>
        Task<bool> RestoreIpAddressAsync(string address, CancellationToken cancelToken);

        /// <summary>
        /// Excludes the IP discovery responses being received from the given IP address <paramref name="ranges" />
        /// so those IP-KVM units are not monitored.
        /// </summary>
        /// <param name="ranges">An enumeration of IP address ranges belonging to the IP units
        /// using the CIDR-format (e.g. '192.168.10.0/24' to indicate range for 192.168.10.x).</param>
        /// <param name="cancelToken">The cancellation token that will cancel the task if it runs too long.</param>
        Task ExcludeIpAddressRangesAsync(IEnumerable<string> ranges, CancellationToken cancelToken);

        /// <summary>
        /// Excludes the IP discovery responses being received from the given IP address <paramref name="range" />
        /// so those IP-KVM units are not monitored.
        /// </summary>
        /// <param name="range">An IP address range belonging to an IP-KVM unit using the CIDR-format
        /// (e.g. '192.168.10.0/24' to indicate range for 192.168.10.x).</param>
        /// <param name="cancelToken">The cancellation token that will cancel the task if it runs too long.</param>
        Task ExcludeIpAddressRangeAsync(string range, CancellationToken cancelToken);

        /// <summary>
        /// Restores the previously excluded unit with the given <paramref name="range" />.
        /// </summary>
        /// <param name="range">An IP address range belonging to an IP-KVM unit.</param>
        /// <param name="cancelToken">The cancellation token that will cancel the task if it runs too long.</param>
        Task<bool> RestoreIpAddressRangeAsync(string range, CancellationToken cancelToken);

        /// <summary>
        /// Restores all previously excluded units.
        /// </summary>
        /// <param name="cancelToken">The cancellation token that will cancel the task if it runs too long.</param>
        Task RestoreAllAsync(CancellationToken cancelToken);
    }
}
