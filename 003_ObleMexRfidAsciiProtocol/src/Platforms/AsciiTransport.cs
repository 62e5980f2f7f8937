using System;
using System.Threading.Tasks;
using ObleMex.Rfid.AsciiProtocol.Transports;

namespace ObleMex.Rfid.AsciiProtocol.Platforms
{
    public abstract class AsciiTransport : NamedReader, IAsciiTransport
    {
        /// <summary>
        /// Held weakly, so the transport does not keep the announcer alive. The caller must keep
        /// the delegate referenced elsewhere, or it can be collected and announcements stop.
        /// </summary>
        private System.WeakReference<Action<IAsciiTransport>> announceChanged = new WeakReference<Action<IAsciiTransport>>(null);

        /// <summary>
        /// Event raised when the state changes
        /// </summary>
        public event EventHandler<TransportStateChangedEventArgs> StateChanged;

        private ConnectionState state;
        private IAsciiConnection connection;
        private bool suspended;
        /// <summary>
        /// Last requested state, which Resume reapplies. Every change through ChangeStatus records
        /// it here first.
        /// </summary>
        private ConnectionState pendingState;

        /// <summary>
        /// Represent a transport, supporting change of state and connections
        /// </summary>
        /// <param name="physical">Represent the physical device associated with this transport</param>
        protected AsciiTransport(PhysicalTransport physical, string id)
        {
            // An empty id is rejected as well, also as ArgumentNullException.
            if (string.IsNullOrEmpty(id))
            { throw new ArgumentNullException("id"); }

            Id = id;
            Physical = physical;
        }

        /// <summary>
        /// Function to call to announce state changes, for instance to send a message to the UI thread.
        /// May be null, in which case state changes are announced synchrously.
        /// </summary>
        public Action<IAsciiTransport> ChangeAnnouncer
        {
            get
            {
                Action<IAsciiTransport> announcer = null;
                announceChanged.TryGetTarget(out announcer);
                return announcer;
            }
            set { announceChanged.SetTarget(value); }
        }

        /// <summary>
        /// Connection to read or write.  Null while not connected.
        /// </summary>
        public IAsciiConnection Connection { get { return connection; } private set { Set(ref connection, value); } }

        /// <summary>
        /// Unique identifier for the transport
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// True if the state is connected
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Current connection state
        /// </summary>
        public ConnectionState State { get { return state; } private set { var wasConnected = State == ConnectionState.Connected; if (Set(ref state, value)) { pendingState = value; RaiseStateChanged(); IsConnected = State == ConnectionState.Connected; if ( IsConnected != wasConnected) { RaisePropertyChanged(nameof(IsConnected)); } AnnounceConnectionStateChanged(); } } }

        /// <summary>
        /// Physical device associated with this transport
        /// </summary>
        public PhysicalTransport Physical { get; private set; }

        /// <summary>
        /// TransportsManager notifies to indicate this transport physically added
        /// </summary>
        public virtual void Added()
        {
            // A connected transport keeps its Connected state when its device is reported added
            // again.
            if (State != ConnectionState.Connected)
            { ChangeStatus(ConnectionState.Available); }
        }

        /// <summary>
        /// TransportsManager notifies to indicate this transport physically removed
        /// </summary>
        public virtual void Removed()
        {
            // Removal while connected reports Lost, which makes ReaderConnectionManagerAdapter
            // disconnect; otherwise NotAvailable. The connection is closed in both cases, after
            // the state change is raised (while suspended, it is raised on Resume).
            if (State == ConnectionState.Connected)
            { ChangeStatus(ConnectionState.Lost); }
            else
            { ChangeStatus(ConnectionState.NotAvailable); }

            CloseTransport();
        }

        /// <summary>
        /// Resume from previous suspension using the pending state that may have been updated while the transport was suspended
        /// </summary>
        public virtual void Resume()
        {
            suspended = false;
            // Restores the last requested state; if nothing changed while suspended, this is the
            // current state.
            State = pendingState;
        }

        /// <summary>
        /// Trigger transport to maintain connection while suspended, or to release connections.
        /// Transport remains suspended until state set to non suspended.
        /// </summary>
        /// <param name="maintainConnection">True to retain an open connection while suspended</param>
        public virtual void Suspend(bool maintainConnection)
        {
            suspended = true;
            // With maintainConnection true, the connection and state are left untouched; otherwise
            // the connection is closed and a connected transport reports Lost on Resume.
            if (!maintainConnection)
            {
                if (State == ConnectionState.Connected)
                {  ChangeStatus(ConnectionState.Lost); }
                CloseTransport();
            }
        }

        /// <summary>
        /// Create a connection to the reader, capable of reading or writing
        /// </summary>
        /// <returns>Connection through which to communicate with the transport device</returns>
        public async Task<IAsciiConnection> ConnectAsync()
        {
            // When a connection already exists it is returned as is, with no state change raised.
            if (Connection == null)
            {
                ChangeStatus(ConnectionState.Connecting);
                try
                {
                    // If creation fails, the state becomes Disconnected and the exception is
                    // rethrown. The default CreateConnectionAsync always throws
                    // NotSupportedException.
                    var connection = await CreateConnectionAsync();
                    // Subscribed so that a dropped link moves this transport to Lost and closes
                    // it.
                    connection.ConnectionLost += Transport_ConnectionLost;
                    Connection = connection;
                    ChangeStatus(ConnectionState.Connected);
                }
                catch (Exception)
                { ChangeStatus(ConnectionState.Disconnected); throw; }
            }

            return Connection;
        }

        public void Disconnect()
        {
            var disposee = Connection;

            if (disposee != null)
            {
                ChangeStatus(ConnectionState.Disconnecting);
                try
                {
                    // Cleared before Dispose, so a ConnectionLost raised during disposal finds a
                    // different Connection and leaves the state alone.
                    Connection = null;
                    disposee.Dispose();
                }
                finally
                { ChangeStatus(ConnectionState.Disconnected); }
            }
        }

        /// <summary>
        /// Merge a newly created transport into this one, from a later instance of the same-identified reader
        /// </summary>
        public virtual void Merge(AsciiTransport transport) { }

        #region Protected

        protected void ChangeStatus(ConnectionState pendingStatus)
        {
            pendingState = pendingStatus;
            // Records the request as pending, then applies it through the State setter, which
            // raises the change events; while suspended it stays pending until Resume applies it.
            if (!suspended)
            { State = pendingState; }
        }

        /// <summary>
        /// Create the connection through which to read or write from/to the device represented by this transport
        /// </summary>
        protected virtual async Task<IAsciiConnection> CreateConnectionAsync()
        {
            // Because the method is async, the exception below travels in the returned task and
            // surfaces when ConnectAsync awaits it.
            await Task.Delay(0);
            throw new NotSupportedException("This connection does not support connecting out to a reader");
        }

        /// <summary>
        /// After the connection is no longer needed, to close the connection and any other physical objects as required.
        /// </summary>
        protected virtual void CloseTransport()
        {
            var connection = Connection;
            // Cleared and unsubscribed before disposal, so a loss event raised while disposing
            // does not close the connection a second time.
            Connection = null;

            if (connection != null)
            {
                connection.ConnectionLost -= Transport_ConnectionLost;
                connection.Dispose();
            }
        }

        /// <summary>
        /// Notify interested parties of the change in transport state
        /// </summary>
        protected virtual void RaiseStateChanged()
        {
            StateChanged?.Invoke(this, new TransportStateChangedEventArgs(this));
        }

        /// <summary>
        /// Announce the state change as a state that is readable i.e. change to a UI thread if the announcer is set
        /// </summary>
        protected virtual void AnnounceConnectionStateChanged()
        {
            // Read once into a local; if the weak target has been collected, it is null and
            // nothing is announced.
            var changed = ChangeAnnouncer;
            changed?.Invoke(this);
        }

        #endregion

        #region Private

        private void Transport_ConnectionLost(object sender, EventArgs e)
        {
            var connection = sender as IAsciiConnection;
            // Unsubscribing first means each connection's loss is handled at most once, even for a
            // connection this transport no longer holds.
            connection.ConnectionLost -= Transport_ConnectionLost;
            // Update info if the connection lost is the connection managed by this transport
            if (Connection == sender)
            {
                // Only Connected becomes Lost; any other state is kept while the connection is
                // closed.
                if (State == ConnectionState.Connected)
                {  ChangeStatus(ConnectionState.Lost); }
                CloseTransport();
            }
        }

        #endregion

        public override string ToString()
        {
            return string.Format("AsciiTransport {0}, {1}, {2}", DisplayName, DisplayInfoLine, State);
        }
    }
}
