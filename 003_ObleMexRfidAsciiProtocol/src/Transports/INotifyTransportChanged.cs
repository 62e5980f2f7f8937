/*
 * A single event that announces transport state changes with TransportStateChangedEventArgs.
 */
using System;

namespace ObleMex.Rfid.AsciiProtocol.Transports
{
    public interface INotifyTransportChanged
    {
        event EventHandler<TransportStateChangedEventArgs> TransportChanged;
    }

}
