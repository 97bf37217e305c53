/*
 * Immutable record of one unit's presence, with value equality over all four fields. The ==
 * operator settles the same-reference and null cases before deferring to Equals, and Equals
 * rejects objects of a different runtime type, so a derived instance never equals a base one.
 * GetHashCode mixes the same four fields, so equal entries give equal hashes.
 */
using System;

namespace KVMClient.Internal
{
    internal class UnitPresenceEntry : IEquatable<UnitPresenceEntry>
    {
        public readonly string UnitTypeUrn;
        public readonly bool PresentOnNetwork;
        public readonly Uri Uri;
        public readonly string Uuid;

        public UnitPresenceEntry(string unitTypeUrn, bool presentOnNetwork, Uri uri, string uuid)
        {
            UnitTypeUrn = unitTypeUrn;
            PresentOnNetwork = presentOnNetwork;
            Uri = uri;
            Uuid = uuid;
        }

        public static bool operator ==(UnitPresenceEntry value1, UnitPresenceEntry value2)
        {
            if (ReferenceEquals(value1, value2)) return true;
            if ((object)value1 == null || (object)value2 == null)
                return false;
            return value1.Equals(value2);
        }

        public static bool operator !=(UnitPresenceEntry value1, UnitPresenceEntry value2)
        {
            return !(value1 == value2);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as UnitPresenceEntry);
        }

        public bool Equals(UnitPresenceEntry other)
        {
            // This uses the overloaded ==, which settles a null on either side before it reaches
            // Equals, so the call does not recurse.
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            if (GetType() != other.GetType()) return false;

            // Strings compare by value, and Uri's == operator compares the two URIs by value
            // rather than by reference.
            return UnitTypeUrn == other.UnitTypeUrn &&
                PresentOnNetwork == other.PresentOnNetwork &&
                Uuid == other.Uuid &&
                Uri == other.Uri;
        }

        public override int GetHashCode()
        {
            // Each step shifts the running code left by two, ORs in the same code shifted right by
            // thirty, and adds the next field's hash, with a null field counting as 0. Example: a
            // first hash of 1 becomes 4 before PresentOnNetwork's hash is added.
            var code = UnitTypeUrn != null ? UnitTypeUrn.GetHashCode() : 0;

            code = ((code << 2) | (code >> (30))) +  PresentOnNetwork.GetHashCode();
            code = ((code << 2) | (code >> (30))) + (Uri != null ? Uri.GetHashCode() : 0);
            code = ((code << 2) | (code >> (30))) + (Uuid != null ? Uuid.GetHashCode() : 0);

            return code;
        }
    }
}
