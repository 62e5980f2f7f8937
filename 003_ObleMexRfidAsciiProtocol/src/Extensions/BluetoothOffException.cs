using System;

namespace ObleMex.Rfid.AsciiProtocol.Extensions
{
    /// <summary>
    /// Exception raised when attempting to pair Bluetooth devices when Bluetooth radio is turned off
    /// </summary>
    public class BluetoothOffException : AsciiProtocolException
    {
        /// <summary>
        /// Construct default instance
        /// </summary>
        public BluetoothOffException() 
        { }
        
        /// <summary>
        /// Construct instance with user message
        /// </summary>
        /// <param name="message">Message to propagate with the exception</param>
        public BluetoothOffException(string message) 
            : base (message) 
        { }
        
        /// <summary>
        /// Inner exception from deeper in the code raising this exception
        /// </summary>
        /// <param name="message">User message to shadow</param>
        /// <param name="inner">Exception that is the inner cause of this one</param>
        public BluetoothOffException(string message, Exception inner) 
            : base(message, inner) 
        { }
    }
}
