using System;

namespace ObleMex.Rfid.AsciiProtocol.Transports
{
    /// <summary>
    /// An open line link to a reader, as a transport's connection.
    /// </summary>
    public interface IAsciiConnection : IAsciiSerialTransport
    {
        /// <summary>
        /// Raised when the link fails; not raised after Dispose.
        /// </summary>
        event EventHandler<ConnectionLostEventArgs> ConnectionLost;
    }
}
