using ObleMex.Rfid.AsciiProtocol.Transports;

namespace ObleMex.Rfid.AsciiProtocol.Platforms
{
    /// <summary>
    /// Adds disposal and change reporting to a transport enumerator.
    /// </summary>
    public interface IAsciiTransportEnumerator2 : IAsciiTransportEnumerator, System.IDisposable
    {
        /// <summary>
        /// Set the changeAnnouncer callback used when enumerated transports change.
        /// </summary>
        System.Action<IAsciiTransport> ChangeAnnouncer
        {
            get;
            // Called with each transport whose enumeration changes; may be null when no one
            // listens.
            set;
        }
    }
}
