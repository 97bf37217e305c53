using System.Runtime.Serialization;
using Extio3.Types;
using ServiceStack;

namespace Extio3.WebServiceModel
{
	/// <summary>
	/// Asks a unit for its context; the marks are the ones last received, so the unit can tell
	/// which parts changed since.
	/// </summary>
	[DataContract]
	public class RetrieveContext : IReturn<RetrieveContextResponse>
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
	}

	[DataContract]
	public class RetrieveContextResponse
	{
		[DataMember]
		public Context Context { get; set; }
	}

	/// <summary>
	/// Asks a unit which user the request's credentials sign in as.
	/// </summary>
	[DataContract]
	public class RetrieveCurrentUser : IReturn<RetrieveCurrentUserResponse>
	{
	}

	[DataContract]
	public class RetrieveCurrentUserResponse
	{
		[DataMember]
		public User User { get; set; }
	}
}
