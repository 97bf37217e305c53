using System;
using System.Threading;
using System.Threading.Tasks;

namespace KVMClient.Internal
{
    /// <summary>
    /// An interface implemented by a class used for manually locating an IP-KVM unit by its
    /// unit type URN and URI.
    /// </summary>
    internal interface IUnitContactClient
    {
        /// <summary>
        /// Requests an IP-KVM unit using its HTTP <paramref name="uri" />.
        /// </summary>
        /// <param name="unitTypeUrn">The unit type URN, e.g. ":UnitObjectTag_Default"</param>
        /// <param name="uri">The IP-KVM unit's HTTP <see cref="Uri"/>.</param>
        /// <param name="cancellationToken">The cancellation token used to cancel the operation.</param>
        Task<UnitPresenceEntry> ContactUnitAsync(string unitTypeUrn, Uri uri, CancellationToken cancellationToken);
    }
}
