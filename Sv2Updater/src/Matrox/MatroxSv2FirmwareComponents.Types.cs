using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Matrox
{
    public partial class MatroxSv2FirmwareComponents
    {
        /// <summary>
        /// Reports progress: a percentage (negative for an error) and a message.
        /// </summary>
        public delegate void UpdateDelegate( int percentComplete, string message );

        /// <summary>
        /// The product information a package gives, which an .oem file may override.
        /// </summary>
        public class CustomizableInformation
        {
            public CustomizableInformation( )
            {
                ModelList = new List<string>( );
            }

            public string UpnpIdentifier { get; set; }
            public string Manufacturer { get; set; }
            public string ManufacturerUrl { get; set; }
            public List<string> ModelList { get; set; }
            public string ModelUrl { get; set; }
            public string EthernetPortPriority { get; set; }
        }

        /// <summary>
        /// What a device says of itself, matched against a component's target device.
        /// </summary>
        public class ProductInformation
        {
            public string PcbNumber { get; set; }
            public string SubsysID { get; set; }
            public string SerialNumber { get; set; }
        }

        public static class Edid
        {
            /// <summary>
            /// MD5 sum (lower-case hex) of the EDID in the file: its 128-byte base block and the
            /// extension blocks that byte 126 counts; empty when the file can't be read.
            /// </summary>
            public static string GetEdidMd5Sum( string path )
            {
                if( !File.Exists( path ) )
                {
                    return string.Empty;
                }

                byte[] data = File.ReadAllBytes( path );
                int length = data.Length >= 128 ? Math.Min( data.Length, 128 * ( 1 + data[ 126 ] ) ) : data.Length;
                using( MD5 md5 = MD5.Create( ) )
                {
                    return BitConverter.ToString( md5.ComputeHash( data, 0, length ) ).Replace( "-", string.Empty ).ToLower( );
                }
            }
        }
    }
}
