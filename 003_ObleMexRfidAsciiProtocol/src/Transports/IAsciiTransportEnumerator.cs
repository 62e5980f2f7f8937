using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObleMex.Rfid.AsciiProtocol.Transports
{
    /// <summary>
    /// Finds transports of one physical kind and reports them as they appear.
    /// </summary>
    public interface IAsciiTransportEnumerator
    {
        /// <summary>
        /// The state of the enumeration has changed.
        /// </summary>
        event System.EventHandler StateChanged;

        /// <summary>
        /// Tells whether ShowAddNew has anything to show for this kind of link.
        /// </summary>
        bool CanShowAddNew { get; }

        /// <summary>
        /// State of the enumeration.
        /// </summary>
        EnumerationState State { get; }

        /// <summary>
        /// Physical attribute of the enumeration.
        /// </summary>
        PhysicalTransport Physical
        {
            // All transports listed share this value.
            get;
        }

        /// <summary>
        /// Ask the user interface to display an add new control.
        /// </summary>
        void ShowAddNew();

        /// <summary>
        /// Start the enumeration.
        /// </summary>
        void Start();

        /// <summary>
        /// Stop the enumeration. Some additional enumerations may be sent as pending work stops.
        /// </summary>
        void Stop();

        /// <summary>
        /// List the enumerated transports.
        /// </summary>
        /// <returns></returns>
        Task<IEnumerable<IAsciiTransport>> ListAsciiTransportsAsync();
    }
}
