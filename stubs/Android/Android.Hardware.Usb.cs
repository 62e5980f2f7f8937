// Stand-in for Android.Hardware.Usb of Mono.Android: one attached device, the simulated RFID reader on its FTDI
// serial chip (VID 1027, PID 24577), opened through Com.Ftdi.J2xx.
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;

namespace Android.Hardware.Usb
{
    public sealed class UsbDevice : Java.Lang.Object, IParcelable
    {
        internal UsbDevice(string deviceName, int vendorId, int productId, string serial)
        {
            DeviceName = deviceName;
            VendorId = vendorId;
            ProductId = productId;
            Serial = serial;
        }

        public string DeviceName { get; }

        public int VendorId { get; }

        public int ProductId { get; }

        internal string Serial { get; }

        /// <summary>
        /// Permission starts granted in this stub, whereas on Android HasPermission is usually
        /// false until the user grants it.
        /// </summary>
        internal bool PermissionGranted { get; set; } = true;

        public override string ToString() => $"UsbDevice[{DeviceName}, vendor {VendorId}, product {ProductId}]";
    }

    public sealed class UsbDeviceConnection : Java.Lang.Object
    {
        internal UsbDeviceConnection(string serial)
        {
            Serial = serial;
        }

        public string Serial { get; }

        public void Close() { }
    }

    public sealed class UsbManager : Java.Lang.Object
    {
        public const string ActionUsbDeviceAttached = "android.hardware.usb.action.USB_DEVICE_ATTACHED";
        public const string ActionUsbDeviceDetached = "android.hardware.usb.action.USB_DEVICE_DETACHED";
        public const string ExtraDevice = "device";

        private UsbManager() { }

        internal static UsbManager Instance { get; } = new UsbManager();

        public IDictionary<string, UsbDevice> DeviceList { get; } = new Dictionary<string, UsbDevice>
        {
            ["/dev/bus/usb/001/002"] = new UsbDevice("/dev/bus/usb/001/002", 1027, 24577, "RR1001"),
        };

        public bool HasPermission(UsbDevice device) => device.PermissionGranted;

        /// <summary>Null without permission, as on Android.</summary>
        public UsbDeviceConnection OpenDevice(UsbDevice device) => device.PermissionGranted ? new UsbDeviceConnection(device.Serial) : null;

        /// <summary>The user allows; the answer is broadcast with the pending intent.</summary>
        public void RequestPermission(UsbDevice device, PendingIntent pi)
        {
            // Permission is granted at once with no dialog, unlike Android, which asks the user
            // before broadcasting the answer.
            device.PermissionGranted = true;
            pi.Context.SendBroadcast(pi.Intent.PutExtra(ExtraDevice, device).PutExtra("permission", true));
        }
    }
}
