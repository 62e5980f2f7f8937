using System;

namespace ObleMex.Rfid.AsciiProtocol.Extensions
{
    /// <summary>
    /// Event handler for reporting changes in Bluetooth pairing state
    /// </summary>
    public class BluetoothPairingEventArgs : EventArgs
    {
        /// <summary>
        /// Construct the event arguments reporting changes
        /// </summary>
        /// <param name="name">Friendly name of the device pairing</param>
        /// <param name="address">Bluetooth MAC address</param>
        /// <param name="isPaired">True if the named device is now paired</param>
        public BluetoothPairingEventArgs(string name, BluetoothAddress address, bool isPaired)
        {
            // Values are stored as given without validation. All setters are private, so the
            // arguments cannot change after construction and every handler sees the same name,
            // address and pairing state.
            Name = name;
            Address = address;
            IsPaired = isPaired;
        }

        /// <summary>
        /// Friendly or system supplied name of the reader
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Bluetooth MAC address of the paired device
        /// Usually 6 hex bytes (0x00-FF) delimited by colons, like: 00:11:22:33:44:55
        /// </summary>
        public BluetoothAddress Address { get; private set; }

        /// <summary>
        /// True if the device is now pair
        /// </summary>
        public bool IsPaired { get; private set; }
    }
}
