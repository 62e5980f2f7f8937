using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObleMex.Rfid.AsciiProtocol.Extensions
{
    /// <summary>
    /// Logic to manager the connection to one reader
    /// </summary>
    public interface IReaderConnectionManager : IDisposable
    {
        /// <summary>
        /// The conenction state has changed.
        /// </summary>
        event System.EventHandler ConnectionStateChanged;

        /// <summary>
        /// The state of the connection.
        /// </summary>
        ReaderConnectionState ConnectionState
        {
            // Moves through the ReaderConnectionState values; ConnectionStateChanged is raised on
            // each change.
            get;
        }

        /// <summary>
        /// True if there is a reader connected, else false.
        /// </summary>
        bool IsConnected
        {
            // Tracks whether ConnectedReader is set, so a reader still connecting does not count.
            get;
        }

        /// <summary>
        /// The connected reader, else null.
        /// </summary>
        INamedReader ConnectedReader
        {
            get;
        }

        /// <summary>
        /// The transport used by the connected reader, if one is connected, else null.
        /// </summary>
        IAsciiSerialTransport ConnectionTransport
        {
            // Null whenever ConnectedReader is null.
            get;
        }

        /// <summary>
        /// Connect to a reader
        /// </summary>
        /// <param name="target">The reader to connect to.</param>
        /// <returns></returns>
        System.Threading.Tasks.Task ConnectAsync(INamedReader target);

        /// <summary>
        /// Disconnect from the current reader
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Ask the ask reader manager to add a new reader.
        /// </summary>
        void AddNewReader();

        /// <summary>
        /// Present reader connection settings.
        /// </summary>
        void ShowSettings();

        /// <summary>
        /// List the readers available across connection managers.
        /// </summary>
        /// <returns></returns>
        Task<IEnumerable<INamedReader>> ListAvailableReadersAsync();
    }
}
