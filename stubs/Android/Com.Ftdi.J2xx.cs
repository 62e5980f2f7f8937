// Stand-in for the FTDI D2XX driver binding (Com.Ftdi.J2xx): opens the FTDI devices UsbManager lists; reads and
// writes go to the simulated RFID reader (Simulated.RfidReader).
using System;
using System.Linq;
using Android.Content;
using Android.Hardware.Usb;
using Simulated;

namespace Com.Ftdi.J2xx
{
    public class D2xxManager : Java.Lang.Object
    {
        private static D2xxManager instance;

        private D2xxManager() { }

        public static D2xxManager GetInstance(Context context) => System.Threading.LazyInitializer.EnsureInitialized(ref instance, () => new D2xxManager());

        public void SetRequestPermission(bool request) { }

        public void SetUsbRegisterBroadcast(bool register) { }

        /// <summary>The number of FTDI devices attached.</summary>
        public int CreateDeviceInfoList(Context context) => UsbManager.Instance.DeviceList.Values.Count(d => d.VendorId == 1027);

        /// <summary>Null for a device that is not attached or not permitted.</summary>
        public FT_Device OpenByUsbDevice(Context context, UsbDevice device, DriverParameters parameters)
        {
            return UsbManager.Instance.DeviceList.Values.Contains(device) && device.PermissionGranted ? new FT_Device(RfidReader.Instance.Connect()) : null;
        }

        public class DriverParameters : Java.Lang.Object
        {
        }
    }

    public class FT_Device : Java.Lang.Object
    {
        private RfidReader.Connection connection;

        internal FT_Device(RfidReader.Connection connection)
        {
            this.connection = connection;
        }

        public bool IsOpen => connection != null;

        /// <summary>Modem status: CTS (0x10) and DSR (0x20) from the reader while open.</summary>
        public int ModemStatus => IsOpen ? 0x30 : 0;

        /// <summary>Bytes received and not yet read.</summary>
        public int QueueStatus => connection?.Available ?? 0;

        public void SetLatencyTimer(int latency) { }

        public void SetBitMode(int mask, int bitMode) { }

        public void SetBaudRate(int baudRate) { }

        public void SetDataCharacteristics(int dataBits, int stopBits, int parity) { }

        public void SetFlowControl(int flowControl, int xon, int xoff) { }

        public void SetDtr() { }

        public void ClrDtr() { }

        public void SetRts() { }

        public void ClrRts() { }

        /// <summary>Reads what has arrived, up to length bytes, without waiting; fails once the reader has ended the link and
        /// nothing is left, as a device that is gone does.</summary>
        public int Read(byte[] data, int length)
        {
            int count = Math.Min(length, QueueStatus);
            if (count == 0 && !connection.IsOpen)
            {
                throw new System.IO.IOException("the device is gone");
            }
            return count > 0 ? connection.Input.Read(data, 0, count) : 0;
        }

        public int Write(byte[] data)
        {
            connection.Output.Write(data, 0, data.Length);
            return data.Length;
        }

        public void Close()
        {
            connection?.Dispose();
            connection = null;
        }
    }
}
