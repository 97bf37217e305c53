/*
 * Holds a user name and password as two plain settable strings.
 */
namespace KVMClient {
  public class Credentials {
    public string UserName { get; set; }
    public string Password { get; set; }
  }
}
