using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObleMex.Rfid.AsciiProtocol.Transports;

namespace ObleMex.Rfid.AsciiProtocol.Extensions
{
    /// <summary>
    /// Common implementation to allow discovery and selection of available readers using ascii transports 
    /// </summary>
    public class ReaderConnectionManagerAdapter : ReaderConnectionManagerBase
    {
        private readonly IEnumerable<IAsciiTransportEnumerator> enumerators;
        private readonly INotifyTransportChanged notify;

        /// <summary>
        /// Construct to use supplied enumerators and received notifications of changes in transports
        /// </summary>
        /// <param name="manager">Component managing one or more enumerate and notification classes</param>
        public ReaderConnectionManagerAdapter(IAsciiTransportsManager manager)
            : this(manager.Enumerators, manager)
        { }

        /// <summary>
        /// Construct to use supplied enumerators and received notifications of changes in transports
        /// </summary>
        /// <param name="asciiTransportEnumerators">Collection of classes enumerating ascii transports<param>
        /// <param name="notify">Class raising events when transports change state, such as device unplugged</param>
        public ReaderConnectionManagerAdapter(IEnumerable<IAsciiTransportEnumerator> asciiTransportEnumerators, INotifyTransportChanged notify)
        {
            enumerators = asciiTransportEnumerators;
            this.notify = notify;
            // Subscribing here lets a connected reader whose transport becomes Available or Lost
            // be disconnected automatically.
            notify.TransportChanged += Notify_TransportChanged;
        }

        /// <summary>
        /// Allow the creation of new transports configurations for a reader, by displaying the dialog available from the first transport enumerator that offers the dialog.
        /// </summary>
        public override void AddNewReader()
        {
            // Only the first enumerator that can show the dialog is used; if none can, nothing
            // happens.
            enumerators.Where(x => x.CanShowAddNew).FirstOrDefault()?.ShowAddNew();
        }

        /// <summary>
        /// List the readers visible from all listed transport enumerators
        /// </summary>
        /// <returns>The consolidated list of all available readers on all transports.  Duplicates may exist</returns>
        public override async Task<IEnumerable<INamedReader>> ListAvailableReadersAsync()
        {
            var readers = new List<INamedReader>();

            // Enumerators are awaited one after another, so readers appear in enumerator order and
            // the total time is the sum of all the listings.
            foreach (var enumerator in enumerators)
            { readers.AddRange(await enumerator.ListAsciiTransportsAsync()); }

            return readers;
        }

        /// <summary>
        /// Make the connection by connecting the transport of the target reader
        /// </summary>
        /// <param name="target">Reader to which this manager should connect</param>
        protected override async Task<IAsciiSerialTransport> PerformConnectAsync(INamedReader target)
        {
            var transport = target as IAsciiTransport;

            // The null check comes before the cast check so that a null target gets
            // ArgumentNullException; the as-cast above yields null for both cases.
            if (target == null)
            { throw new ArgumentNullException(nameof(target)); }
            if (transport == null)
            { throw new ArgumentException("target was not supplied from the list of available readers returned by this class"); }

            return await transport.ConnectAsync();
        }

        /// <summary>
        /// Disconnect the transport too, so that connecting it again opens a new connection
        /// </summary>
        protected override void PerformDisconnect()
        {
            (ConnectedReader as IAsciiTransport)?.Disconnect();
            base.PerformDisconnect();
        }

        /// <summary>
        /// Stop following the transports' changes, as their manager may outlive this adapter
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            { notify.TransportChanged -= Notify_TransportChanged; }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Display the default settings dialog for this manager - not supported in this implementation
        /// </summary>
        public override void ShowSettings()
        { }

        private void Notify_TransportChanged(object sender, TransportStateChangedEventArgs e)
        {
            // Compared by reference, so only a change on the transport that is the connected
            // reader matters. Either state means it no longer holds a connection, so the manager
            // clears its own connected state to match.
            if (e.Transport == ConnectedReader)
            {
                if (e.Transport.State == Transports.ConnectionState.Available ||
                    e.Transport.State == Transports.ConnectionState.Lost)
                { Disconnect(); }
            }
        }
    }
}
