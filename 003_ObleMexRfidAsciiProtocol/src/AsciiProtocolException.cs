using System;

namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// A reader failed a command, did not answer, or could not be reached.
    /// </summary>
    public class AsciiProtocolException : Exception
    {
        public AsciiProtocolException()
        { }

        public AsciiProtocolException(string message)
            : base(message)
        { }

        public AsciiProtocolException(string message, Exception inner)
            : base(message, inner)
        { }
    }
}
