using System;

namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// Text lines to and from a reader.
    /// </summary>
    public interface IAsciiSerialTransport : IDisposable
    {
        /// <summary>
        /// Raised when one or more complete lines have arrived.
        /// </summary>
        event EventHandler Received;

        bool IsLineAvailable { get; }

        /// <summary>
        /// Throws InvalidOperationException when no line is available.
        /// </summary>
        string ReadLine();

        /// <summary>
        /// Sends the value; the line ending is added.
        /// </summary>
        void WriteLine(string value);
    }
}
