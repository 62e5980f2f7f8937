/*
 * Discovers USB-attached readers with one fixed vendor and product id and reports them as
 * transports keyed by their USB serial number. Discovery runs both as a scan of the current device
 * list and through a broadcast receiver for attach, detach and permission-result events, and both
 * paths lead into AddDevice and RemoveDevice under one lock. Android requires per-device
 * permission, so a device without it is asked for it and added only once the grant arrives. A map
 * from device name to serial number records what was added, pending or refused, and connections
 * are opened through the D2xx manager.
 */
namespace ObleMex.Rfid.AsciiProtocol.Transport
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Android.App;
    using Android.Content;
    using Android.Hardware.Usb;
    using Android.OS;
    using Extensions;
    using Com.Ftdi.J2xx;
    using static Com.Ftdi.J2xx.D2xxManager;
    using Platform;
    using Platforms;
    using Transports;

    public class AsciiTransportEnumeratorAndroidUsb : AsciiTransportEnumerator<AsciiTransportAndroidUsb>, IAndroidLifecycle
    {
        /// <summary>
        /// Guards devicePermissionMap and device opening across broadcast callbacks, the
        /// main-looper permission callback and connection requests; Monitor locks are reentrant, so
        /// AddDevice can lock again while OnReceive already holds the lock.
        /// </summary>
        private object synchronizedThis = new object();

        private const string ACTION_USB_PERMISSION = "com.android.example.USB_PERMISSION";
        private const string TAG = "CYNENIAUsbTransportManager";

        private BroadcastReceiverRegisteredAction usbChangeReceiver;
        private UsbManager usbManager;

        /// <summary>
        /// Resolved lazily from the receiver's context; until OnResume supplies one, it stays null
        /// and is looked up again on the next access.
        /// </summary>
        protected UsbManager UsbManager
        {
            get
            {
                if (usbManager == null)
                {
                    usbManager = usbChangeReceiver.Context?.ApplicationContext.GetSystemService(Context.UsbService) as Android.Hardware.Usb.UsbManager;
                }

                return usbManager;
            }
        }

        /// <summary>
        /// Keyed by UsbDevice.DeviceName; the value is an empty string while a permission request
        /// is pending, the serial number once the device is added, or PERMISSION_DENIED_BY_USER
        /// after a refusal. RemoveDevice drops the entry on detach, so a replugged device is asked
        /// again.
        /// </summary>
        private IDictionary<string, string> devicePermissionMap = new Dictionary<string, string>();
        private Func<UsbDevice, Task<IAsciiConnection>> asyncDeviceConnector;

        public AsciiTransportEnumeratorAndroidUsb()
            : base(PhysicalTransport.Usb)
        {
            // Keeping this delegate in a field holds it alive, so the weak reference inside each
            // created transport stays resolvable for as long as this enumerator lives.
            asyncDeviceConnector = ConnectAsync;

            usbChangeReceiver = new BroadcastReceiverRegisteredAction(OnReceive, true);
        }

        public void OnPause()
        {
            SuspendWatching();
        }

        public void OnResume(Context activityContext)
        {
            ResumeWatching();
            usbChangeReceiver.ProvideContext(activityContext);
        }


        /// <summary>
        /// Registers for the app's permission-result action plus attach and detach, unless the
        /// receiver is already registered.
        /// </summary>
        protected override void StartWatching(bool resumed)
        {
            if (!usbChangeReceiver.IsRegistered)
            {
                var filter = new IntentFilter();
                filter.AddAction(ACTION_USB_PERMISSION);
                filter.AddAction(Android.Hardware.Usb.UsbManager.ActionUsbDeviceAttached);
                filter.AddAction(Android.Hardware.Usb.UsbManager.ActionUsbDeviceDetached);
                filter.Priority = 500;
                usbChangeReceiver.Register(filter);
            }
        }

        /// <summary>
        /// Unregisters only on a full stop; a suspend keeps the receiver registered.
        /// </summary>
        protected override bool StopWatching(bool suspended)
        {
            if (!suspended)
            {
                usbChangeReceiver.Unregister();
            }

            return true;
        }

        protected bool DeviceDidAttach { get; private set; } = false;

        /// <summary>
        /// Opens the device just long enough to read its serial string and then closes it; returns
        /// null when the device cannot be opened.
        /// </summary>
        private string GetSerialNumber(UsbDevice device)
        {
            var usbDeviceConnection = UsbManager.OpenDevice(device);
            var serial = usbDeviceConnection?.Serial;
            usbDeviceConnection?.Close();

            return serial;
        }

        protected override async Task EnumerateExisting()
        {
            await Task.Run(() =>
            {
                // A second device reporting the same serial would make Add throw
                // ArgumentException.
                var usbSerialNumberToDeviceMap = new Dictionary<string, UsbDevice>();

                foreach (var device in UsbManager.DeviceList.Values)
                {
                    if (IsCyneniaFtdiDevice(device))
                    {
                        // Devices lacking permission are not listed here; they are added later,
                        // when the permission broadcast or the delayed recheck succeeds.
                        if (!UsbManager.HasPermission(device))
                        {
                            RequestUSBPermission(device, usbChangeReceiver.Context);
                        }
                        else
                        {
                            var serialNumber = GetSerialNumber(device);
                            if (serialNumber != null)
                            {
                                usbSerialNumberToDeviceMap.Add(serialNumber, device);
                            }
                        }
                    }

                    if (State == EnumerationState.Aborted)
                    {
                        break;
                    }
                }

                if (State == EnumerationState.Aborted)
                {
                    return;
                }

                // Ids that are known but no longer present are removed, and new serials are added;
                // for example, found S1,S2 against known S2,S3 removes S3 and adds S1.
                var found = usbSerialNumberToDeviceMap.Keys;
                var known = KnownAvailableIds();

                var added = found.Except(known);
                var removed = known.Except(found);

                foreach (var id in removed)
                {
                    Removed(id);
                    if (State == EnumerationState.Aborted)
                    {
                        return;
                    }
                }

                foreach (var pair in usbSerialNumberToDeviceMap.Where(x => added.Contains(x.Key)))
                {
                    AddDevice(pair.Value, pair.Key);
                    if (State == EnumerationState.Aborted)
                    {
                        break;
                    }
                }
            });
        }

        protected override void Dispose(bool disposing)
        {
            usbChangeReceiver.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// d discards its arguments, so every Log.d call in this class has no effect.
        /// </summary>
        private static class Log
        {
            public static void d(string tag, string message)
            {
            }
        }
        private static D2xxManager ftdiManager;

        /// <summary>
        /// Creates the D2xx manager once per process from the application context and turns off its
        /// own permission requests and USB broadcast registration; this class handles permission
        /// and attach events instead.
        /// </summary>
        public static D2xxManager FtdiManager(Context context)
        {
            if (ftdiManager == null)
            {
                ftdiManager = D2xxManager.GetInstance(context.ApplicationContext);
                ftdiManager.SetRequestPermission(false);
                ftdiManager.SetUsbRegisterBroadcast(false);
                Log.d(TAG, "FTDI Manager created.");
            }

            return ftdiManager;
        }

        private const string PERMISSION_DENIED_BY_USER = "Denied by User";

        /// <summary>
        /// Dispatches one broadcast under the lock: a detach removes a matching device, an attach
        /// adds it or first requests permission, and a permission result adds the device only if it
        /// already has an entry in devicePermissionMap.
        /// </summary>
        private void OnReceive(Context context, Intent intent)
        {
            var action = intent.Action;

            Log.d(TAG, "USB Device Notification: " + action + " (" + this.ToString() + ")");

            lock (synchronizedThis)
            {
                var device = intent.GetParcelableExtra(UsbManager.ExtraDevice) as UsbDevice;

                if (UsbManager.ActionUsbDeviceDetached == action)
                {
                    Log.d(TAG, "USB Device Detached...");

                    if (IsCyneniaFtdiDevice(device))
                    {
                        RemoveDevice(device);
                    }
                }
                else if (UsbManager.ActionUsbDeviceAttached == action)
                {
                    // Set for any attached device, before checking whether it is a reader.
                    DeviceDidAttach = true;
                    Log.d(TAG, "USB Device attached...");

                    if (IsCyneniaFtdiDevice(device))
                    {
                        if (!UsbManager.HasPermission(device))
                        {
                            Log.d(TAG, string.Format("No permission to use device (attached): {0}", device.DeviceName));
                            RequestUSBPermission(device, context);
                            return;
                        }

                        Log.d(TAG, "Attached device is FTDI");
                        var serialNumber = GetSerialNumber(device);
                        if (serialNumber != null)
                        {
                            AddDevice(device, serialNumber);
                        }
                        else
                        {
                            Log.d(TAG, "Unable to get device serial number for: " + device.ToString());
                        }
                    }
                }
                else if (ACTION_USB_PERMISSION == action)
                {
                    // The system puts the user's answer in the boolean "permission" extra; a
                    // missing extra counts as denied.
                    var permission = intent.GetBooleanExtra("permission", false);

                    if (permission)
                    {
                        Log.d(TAG, "Permission GRANTED for device: " + device.DeviceName);
                        if (IsCyneniaFtdiDevice(device))
                        {
                            // An entry means this class has already dealt with the device,
                            // normally through RequestUSBPermission; a grant for an unknown device
                            // is ignored, and a null serial is still rejected in AddDevice.
                            if (devicePermissionMap.ContainsKey(device.DeviceName))
                            {
                                Log.d(TAG, "APP REQUESTED");
                                AddDevice(device, GetSerialNumber(device));
                            }
                            else
                            {
                                Log.d(TAG, "(OS) requested? Or device went away before response");
                            }
                        }
                    }
                    else
                    {
                        Log.d(TAG, "Permission denied for device: " + device.DeviceName);
                        // Causes us to ignore this device in the future
                        devicePermissionMap[device.DeviceName] = PERMISSION_DENIED_BY_USER;
                    }
                }
            }
        }

        /// <summary>
        /// Records the serial under the device name, overwriting a pending or denied marker, and
        /// reports a new transport that carries the shared connector; null or empty serials are
        /// dropped.
        /// </summary>
        private void AddDevice(UsbDevice device, string serialNumber)
        {
            if (string.IsNullOrEmpty(serialNumber))
            {
                Log.d(TAG, "Unable to add device: " + device.DeviceName + " Serial number missing!");
                return;
            }

            lock (synchronizedThis)
            {
                Log.d(TAG, "Checking device: " + device.DeviceName);

                if (devicePermissionMap.ContainsKey(device.DeviceName))
                {
                    devicePermissionMap[device.DeviceName] = serialNumber;
                }
                else
                {
                    devicePermissionMap.Add(device.DeviceName, serialNumber);
                }

                var added = new AsciiTransportAndroidUsb(device, serialNumber, asyncDeviceConnector);
                Added(added);
            }
        }

        /// <summary>
        /// Looks up the serial stored when the device was added, reports its removal and then
        /// forgets the device name; devices never seen are ignored, and exceptions from Removed are
        /// swallowed.
        /// </summary>
        private void RemoveDevice(UsbDevice device)
        {
            if (devicePermissionMap.ContainsKey(device.DeviceName))
            {
                try
                {
                    var serialNumber = devicePermissionMap[device.DeviceName];
                    Removed(serialNumber);

                    devicePermissionMap.Remove(device.DeviceName);
                }
                catch (Exception)
                {
                }
            }
        }

        // Work-around for g/android-platform/issues/151346
        private void RequestUSBPermission(UsbDevice device, Context context)
        {
            // The check runs on the main looper 200 ms later. If permission has arrived in the
            // meantime, the device is added directly; otherwise a single request is made per
            // device name, and the empty placeholder marks it pending so that repeated attach
            // events or scans do not ask again, while a refusal keeps the device skipped.
            new Handler(Looper.MainLooper).PostDelayed(() =>
            {
                lock (synchronizedThis)
                {
                    if (UsbManager.HasPermission(device))
                    {
                        Log.d(TAG, string.Format("Permission now granted - NO request needed"));
                        if (IsCyneniaFtdiDevice(device))
                        {
                            Log.d(TAG, "Device: " + device.DeviceName);
                            AddDevice(device, GetSerialNumber(device));
                        }
                    }
                    else
                    {
                        if (!devicePermissionMap.ContainsKey(device.DeviceName))
                        {
                            devicePermissionMap.Add(device.DeviceName, string.Empty);

                            Log.d(TAG, string.Format("No permission to use device - Requesting..."));
                            // Mutable, as the system adds the device and the answer to the intent.
                            PendingIntent mPermissionIntent = PendingIntent.GetBroadcast(context, 0, new Intent(ACTION_USB_PERMISSION), PendingIntentFlags.Mutable);
                            UsbManager.RequestPermission(device, mPermissionIntent);
                        }
                    }
                }
            }, 200);
        }

        private async Task<IAsciiConnection> ConnectAsync(UsbDevice usbDevice)
        {
            // Task.Delay(0) is already complete, so this await does not yield, and the rest runs
            // synchronously on the caller's thread.
            await Task.Delay(0);

            lock (synchronizedThis)
            {
                var appContext = usbChangeReceiver.Context.ApplicationContext;
                var ftdiManager = FtdiManager(appContext);

                // The device info list is rebuilt before opening, and the opened D2xx device is
                // wrapped as the connection; this needs a context from OnResume.
                ftdiManager.CreateDeviceInfoList(appContext);

                var driverParameters = new D2xxManager.DriverParameters();
                var ftdiDevice = ftdiManager.OpenByUsbDevice(appContext, usbDevice, driverParameters);

                return new BinarySerialTransportAndroidUsb(ftdiDevice);
            }
        }

        public static bool IsCyneniaFtdiDevice(UsbDevice device)
        {
            // A null device never matches; both ids must equal the fixed values.
            return device != null && device.VendorId == 1027 && device.ProductId == 24577;
        }
    }
}
