/*
 * Privileges for one user that add IsDefaultAdmin to the base flags. They are built either from a
 * User, which marks them authorized, or empty, with every flag false. Equality and hashing extend
 * the base checks with IsDefaultAdmin.
 */
namespace KVMClient {
  using System;
  using Extio3.Types;

  public sealed class SV2UserPrivileges : UserPrivileges {
    /// <summary>
    /// Building from a User always sets IsAuthorized to true, whatever the User holds.
    /// </summary>
    internal SV2UserPrivileges(User user) {
      IsAdmin = user.IsAdmin;
      IsDefaultAdmin = user.IsDefaultAdmin;
      IsAuthorized = true;
    }
    /// <summary>
    /// IsAdmin and IsAuthorized stay false from the base constructor.
    /// </summary>
    internal SV2UserPrivileges() {
      IsDefaultAdmin = false;
    }
    public bool IsDefaultAdmin { get; internal set; }
    public static bool operator ==(SV2UserPrivileges left, SV2UserPrivileges right) {
      if(object.ReferenceEquals(left, right)) return true;
      if(left is null || right is null) return false;
      return left.Equals(right);
    }
    public static bool operator !=(SV2UserPrivileges left, SV2UserPrivileges right) { return !(left == right); }
    public override bool Equals(object obj) { return Equals(obj as SV2UserPrivileges); }
    public bool Equals(SV2UserPrivileges other) {
      if(other is null) return false;
      if(ReferenceEquals(this, other)) return true;
      if(GetType() != other.GetType()) return false;
      return base.Equals(other) && IsDefaultAdmin == other.IsDefaultAdmin;
    }
    /// <summary>
    /// Example: IsAdmin and IsAuthorized true give a base hash of 5; 5 shifted left by 2 is 20,
    /// plus 1 for IsDefaultAdmin true gives 21.
    /// </summary>
    public override int GetHashCode() { unchecked { int hash = base.GetHashCode(); hash = (hash << 2 | hash >> 30) + IsDefaultAdmin.GetHashCode(); return hash; } }
    public override string ToString() { return $"{base.ToString()}, IsDefaultAdmin: {IsDefaultAdmin}"; }
  }
}
