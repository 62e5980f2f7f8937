using System;

namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// Tells why a connection was lost.
    /// </summary>
    public class ConnectionLostEventArgs : EventArgs
    {
        public ConnectionLostEventArgs(ConnectionException ce)
        {
            Exception = ce;
        }

        public ConnectionException Exception { get; private set; }
    }
}
