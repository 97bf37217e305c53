namespace KVMClient
{
    /// <summary>
    /// Abstraction for IPV4 Common Addresses
    /// </summary>
    public static class IPV4CommonAddresses
    {
        /// <summary>
        /// Loopback IPv4 Address
        /// </summary>
        public static readonly IPV4Address Loopback;

        /// <summary>
        /// Multicast Start Range IPv4 Address
        /// </summary>
        public static readonly IPV4Address MulticastMinimum;

        /// <summary>
        /// Multicast End Range IPv4 Address
        /// </summary>
        public static readonly IPV4Address MulticastMaximum;

        /// <summary>
        /// Creates a statically available Common Addresses
        /// </summary>
        static IPV4CommonAddresses()
        {
            // The parse results are ignored. These fixed literals parse successfully, so the
            // fields are always set.
            IPV4Address.TryParse("127.0.0.1", out Loopback);

            IPV4Address.TryParse("224.0.1.0", out MulticastMinimum);

            IPV4Address.TryParse("239.255.255.255", out MulticastMaximum);
        }
    }
}
