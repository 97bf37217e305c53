/*
 * Describes a remembered unit as a data contract with six serialized members, whose order in the
 * serialized form comes from the Order enum.
 */
using Extio3.Types;
using System;
using System.Runtime.Serialization;

namespace KVMClient
{
	[DataContract()]
	public class KnownUnit
	{
		/// <summary>
		/// Each value is one member's DataMember order, so reordering or inserting values changes
		/// the serialized member order.
		/// </summary>
		enum Order
		{
			Urn,
			Uuid,
			LastKnownUri,
			PhysicalAddress,
			DeviceType,
			LastKnownFriendlyName
		}

		/// <summary>
		/// Strings start empty rather than null, while LastKnownUri stays null and DeviceType takes
		/// its default.
		/// </summary>
		public KnownUnit()
		{
			Urn = string.Empty;
			Uuid = string.Empty;
			LastKnownUri = null;
			PhysicalAddress = string.Empty;
			DeviceType = default(DeviceType);
			LastKnownFriendlyName = string.Empty;
		}

		public KnownUnit(string urn, string uuid, Uri uri, string physicalAddress, UnitCapabilities capabilities, string lastKnownFriendlyName)
		{
			Urn = urn;
			Uuid = uuid;
			LastKnownUri = uri;
			PhysicalAddress = physicalAddress;
			DeviceType = default(DeviceType);
			LastKnownFriendlyName = lastKnownFriendlyName;
		}


		[DataMember(Order = (int)Order.Urn)]
		public string Urn { get; set; }

		[DataMember(Order = (int)Order.Uuid)]
		public string Uuid { get; set; }

		[DataMember(Order = (int)Order.LastKnownUri)]
		public Uri LastKnownUri { get; set; }

		[DataMember(Order = (int)Order.PhysicalAddress)]
		public string PhysicalAddress { get; set; }

		[DataMember(Order = (int)Order.DeviceType)]
		public DeviceType DeviceType { get; set; }

		[DataMember(Order = (int)Order.LastKnownFriendlyName)]
		public string LastKnownFriendlyName { get; set; }
	}
}
