using System;
using System.Threading.Tasks;
using ObleMex.Rfid.AsciiProtocol.Extensions;

namespace ObleMex.Rfid.AsciiProtocol.Transports
{
    /// <summary>
    /// One reachable reader link, which is also listed by name as a reader.
    /// </summary>
    public interface IAsciiTransport : INamedReader
    {
        /// <summary>
        /// The state of the transport has changed.
        /// </summary>
        event EventHandler<TransportStateChangedEventArgs> StateChanged;

        /// <summary>
        /// An ASCII connection maybe available. Will be null if the transport is not connected.
        /// </summary>
        IAsciiConnection Connection
        {
            // Null until ConnectAsync succeeds and again after Disconnect.
            get;
        }

        /// <summary>
        /// A unique identifer (muliple tranports mays share the same transport identifer).
        /// </summary>
        string Id
        {
            // Several transports may share one Id, so it cannot serve as a dictionary key on its
            // own.
            get;
        }

        /// <summary>
        /// The state of the transport (the connection if attached).
        /// </summary>
        ConnectionState State
        {
            // Lost, Available, NotAvailable and Interrupted go beyond the states a reader
            // connection manager reports.
            get;
        }

        /// <summary>
        /// Physical attribute of the transport.
        /// </summary>
        PhysicalTransport Physical
        {
            // Tells which link kind this is, for example Bluetooth or Usb.
            get;
        }

        /// <summary>
        /// Attempt to connect to a tranport supporting a connection.
        /// </summary>
        /// <returns>An ASCII text connection, or null if the transport does not suport textual communication (some HID based tranports do not).</returns>
        Task<IAsciiConnection> ConnectAsync();

        /// <summary>
        /// If connected, disconnect the transport.
        /// </summary>
        void Disconnect();
    }
}
