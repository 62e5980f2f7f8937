/*
 * Represents a USB-attached reader as an ASCII transport keyed by its USB serial number rather
 * than by the Android device handle, so a replugged device with a new handle can be merged into
 * the same entry. Connecting goes through a connector delegate that the creator supplies and that
 * is held only weakly.
 */
namespace ObleMex.Rfid.AsciiProtocol.Transport
{
    using System;
    using System.Threading.Tasks;
    using Android.Hardware.Usb;
    using Platforms;
    using Transports;

    public class AsciiTransportAndroidUsb : AsciiTransport
    {
        public UsbDevice Device { get; set; }
        /// <summary>
        /// Held weakly so the transport does not keep the delegate's owner alive; if the delegate
        /// has been collected, CreateConnectionAsync returns null instead of a connection.
        /// </summary>
        private WeakReference<Func<UsbDevice, System.Threading.Tasks.Task<IAsciiConnection>>> weakConnectAsync;

        public AsciiTransportAndroidUsb(UsbDevice device, string usbSerialNumber, Func<UsbDevice, Task<IAsciiConnection>> connectAsync)
            : base(PhysicalTransport.Usb, usbSerialNumber)
        {
            Device = device;

            DisplayName = "CYNENIA Reader: " + usbSerialNumber;
            DisplayInfoLine = "USB Serial Port";

            weakConnectAsync = new WeakReference<Func<UsbDevice, Task<IAsciiConnection>>>(connectAsync);
        }

        protected override async System.Threading.Tasks.Task<IAsciiConnection> CreateConnectionAsync()
        {
            if (weakConnectAsync.TryGetTarget(out var connectAsync))
            {
                return await connectAsync(Device);
            }
            return null;
        }

        public override void Merge(AsciiTransport transport)
        {
            var usbTransport = transport as AsciiTransportAndroidUsb;

            if (usbTransport == null)
            {
                throw new ArgumentException("Attempting to merge USB and non-USB transport");
            }

            Device = usbTransport.Device;
        }

        public override string ToString()
        {
            return string.Format("{0}, {1}", base.ToString(), Device.DeviceName);
        }
    }
}
