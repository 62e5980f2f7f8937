namespace ObleMex.Rfid.AsciiProtocol.Transports
{
    /// <summary>
    /// The state of a connection to a transport
    /// </summary>
    public enum ConnectionState
    {
        /// <summary>
        /// Not connected, no, useful communications possible (disconnected).
        /// </summary>
        Disconnected,

        /// <summary>
        /// Establishing a connection.
        /// </summary>
        Connecting,

        /// <summary>
        /// Connection up and ready for useful communications.
        /// </summary>
        Connected,

        /// <summary>
        /// Cleanly closing the connection.
        /// </summary>
        Disconnecting,

        /// <summary>
        /// Connection was lost.
        /// </summary>
        Lost = 6,

        /// <summary>
        /// Transport is available, transport communications possbile.
        /// </summary>
        Available,

        /// <summary>
        /// Transport is not available.
        /// </summary>
        NotAvailable,

        /// <summary>
        /// Communications interupted, spoken text no longer valid.
        /// </summary>
        Interrupted,
    }
}
