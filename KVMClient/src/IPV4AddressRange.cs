using System;
using System.Collections;
using System.Collections.Generic;

namespace KVMClient
{
	/// <summary>
	/// Inclusive range of IPv4 addresses. Enumerating it yields http URIs for the hosts, skipping
	/// the all-zeros and all-ones host addresses of each subnet.
	/// </summary>
	public class IPV4AddressRange : IEnumerable<Uri>
	{
		IPV4Address firstAddress;
		IPV4Address lastAddress;

		public IPV4AddressRange(IPV4Address firstAddress, IPV4Address lastAddress, int hostMask)
		{
			if (firstAddress == null)
			{
				throw new ArgumentNullException("firstAddress");
			}
			if (lastAddress == null)
			{
				throw new ArgumentNullException("lastAddress");
			}

			if (((UInt32)firstAddress.IntegerValue) < ((UInt32)lastAddress.IntegerValue))
			{
				// Copies are stored so that callers can't change the range by changing the address
				// objects they passed in.
				this.firstAddress = new IPV4Address(firstAddress.IntegerValue);
				this.lastAddress = new IPV4Address(lastAddress.IntegerValue);
			}
			else // user passed the range in backwards
			{
				this.firstAddress = new IPV4Address(lastAddress.IntegerValue);
				this.lastAddress = new IPV4Address(firstAddress.IntegerValue);
			}
			this.HostMask = hostMask;
			// Depends on HostMask being set on the previous line.
			UsableAddressCount = ComputeTotalUsableAddresses();
		}

		/// <summary>
		/// Returns the address count minus the subnet's all-zeros and all-ones addresses that fall
		/// inside the range. One is added back for each end of the range that doesn't sit on that
		/// boundary.
		/// </summary>
		int ComputeTotalUsableAddresses()
		{
			int bitCount = IPV4Address.GetHostMaskBitCount(HostMask);

			int firstAddressNetworkPortion = this.FirstAddress.IntegerValue & ~this.HostMask;
			int lastAddressNetworkPortion = this.LastAddress.IntegerValue & ~this.HostMask;

			// Two addresses are excluded for each subnet that the range touches. The shifts are
			// unsigned, so a subnet of 128.0.0.0 and above keeps its place in the count.
			int divisor = (int)((uint)firstAddressNetworkPortion >> bitCount);

			int countOfExcludedAddresses =
				(
					(int)((uint)lastAddressNetworkPortion >> bitCount)
					- divisor
					+ 1
				) * 2;

			if (this.FirstAddress.IntegerValue != firstAddressNetworkPortion) // if first address of subnet is not 0
			{
				countOfExcludedAddresses -= 1;
			}

			if (this.LastAddress.IntegerValue != (lastAddressNetworkPortion | this.HostMask)) // if last address of subnet is not all ones
			{
				countOfExcludedAddresses -= 1;
			}

			int retVal =
				LastAddress.IntegerValue
				- FirstAddress.IntegerValue
				+ 1
				- countOfExcludedAddresses;

			return retVal;
		}

		/// <summary>
		/// Gets the number of IP addresses in the range that shall be usab...er, attempted.  Idea original is that not those IPs
		/// that end in all ones or all zeros are usable.  Example in a class B mask of 255.255.0.0, the
		/// four addresses ending in 0.0, 0.255, 255.0, and 255.255 should not be usable. 
		/// </summary>
		/// <value>The count of addresses.</value>
		public int UsableAddressCount { get; private set; }

		/// <summary>
		/// Gets the first address in the range.
		/// </summary>
		/// <value>The first address.</value>
		public IPV4Address FirstAddress
		{
			// Returns a copy, so changing the result doesn't change the range.
			get { return new IPV4Address(this.firstAddress.IntegerValue); }
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("FirstAddress");
				}

				// Setting an equal address is a no-op and doesn't recompute the count.
				if (this.firstAddress.IntegerValue != value.IntegerValue)
				{
					if (((UInt32)value.IntegerValue) > ((UInt32)this.lastAddress.IntegerValue))
					{
						throw new ArgumentException("Address is greater than LastAddress", "FirstAddress");
					}

					this.firstAddress = new IPV4Address(value.IntegerValue);

					UsableAddressCount = ComputeTotalUsableAddresses();
				}
			}
		}

		/// <summary>
		/// Gets the last address in the range.
		/// </summary>
		/// <value>The last address.</value>
		public IPV4Address LastAddress
		{
			// Returns a copy, so changing the result doesn't change the range.
			get { return new IPV4Address(this.lastAddress.IntegerValue); }
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("LastAddress");
				}

				if (this.lastAddress.IntegerValue != value.IntegerValue)
				{
					if (((UInt32)value.IntegerValue) < ((UInt32)this.firstAddress.IntegerValue))
					{
						throw new ArgumentException("Address is less than LastAddress", "FirstAddress");
					}

					this.lastAddress = new IPV4Address(value.IntegerValue);

					UsableAddressCount = ComputeTotalUsableAddresses();
				}
			}
		}

		/// <summary>
		/// Gets or sets the host mask for the range.
		/// </summary>
		/// <value>The host mask.</value>
		public int HostMask { get; private set; }


		/// <summary>
		/// Expects the form "first-last/prefixBits", with the '-' before the '/'. Returns false,
		/// with range set to null, on null, blank or malformed input.
		/// </summary>
		public static bool TryParse(string s, out IPV4AddressRange range)
		{
			range = null;
			if (!string.IsNullOrWhiteSpace(s))
			{
				// Requiring exactly three parts rejects any extra '-' or '/' characters.
				string[] split = s.Split(new char[] { '-', '/' });
				if (split.Length == 3)
				{
					int dashIndex = s.IndexOf('-');
					int slashIndex = s.IndexOf('/');

					if (dashIndex != -1 && slashIndex != -1 && dashIndex < slashIndex)
					{
						IPV4Address firstAddress;
						IPV4Address lastAddress;
						int maskBitCount = 0;
						if (IPV4Address.TryParse(split[0], out firstAddress) &&
							IPV4Address.TryParse(split[1], out lastAddress) &&
							int.TryParse(split[2], out maskBitCount))
						{
							int hostMask = IPV4Address.CreateHostMask(32 - maskBitCount);
							range = new IPV4AddressRange(firstAddress, lastAddress, hostMask);
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Inclusive on both ends, using unsigned comparison.
		/// </summary>
		public bool Contains(IPV4Address address)
		{
			if (address == null)
			{
				throw new ArgumentNullException("address");
			}

			return ((UInt32)address.IntegerValue) >= ((UInt32)FirstAddress.IntegerValue) && ((UInt32)address.IntegerValue) <= ((UInt32)LastAddress.IntegerValue);
		}

		#region IEnumerable<IPV4Address> Members

		public IEnumerator<Uri> GetEnumerator()
		{
			return new UriRangeEnumerator(FirstAddress.IntegerValue, LastAddress.IntegerValue, HostMask);
		}

		#region helper class to enumerate 
		/// <summary>
		/// Produces one URI per usable host. The value -1 marks the state before the first call to
		/// MoveNext.
		/// </summary>
		private class UriRangeEnumerator : IEnumerator<Uri>, IDisposable
		{
			readonly int firstAddress;
			readonly int lastAddress;
			readonly int hostMask;
			
			int currentAddress = -1;
			
			public UriRangeEnumerator(int firstAddress, int lastAddress, int hostMask)
			{
				this.firstAddress = firstAddress;
				this.lastAddress = lastAddress;
				this.hostMask = hostMask;
			}

			#region IEnumerator<IPV4Address> Members

			public Uri Current { get; private set; }

			object IEnumerator.Current
			{
				get { return Current; }
			}

			public bool MoveNext()
			{
				int next = currentAddress;
				if (next == -1)
					next = firstAddress;
				else
					next++;
				
				// Addresses compare unsigned; stopping at 255.255.255.255 keeps the increment from
				// wrapping around.
				if(
					(uint)next > (uint)lastAddress
					|| next == -1)
				{
					Current = null;
					return false;
				}


				// Moves past a broadcast address and the network address that follows it, then
				// checks the bounds again below.
				if ((next & hostMask) == hostMask)
					next++;
				if ((next & hostMask) == 0)
					next++;

				if ((uint)next > (uint)lastAddress
					|| next == -1)
				{
					Current = null;
					return false;
				}

				currentAddress = next;
				// Uses the plain http scheme with no port or path.
				Current = new Uri("http://" + IPV4Address.ToStringAddress(currentAddress));
				return true;
			}

			public void Reset()
			{
				this.currentAddress = -1;
				Current = null;
			}

			#endregion

			#region IDisposable Members

			public void Dispose()
			{
			}

			#endregion
		}

		#endregion

		#endregion

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return new UriRangeEnumerator(FirstAddress.IntegerValue, LastAddress.IntegerValue, HostMask);
		}

		#endregion

		/// <summary>
		/// Compares the address objects with ==. Since both getters return new copies, the result
		/// depends on how IPV4Address defines that operator.
		/// </summary>
		public override bool Equals(object obj)
		{
			var other = obj as IPV4AddressRange;
			return other != null
				&& this.FirstAddress == other.FirstAddress
				&& this.LastAddress == other.LastAddress
				&& this.HostMask == other.HostMask;

		}

		public override int GetHashCode()
		{
			// Rotates the hash left by 2 bits before adding each field.
			int retVal = FirstAddress?.GetHashCode() ?? 0;
			retVal = ((retVal << 2) | (retVal >> (32 - 2))) + (LastAddress?.GetHashCode() ?? 0);
			retVal = ((retVal << 2) | (retVal >> (32 - 2))) + HostMask.GetHashCode();
			return retVal;
		}

		public override string ToString()
		{
			// The number after the slash is the network prefix length. For example, a host mask
			// covering 8 bits gives "/24".
			return FirstAddress.ToString() + '-' + LastAddress.ToString() + '/' + (32 - IPV4Address.GetHostMaskBitCount(HostMask));
		}
	}
}
