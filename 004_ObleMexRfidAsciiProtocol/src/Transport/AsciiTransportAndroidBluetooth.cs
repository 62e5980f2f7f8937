/*
 * Wraps a bonded Android Bluetooth device as an ASCII transport, identified by its hardware
 * address and showing its name and address as display text. Connecting opens a serial link to the
 * device through BluetoothAsciiSerialTransport.
 */
using System;
using System.Threading.Tasks;
using Android.Bluetooth;
using ObleMex.Rfid.AsciiProtocol.Platforms;
using ObleMex.Rfid.AsciiProtocol.Transports;

namespace ObleMex.Rfid.AsciiProtocol.Transport
{
    using Platform;

    public class AsciiTransportAndroidBluetooth : AsciiTransport
    {
        public BluetoothDevice Device { get; private set; }

        public AsciiTransportAndroidBluetooth(BluetoothDevice device)
            : base(PhysicalTransport.Bluetooth, device.Address)
        {
            Device = device;
            DisplayName = Device.Name;
            DisplayInfoLine = Device.Address;
        }

        protected override async Task<IAsciiConnection> CreateConnectionAsync()
        {
            return await BluetoothAsciiSerialTransport.ConnectAsync(Device);
        }
    }
}
