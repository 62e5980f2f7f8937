using System;

namespace ObleMex.Rfid.AsciiProtocol.Extensions
{
    /// <summary>
    /// Event arguments for passing the details of a change in connection status
    /// </summary>
    public class ConnectionStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Construct event arguments for a change in state
        /// </summary>
        /// <param name="reader">Reader whose state has changed</param>
        /// <param name="state">New state of the reader specified</param>
        public ConnectionStateChangedEventArgs(INamedReader reader, ReaderConnectionState state)
        {
            // The state is captured when the event is raised, so handlers see the announced state
            // even if the manager has moved on by the time they run.
            Reader = reader;
            ConnectionState = state;
        }

        /// <summary>
        /// Reader whose state has changed
        /// </summary>
        public INamedReader Reader { get; private set; }

        /// <summary>
        /// New state of the reader
        /// </summary>
        public ReaderConnectionState ConnectionState { get; private set; }
    }
}
