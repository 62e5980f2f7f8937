using System;

namespace ObleMex.Rfid.AsciiProtocol.Platforms
{
    /// <summary>
    /// Line framing shared by the transports.
    /// </summary>
    public static class Transport
    {
        /// <summary>
        /// Adds the CRLF that ends every line sent to a reader.
        /// </summary>
        public static string TerminateLine(string value)
        {
            if (value == null)
            { throw new ArgumentNullException(nameof(value)); }
            return value + "\r\n";
        }
    }
}
