/*
 * Sets up reader discovery on Android: one USB and one Bluetooth enumerator are built, the
 * lifecycle-aware ones get the application context, all of them are started, and the manager
 * becomes Current. Each enumerator's change announcer raises TransportChanged on the private
 * transports manager that the base class is built with. Pause and resume go to every enumerator
 * that implements IAndroidLifecycle, and an explicit Dispose disposes each enumerator after the
 * base.
 */
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using ObleMex.Rfid.AsciiProtocol.Platform;
using ObleMex.Rfid.AsciiProtocol.Platforms;
using ObleMex.Rfid.AsciiProtocol.Transport;
using ObleMex.Rfid.AsciiProtocol.Transports;

namespace ObleMex.Rfid.AsciiProtocol.Extensions
{
    /// <summary>
    /// Discovery and connection of readers on Android: FTDI USB readers and bonded Bluetooth readers.
    /// </summary>
    public class ReaderConnectionManager : ReaderConnectionManagerAdapter, IAndroidLifecycle
    {
        private readonly AndroidTransports transports;

        public ReaderConnectionManager()
            : this(new AndroidTransports())
        { }

        /// <summary>
        /// The same AndroidTransports instance goes both to the base and to the field, so the
        /// enumerators paused, resumed and disposed here are the ones the base was given.
        /// </summary>
        private ReaderConnectionManager(AndroidTransports transports)
            : base(transports)
        {
            this.transports = transports;
            // Until an activity resumes, the enumerators work with the application context.
            OnResume(global::Android.App.Application.Context);
            // Enumerators start only after OnResume has handed the lifecycle-aware ones a context.
            foreach (var enumerator in transports.Enumerators)
            { enumerator.Start(); }
            // Each new manager replaces the previous one here, whether or not that one was
            // disposed.
            Current = this;
        }

        /// <summary>
        /// The manager created last; the activity forwards its pause and resume to it.
        /// </summary>
        public static ReaderConnectionManager Current { get; private set; }

        public void OnPause()
        {
            foreach (var lifecycle in transports.Enumerators.OfType<IAndroidLifecycle>())
            { lifecycle.OnPause(); }
        }

        public void OnResume(Context context)
        {
            foreach (var lifecycle in transports.Enumerators.OfType<IAndroidLifecycle>())
            { lifecycle.OnResume(context); }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                foreach (var enumerator in transports.Enumerators)
                { enumerator.Dispose(); }
            }
        }

        /// <summary>
        /// The enumerators, announcing every change of their transports.
        /// </summary>
        private class AndroidTransports : IAsciiTransportsManager
        {
            public AndroidTransports()
            {
                Enumerators = new List<IAsciiTransportEnumerator2>
                {
                    new AsciiTransportEnumeratorAndroidUsb(),
                    new AsciiTransportEnumeratorAndroidBluetooth(),
                };
                // The lambda reads TransportChanged each time it runs, so handlers attached after
                // construction are still called; with none attached, the change is dropped.
                foreach (var enumerator in Enumerators)
                { enumerator.ChangeAnnouncer = transport => TransportChanged?.Invoke(this, new TransportStateChangedEventArgs(transport)); }
            }

            public event System.EventHandler<TransportStateChangedEventArgs> TransportChanged;

            public List<IAsciiTransportEnumerator2> Enumerators { get; }

            IEnumerable<IAsciiTransportEnumerator> IAsciiTransportsManager.Enumerators => Enumerators;

            public IBluetoothSecurity BluetoothSecurity => null;
        }
    }
}
