/*
 * The data contracts a unit's full report is serialized into. General holds one mark per part of
 * the report, and the other classes carry the parts themselves. DeepClone copies a whole Context
 * by writing it to JSON with ServiceStack.Text and reading it back.
 */
using System.Runtime.Serialization;
using ServiceStack.Text;

namespace Extio3.Types
{
	/// <summary>
	/// Everything a unit reports about itself. Each part comes with a mark in General that grows
	/// whenever that part changes.
	/// </summary>
	[DataContract]
	public class Context
	{
		[DataMember]
		public General General { get; set; }

		[DataMember]
		public CommonInformation CommonInformation { get; set; }

		[DataMember]
		public RxInformation RxInformation { get; set; }

		[DataMember]
		public TxInformation TxInformation { get; set; }

		[DataMember]
		public CommonSettings CommonSettings { get; set; }

		[DataMember]
		public RxSettings RxSettings { get; set; }

		[DataMember]
		public TxSettings TxSettings { get; set; }

		[DataMember]
		public Statistic[] Statistics { get; set; }

		/// <summary>
		/// The copy is a new Context built from the JSON text, so its nested objects and arrays are
		/// separate from this one's, and changing them leaves the source untouched. Only what the
		/// serializer writes and reads back survives the copy.
		/// </summary>
		public Context DeepClone()
		{
			return JsonSerializer.DeserializeFromString<Context>(JsonSerializer.SerializeToString(this));
		}
	}

	/// <summary>
	/// The marks are plain longs. A caller compares each one with the value it last received rather
	/// than reading meaning from the number itself.
	/// </summary>
	[DataContract]
	public class General
	{
		[DataMember]
		public long BootMark { get; set; }

		[DataMember]
		public long CommonInfoMark { get; set; }

		[DataMember]
		public long InfoMark { get; set; }

		[DataMember]
		public long CommonSettingsMark { get; set; }

		[DataMember]
		public long SettingsMark { get; set; }

		[DataMember]
		public long StatisticsMark { get; set; }

		[DataMember]
		public long UserAccountMark { get; set; }
	}

	[DataContract]
	public class CommonInformation
	{
		[DataMember]
		public DeviceType DeviceType { get; set; }

		[DataMember]
		public EthernetInterface[] EthernetInterfaces { get; set; }
	}

	[DataContract]
	public class EthernetInterface
	{
		[DataMember]
		public bool InUse { get; set; }

		[DataMember]
		public string PhysicalAddress { get; set; }
	}

	[DataContract]
	public class CommonSettings
	{
		[DataMember]
		public string FriendlyName { get; set; }
	}

	[DataContract]
	public class RxInformation
	{
	}

	[DataContract]
	public class TxInformation
	{
	}

	[DataContract]
	public class RxSettings
	{
	}

	[DataContract]
	public class TxSettings
	{
	}

	[DataContract]
	public class Statistic
	{
	}
}
