/*
 * Carries one discovered unit's type URN, UUID and URI in readonly fields.
 */
using System;

namespace KVMClient
{
	public class UnitDiscoveryEntry
	{
		public UnitDiscoveryEntry(string unitTypeUrn, string uuid, Uri uri)
		{
			UnitTypeUrn = unitTypeUrn;
			Uuid = uuid;
			Uri = uri;
		}

		public readonly string	UnitTypeUrn;
		public readonly Uri		Uri;
		public readonly string	Uuid;
	}
}
