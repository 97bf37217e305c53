using System.Runtime.Serialization;

namespace Extio3.Types
{
	/// <summary>
	/// A user account of a unit.
	/// </summary>
	[DataContract]
	public class User
	{
		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public bool IsAdmin { get; set; }

		[DataMember]
		public bool IsDefaultAdmin { get; set; }
	}
}
