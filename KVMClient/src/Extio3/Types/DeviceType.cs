namespace Extio3.Types
{
	/// <summary>
	/// The kind of an IP-KVM unit.
	/// </summary>
	public enum DeviceType
	{
		NoDevice,
		Transmitter,
		Receiver
	}
}
