using System;

namespace ObleMex.Rfid.AsciiProtocol.Transports
{
    /// <summary>
    /// Event arguments for reporting changes to transports
    /// </summary>
    public class TransportStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Construct with the supplied event arguments
        /// </summary>
        /// <param name="changed">Transport that changed</param>
        public TransportStateChangedEventArgs(IAsciiTransport changed)
        {
            Transport = changed;
        }

        /// <summary>
        /// Carries only the transport; handlers read its current State to learn what changed.
        /// </summary>
        public IAsciiTransport Transport { get; private set; }
    }
}
