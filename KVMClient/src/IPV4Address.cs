namespace KVMClient
{
    using System;

    /// <summary>
    /// IPv4 Address Abstract Type
    /// </summary>
    public class IPV4Address
    {
        private int address;

        /// <summary>
        /// Parameterless constructor for the IPv4 type.
        /// </summary>
        public IPV4Address()
        {
        }

        /// <summary>
        /// Initialize the address with an integer value
        /// </summary>
        /// <param name="address">The integers.</param>
        public IPV4Address(int address)
        {
            this.address = address;
        }

        /// <summary>
        /// Create an IPv4 address given bytes
        /// </summary>
        /// <param name="addressBytes">The address bytes.</param>
        /// <exception cref="System.ArgumentNullException">addressBytes</exception>
        /// <exception cref="System.ArgumentException">Address parameter must be 4 bytes long;addressBytes</exception>
        public IPV4Address(byte[] addressBytes)
        {
            if (addressBytes == null)
            {
                throw new ArgumentNullException("addressBytes");
            }

            if (addressBytes.Length != 4)
            {
                throw new ArgumentException("Address parameter must be 4 bytes long", "addressBytes");
            }

            // Construct integer address from bytes
            address = (addressBytes[0] << 24) |
                      (addressBytes[1] << 16) |
                      (addressBytes[2] << 8) |
                      addressBytes[3];
        }

        /// <summary>
        /// Gets or sets the integer value.
        /// </summary>
        /// <value>The integer value.</value>
        public int IntegerValue
        {
            get { return address; }
            set { address = value; }
        }

        /// <summary>
        /// Gets or sets the octet a of the address. IPv4 octet A.
        /// </summary>
        /// <value>The value of octet a.</value>
        public byte OctetA
        {
            // The cast to byte drops the sign bits that an arithmetic right shift fills in for
            // addresses of 128.x and above.
            get { return (byte)(address >> 24); }
            // Each octet setter clears only its own byte and ORs in the new value, leaving the
            // other three octets unchanged.
            set { address = (address & 0x00FFFFFF) | ((int)value << 24); }
        }

        /// <summary>
        /// Gets or sets the octet B of the address. IPv4 octet B.
        /// </summary>
        /// <value>The value of octet b.</value>
        public byte OctetB
        {
            get { return (byte)((address >> 16) & 0xFF); }
            set { address = (address & unchecked((int)0xFF00FFFF)) | ((int)value << 16); }
        }

        /// <summary>
        /// Gets or sets the octet c of the address. IPv4 octet C.
        /// </summary>
        /// <value>The value of octet c.</value>
        public byte OctetC
        {
            get { return (byte)((address >> 8) & 0xFF); }
            set { address = (address & unchecked((int)0xFFFF00FF)) | ((int)value << 8); }
        }

        /// <summary>
        /// Gets or sets the octet d of the address. IPv4 octet D.
        /// </summary>
        /// <value>The value of octet d.</value>
        public byte OctetD
        {
            get { return (byte)(address & 0xFF); }
            set { address = (address & unchecked((int)0xFFFFFF00)) | (int)value; }
        }

        /// <summary>
        /// Convert a integer value to a string representation of an address.
        /// </summary>
        /// <param name="address">The integer value.</param>
        /// <returns>A string-based representation of the IPv4 address.</returns>
        public static string ToStringAddress(int address)
        {
            string returnTemp = string.Empty;

            for (int i = 3; i >= 0; i--)
            {
                // Masked, bit shifted for the next value.
                returnTemp = returnTemp + ((address >> (i * 8)) & 0xFF) + ((i != 0) ? "." : string.Empty);
            }

            return returnTemp;
        }

        /// <summary>
        /// Try and parse a string into an integer.
        /// </summary>
        /// <param name="s">The string value.</param>
        /// <param name="address">The integer value.</param>
        /// <returns>
        /// True upon success, false if parsing fails.
        /// </returns>
        public static bool TryParse(string s, out int address)
        {
            address = 0;
            bool success = true;

            // Split the string
            string[] addressSplit = s?.Split('.');

            if (addressSplit != null && addressSplit.Length == 4)
            {
                for (int i = 0; success && (i < 4); i++)
                {
                    byte temp;

                    // Parse the address.
                    if (byte.TryParse(addressSplit[i], out temp))
                    {
                        // Bitwise OR the address together.
                        address = (address << 8) + temp;
                    }
                    else
                    {
                        success = false;
                    }
                }
            }
            else
            {
                success = false;
            }

            // On failure the out value is reset to 0, so a partly parsed prefix never leaks out.
            if (!success)
            {
                address = 0;
            }

            return success;
        }

        /// <summary>
        /// Tries to parse a string into an IPv4 address. 
        /// </summary>
        /// <param name="s">The string value.</param>
        /// <param name="address">An IPv4 Address.</param>
        /// <returns>True upon success, false if parsing fails.</returns>
        public static bool TryParse(string s, out IPV4Address address)
        {
            // A null string or one that fails to parse yields false with a null address, never an
            // exception.
            address = null;
            int intAddress = 0;

            // Try parsing the string
            if (!TryParse(s, out intAddress))
            {
                return false;
            }

            address = new IPV4Address(intAddress);

            return true;
        }

        /// <summary>
        /// Creates the host mask given a bit count.
        /// </summary>
        /// <param name="maskBitCount">The mask bit count.</param>
        /// <returns>
        /// The host mask.
        /// </returns>
        public static int CreateHostMask(int maskBitCount)
        {
            int returnTemp = 0;

            // Counts above 32 are capped at 32. Zero or negative counts give 0. The ones fill from
            // the low bit, so 24 gives 0x00FFFFFF, not a netmask such as 255.255.255.0.
            for (int i = 0; i < Math.Min(maskBitCount, 32); i++)
            {
                returnTemp = (returnTemp << 1) | 1;
            }

            return returnTemp;
        }

        /// <summary>
        /// Gets the bit count from a host mask.
        /// </summary>
        /// <param name="hostMask">The host mask.</param>
        /// <returns>
        /// bit count or 0
        /// </returns>
        public static int GetHostMaskBitCount(int hostMask)
        {
            int returnTemp = 0;

            // Counts consecutive set bits from the low end and stops at the first clear bit. This
            // matches CreateHostMask, so 0x00FFFFFF gives 24 and a netmask-style value such as
            // 0xFFFFFF00 gives 0.
            for (int i = 0; i < 32; i++)
            {
                if ((hostMask & 0x1) != 1)
                {
                    break;
                }

                returnTemp++;

                hostMask >>= 1;
            }

            return returnTemp;
        }

        #region Boolean Operators

        /// <summary>
        /// Equal operator overload.
        /// </summary>
        /// <param name="value1">The value1.</param>
        /// <param name="value2">The value2.</param>
        /// <returns>
        /// True if equal
        /// </returns>
        public static bool operator ==(IPV4Address value1, IPV4Address value2)
        {
            // Check for the same object
            if (ReferenceEquals(value1, value2))
            {
                return true;
            }

            // Check for at least one null
            if (((object)value1 == null) || ((object)value2 == null))
            {
                return false;
            }

            return value1.Equals(value2);
        }

        /// <summary>
        /// Equal operator overload.
        /// </summary>
        /// <param name="value1">The value1.</param>
        /// <param name="value2">The value2.</param>
        /// <returns>True if equal.</returns>
        public static bool operator !=(IPV4Address value1, IPV4Address value2)
        {
            return !(value1 == value2);
        }

        /// <summary>
        /// Less Than operator overload.
        /// </summary>
        /// <param name="value1">The value1.</param>
        /// <param name="value2">The value2.</param>
        /// <returns>True if less than.</returns>
        public static bool operator <(IPV4Address value1, IPV4Address value2)
        {
            return (uint?)value1?.address < (uint?)value2?.address;
        }

        /// <summary>
        /// Less Than or equal operator overload.
        /// </summary>
        /// <param name="value1">The value1.</param>
        /// <param name="value2">The value2.</param>
        /// <returns>True if less than or equal.</returns>
        public static bool operator <=(IPV4Address value1, IPV4Address value2)
        {
            return (uint?)value1?.address <= (uint?)value2?.address;
        }

        /// <summary>
        /// Greater Than Address operator overload.
        /// </summary>
        /// <param name="value1">The value1.</param>
        /// <param name="value2">The value2.</param>
        /// <returns>True if greater than address.</returns>
        public static bool operator >(IPV4Address value1, IPV4Address value2)
        {
            return (uint?)value1?.address > (uint?)value2?.address;
        }

        /// <summary>
        /// Greater than or equal operator overload.
        /// </summary>
        /// <param name="value1">The value1.</param>
        /// <param name="value2">The value2.</param>
        /// <returns>True if greater than address.</returns>
        public static bool operator >=(IPV4Address value1, IPV4Address value2)
        {
            return (uint?)value1?.address >= (uint?)value2?.address;
        }

        #endregion

        /// <summary>
        /// Convert the address to a byte array
        /// </summary>
        /// <param name="addressBytes">The address bytes.</param>
        /// <exception cref="System.ArgumentNullException">addressBytes</exception>
        public void ToByteArray(ref byte[] addressBytes)
        {
            if (addressBytes == null)
            {
                throw new ArgumentNullException("addressBytes");
            }

            if (addressBytes.Length != 4)
            {
                throw new ArgumentException("Address parameter must be 4 bytes long", "addressBytes");
            }

            // Set up the bytes. 
            addressBytes[0] = (byte)(address >> 24);
            addressBytes[1] = (byte)((address >> 16) & 0xFF);
            addressBytes[2] = (byte)((address >> 8) & 0xFF);
            addressBytes[3] = (byte)(address & 0xFF);
        }

        /// <summary>
        /// Determines whether the specified <see cref="object"/>, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="object"/> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="object"/> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            IPV4Address other = obj as IPV4Address;

            return this.Equals(other);
        }

        /// <summary>
        /// Check whether another IPv4 Address is equals to this instance.
        /// </summary>
        /// <param name="other">The <see cref="object"/> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="object"/> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public bool Equals(IPV4Address other)
        {
            if ((object)other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Requiring the exact same runtime type keeps a derived type from comparing equal to a
            // base instance that holds the same number.
            if (this.GetType() != other.GetType())
            {
                return false;
            }

            return this.address == other.address;
        }

        /// <summary>
        /// Hashes the object instance.
        /// </summary>
        /// <returns>The hash code.</returns>
        public override int GetHashCode()
        {
            return this.address.GetHashCode();
        }

        /// <summary>
        /// Convert the IPv4 address to a string. 
        /// </summary>
        /// <returns>
        /// A string-based representation of the IPv4 Address
        /// </returns>
        public override string ToString()
        {
            return ToStringAddress(address);
        }

        /// <summary>
        /// Determines whether the address is in the same subnet as another IPv4 given a host mask.
        /// </summary>
        /// <param name="otherAddress">The other address.</param>
        /// <param name="hostMask">The host mask.</param>
        /// <returns>
        ///   <c>true</c> if [is in same subnet as] [the specified other address]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsInSameSubnet(IPV4Address otherAddress, int hostMask)
        {
            // Throws if otherAddress is null. The IPV4Address overload below returns false
            // instead.
            return (address & hostMask) == (otherAddress.IntegerValue & hostMask);
        }

        /// <summary>
        /// Determines whether the instance address is in the same subnet as the other IPv4 given a host mask.
        /// </summary>
        /// <param name="otherAddress">The other address.</param>
        /// <param name="hostMask">The host mask.</param>
        /// <returns>
        ///   <c>true</c> if [is in same subnet as] [the specified other address]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsInSameSubnet(IPV4Address otherAddress, IPV4Address hostMask)
        {
            return (otherAddress != null && hostMask != null &&
                    ((address & hostMask.IntegerValue) == (otherAddress.IntegerValue & hostMask.IntegerValue)));
        }
    }
}
