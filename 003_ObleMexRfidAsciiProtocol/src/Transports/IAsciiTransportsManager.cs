/*
 * Holds the enumerators registered for the ASCII protocol and a Bluetooth pairing service, and
 * raises TransportChanged, which it inherits from INotifyTransportChanged.
 */
using System.Collections.Generic;

namespace ObleMex.Rfid.AsciiProtocol.Transports
{
    public interface IAsciiTransportsManager : INotifyTransportChanged
    {
        /// <summary>
        /// Enumerators registered for the ASCII protocol.
        /// </summary>
        IEnumerable<IAsciiTransportEnumerator> Enumerators
        {
            get;
        }

        ObleMex.Rfid.AsciiProtocol.Extensions.IBluetoothSecurity BluetoothSecurity
        {
            get;
        }

    }
}
