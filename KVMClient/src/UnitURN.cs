/*
 * Holds two process-wide URN strings with built-in defaults. Only Override can change them, and it
 * sets both together.
 */
namespace KVMClient {
  public static class UnitURN {
    /// <summary>
    /// No check is made, so null or empty values are stored as given.
    /// </summary>
    public static void Override(string extio3TxURN, string extio3RxURN) {
      Extio3Tx = extio3TxURN;
      Extio3Rx = extio3RxURN;
    }
    public static string Extio3Tx { get; private set; } = "urn:schemas-upnp-org:device:mono-upnp-extio3-tx-device:1.1";
    public static string Extio3Rx { get; private set; } = "urn:schemas-upnp-org:device:mono-upnp-extio3-rx-device:1.1";
  }
}
