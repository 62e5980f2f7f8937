using System.Net.Sockets;
using ObleMex.Rfid.AsciiProtocol.Transports;

namespace ObleMex.Rfid.AsciiProtocol.Extensions
{
    /// <summary>
    /// Anything that can be listed to a user as a reader, such as a transport.
    /// </summary>
    public interface INamedReader
    {
        /// <summary>
        /// A user readable name.
        /// </summary>
        string DisplayName
        {
            // Suited to showing in a list, not to identifying a reader.
            get;
        }

        /// <summary>
        /// Information across one line to identify the reader.
        /// </summary>
        string DisplayInfoLine
        {
            get;
        }
    }
}
