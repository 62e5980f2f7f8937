using System;
using System.Globalization;

namespace ObleMex.Rfid.AsciiProtocol.Extensions
{
    /// <summary>
    /// Hold a Bluetooth address as a 64 bit value
    /// </summary>
    public sealed class BluetoothAddress
    {
        /// <summary>
        /// Construct specifying the MAC address as a 64 bit integer
        /// </summary>
        public BluetoothAddress(UInt64 macAddress)
        {
            MacAddress = macAddress;
        }

        /// <summary>
        /// MAC Address is a unique-per-device 48-bit or 64-bit value.  Held as UInt64 for ease of sequential lookup and comparison
        /// </summary>
        public UInt64 MacAddress { get; private set; }

        /// <summary>
        /// Parse a Bluetooth MAC address from a text string of six bytes
        /// </summary>
        /// <param name="value">6 hex bytes (12-characters) in string format: 00:11:22:33:44:55 or 001122334455</param>
        /// <returns>A Bluetooth address constructed to the value of the supplied MAC address</returns>
        /// <exception cref="FormatException">The value supplied was not 6 hex bytes</exception>
        public static BluetoothAddress Parse(string value)
        {
            BluetoothAddress result;
            if (!TryParse(value, out result))
            { throw new FormatException("Bluetooth MAC address is 6 hex bytes 00:11:22:33:44:55 or 001122334455"); }
            return result;
        }

        /// <summary>
        /// Parse a Bluetooth MAC address from a text string of six bytes
        /// </summary>
        /// <param name="value">6 hex bytes (12-characters) in string format: 00:11:22:33:44:55 or 001122334455</param>
        /// <param name="result">A Bluetooth address constructed to the value of the supplied MAC address.  If parsing fails this value is null</param>
        /// <returns>True if parsed successfully</returns>
        public static bool TryParse(string value, out BluetoothAddress result)
        {
            // Stays null unless parsing succeeds, so the return value and result always agree.
            result = null;
            UInt64 parsed;

            // Colons are removed before the hex parse, so "00:11:22:33:44:55" and "001122334455"
            // both give 0x001122334455. value must not be null, because Replace is called on it
            // before any check.
            if (UInt64.TryParse(value.Replace(":", string.Empty), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parsed))
            { result = new BluetoothAddress(parsed); }

            return (result != null);
        }

        /// <summary>
        /// Present the Bluetooth address as 6 hex bytes in string format in network (big-endian) order
        /// </summary>
        /// <returns>The Bluetooth MAC address formatted as 00:11:22:33:44:55</returns>
        public override string ToString()
        {
            // GetBytes gives the eight bytes in machine order; only the low six form the address
            // and the top two are not printed.
            byte[] values = BitConverter.GetBytes(MacAddress);

            // Example: on a little-endian machine 0x001122334455 gives bytes 55 44 33 22 11 00 00
            // 00, so indexes 5 down to 0 print 00:11:22:33:44:55. On big-endian the same six bytes
            // sit at indexes 2 to 7.
            if (!BitConverter.IsLittleEndian)
            { return string.Format(CultureInfo.InvariantCulture, "{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}", 
                                            values[2], values[3], values[4], values[5], values[6], values[7]); }
            else
            { return string.Format(CultureInfo.InvariantCulture, "{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}", 
                                            values[5], values[4], values[3], values[2], values[1], values[0]); }
        }
    }
}
