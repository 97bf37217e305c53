namespace KVMClient.Internal
{
    /// <summary>
    /// An <see cref="IUnitContactClient"/> able to make the first contact with a unit not known yet,
    /// learning its uuid and the URI it answers on.
    /// </summary>
    internal interface IUnitFirstContactClient : IUnitContactClient
    {
    }
}
