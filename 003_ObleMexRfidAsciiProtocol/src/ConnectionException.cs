using System;

namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// The link to a reader failed.
    /// </summary>
    public class ConnectionException : AsciiProtocolException
    {
        public ConnectionException(string message, Exception inner)
            : base(message, inner)
        { }
    }
}
