using System;
using System.Threading.Tasks;

namespace ObleMex.Rfid.AsciiProtocol.Extensions
{
    /// <summary>
    /// Common implementation to allow discovery and selection of available readers
    /// </summary>
    public abstract class ReaderConnectionManagerBase : IReaderConnectionManager, IDisposable
    {
        private bool disposed;
        /// <summary>
        /// Guards connectionState only; ConnectedReader and ConnectionTransport are assigned
        /// without it.
        /// </summary>
        private object syncLock = new object();

        /// <summary>
        /// Whether connected to any known reader
        /// </summary>
        public bool IsConnected { get { return ConnectionState == ReaderConnectionState.Connected; } }

        /// Raised when the connected or disconnected state changes
        /// </summary>
        public event EventHandler ConnectionStateChanged;

        private ReaderConnectionState connectionState;

        /// <summary>
        /// If the reader is connected then the connection state, otherwise null
        /// </summary>
        public INamedReader ConnectedReader { get; private set; }

        /// <summary>
        /// Indicate the connection state of this manager
        /// </summary>
        public ReaderConnectionState ConnectionState
        {
            get { lock (syncLock) { return connectionState; } }
            protected set { lock (syncLock) { connectionState = value; } }
        }

        /// <summary>
        /// Transport whose IAsciiCOmmander.Transmitter and Receiver components represent the connected reader
        /// </summary>
        public IAsciiSerialTransport ConnectionTransport { get; protected set; }

        /// <summary>
        /// Allow the creation of new transports configurations for a reader
        /// </summary>
        public abstract void AddNewReader();

        /// <summary>
        /// List the available readers discoverable. On call to ConnectAsync(INamedReader) the target reader should be one from this list.
        /// </summary>
        public abstract Task<System.Collections.Generic.IEnumerable<INamedReader>> ListAvailableReadersAsync();

        /// <summary>
        /// Display the transport configuration settings dialog
        /// </summary>
        public abstract void ShowSettings();

        /// <summary>
        /// Attempt to establish connection to reader by settings
        /// </summary>
        /// <param name="target">Reader to which this manager should connect</param>
        public virtual async Task ConnectAsync(INamedReader target)
        {
            try
            {
                // An existing connection is closed first so only one reader is connected at a
                // time; listeners see Disconnecting and Disconnected before Connecting.
                if (IsConnected)
                { Disconnect(); }
                ConnectionState = ReaderConnectionState.Connecting;
                // Listeners hear Connecting before the await; the finally block raises a second
                // event with Connected or Disconnected.
                OnConnectionChanged(target, ConnectionState);
                var transport = await PerformConnectAsync(target);
                // The transport is stored before the state becomes Connected.
                ConnectionTransport = transport;
                ConnectionState = ReaderConnectionState.Connected;
                ConnectedReader = target;
            }
            catch (Exception)
            {
                // On failure the state returns to Disconnected and the exception is rethrown; the
                // finally event still reports Disconnected for the target.
                ConnectionState = ReaderConnectionState.Disconnected;
                throw;
            }
            finally { OnConnectionChanged(target, ConnectionState); }
        }

        /// <summary>
        /// Perform connection to the selected target
        /// </summary>
        /// <param name="target">Perform connection to this named device, that will have been selected from this class ListAvailableReadersAsync() result</param>
        /// <returns>The transport associated with this connection</returns>
        protected abstract Task<IAsciiSerialTransport> PerformConnectAsync(INamedReader target);

        /// <summary>
        /// Perform disconnection as required to clear connection state and transports.  Raise connection changed event.
        /// </summary>
        public virtual void Disconnect()
        {
            // Runs when either the state or the reader shows a connection, so a Connecting state
            // with no reader yet is torn down too. When already fully disconnected it does nothing
            // and raises no events.
            if (ConnectionState != ReaderConnectionState.Disconnected ||
                ConnectedReader != null)
            {
                // Captured before clearing so both events name the same reader.
                var reader = ConnectedReader;
                // announce new state
                ConnectionState = ReaderConnectionState.Disconnecting;
                OnConnectionChanged(reader, ConnectionState);

                // The finally block ensures the Disconnected state and event even if
                // PerformDisconnect throws; the exception still propagates.
                try
                { PerformDisconnect(); }
                finally
                {
                    ConnectedReader = null;
                    ConnectionState = ReaderConnectionState.Disconnected;
                    OnConnectionChanged(reader, ConnectionState);
                }
            }
        }

        #region Disposal

        /// <summary>
        /// Disconnect and release resources held by this class
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void PerformDisconnect()
        {
            // The property is cleared before disposing, so a re-entrant call finds no transport to
            // dispose again.
            var transport = ConnectionTransport;
            ConnectionTransport = null;
            transport?.Dispose();
        }
        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls are ignored; with disposing false nothing is disconnected.
            if (!disposed)
            {
                if (disposing)
                {
                    Disconnect();
                }
                disposed = true;
            }
        }

        #endregion

        protected virtual void OnConnectionChanged(INamedReader reader, ReaderConnectionState state)
        {
            // The event is declared as plain EventHandler, so handlers cast the arguments to
            // ConnectionStateChangedEventArgs to read the reader and state.
            ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(reader, state));
        }
    }
}
