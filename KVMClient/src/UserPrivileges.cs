/*
 * Base rights for a user: IsAuthorized and IsAdmin, settable only inside the assembly. Equality
 * compares values and requires the same runtime type, and the operators route through
 * Equals(object) so a subclass can add fields to the comparison.
 */
namespace KVMClient {
  using System;
  using Extio3.Types;

  public class UserPrivileges {
    /// <summary>
    /// Protected, so only subclasses create instances, and both flags start false.
    /// </summary>
    protected UserPrivileges() {
      IsAdmin = false;
      IsAuthorized = false;
    }
    public bool IsAdmin { get; internal set; }
    public bool IsAuthorized { get; internal set; }
    public static bool operator ==(UserPrivileges left, UserPrivileges right) {
      if(object.ReferenceEquals(left, right)) return true;
      if(left is null || right is null) return false;
      // Through object, so a derived type's own Equals decides.
      return left.Equals((object)right);
    }
    public static bool operator !=(UserPrivileges left, UserPrivileges right) { return !(left == right); }
    public override bool Equals(object obj) { return Equals(obj as UserPrivileges); }
    public bool Equals(UserPrivileges other) {
      if(other is null) return false;
      if(ReferenceEquals(this, other)) return true;
      // Instances of two different subclasses are never equal, even when their flags match.
      if(GetType() != other.GetType()) return false;
      return IsAuthorized == other.IsAuthorized && IsAdmin == other.IsAdmin;
    }
    /// <summary>
    /// Example: IsAdmin true gives 1; shifted left by 2 that is 4, plus 1 for IsAuthorized true
    /// gives 5.
    /// </summary>
    public override int GetHashCode() { unchecked { int hash = IsAdmin.GetHashCode(); hash = (hash << 2 | hash >> 30) + IsAuthorized.GetHashCode(); return hash; } }
    public override string ToString() { return $"IsAuthorized: {IsAuthorized}, IsAdmin: {IsAdmin}"; }
  }
}
