/*
 * Holds one unit's state as captured at one moment: identity, presence, address, responsiveness,
 * privileges, device type, context and settings.
 */
using System;
using Extio3.Types;

namespace KVMClient
{
	public class UnitSnapshot
	{
		/// <summary>
		/// Only code in this assembly constructs it; values are stored as passed, without
		/// validation, and the setters are private.
		/// </summary>
		internal UnitSnapshot(string urn, string uuid, bool isPresent, Uri uri, UnitResponsiveness responsiveness, UserPrivileges privileges,
			DeviceType deviceType, Context context, object defaultSettings, string physicalAddress, string lastKnownFriendlyName)
		{
			Urn = urn;
			Uuid = uuid;
			IsPresent = isPresent;
			Uri = uri;
			Responsiveness = responsiveness;
			UserPrivileges = privileges;
			DeviceType = deviceType;
			Context = context;
			DefaultSettings = defaultSettings;
			PhysicalAddress = physicalAddress;
			LastKnownFriendlyName = lastKnownFriendlyName;
		}

		public string Urn { get; private set; }
		public string Uuid { get; private set; }
		public bool IsPresent { get; private set; }
		public Uri Uri { get; private set; }
		public UnitResponsiveness Responsiveness { get; private set; }
		public UserPrivileges UserPrivileges { get; private set; }
		public DeviceType DeviceType { get; private set; }
		public Context Context { get; private set; }
		/// <summary>
		/// DefaultSettings is typed object, so readers must cast it to whatever type the producer
		/// stored.
		/// </summary>
		public object DefaultSettings { get; private set; }
		public string PhysicalAddress { get; private set; }
		public string LastKnownFriendlyName { get; private set; }
	}
}
