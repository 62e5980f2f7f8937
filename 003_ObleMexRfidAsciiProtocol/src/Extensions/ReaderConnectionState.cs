namespace ObleMex.Rfid.AsciiProtocol.Extensions
{
    /// <summary>
    /// The state of a connection to a reader
    /// </summary>
    public enum ReaderConnectionState
    {
        /// <summary>
        /// Order mirrors the first four members of the transport ConnectionState, whose values
        /// match.
        /// </summary>
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
    }
}
