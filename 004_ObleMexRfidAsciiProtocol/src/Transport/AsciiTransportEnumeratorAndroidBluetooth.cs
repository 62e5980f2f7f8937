/*
 * Tracks which Bluetooth readers are bonded with the phone and reports them as transports to the
 * base enumerator. A first scan compares the adapter's bonded devices with the ids already known,
 * and after that a broadcast receiver reports pairing and unpairing as they happen. The activity
 * lifecycle drives this: OnResume supplies the context the receiver registers with, and OnPause
 * suspends watching.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Android.Bluetooth;
using Android.Content;
using ObleMex.Rfid.AsciiProtocol.Extensions;
using ObleMex.Rfid.AsciiProtocol.Platforms;
using ObleMex.Rfid.AsciiProtocol.Transports;

namespace ObleMex.Rfid.AsciiProtocol.Transport
{
    using Platform;

    public class AsciiTransportEnumeratorAndroidBluetooth : AsciiTransportEnumerator<AsciiTransportAndroidBluetooth>, IAndroidLifecycle
    {
        private BroadcastReceiverRegisteredAction bluetoothChangeReceiver;

        public AsciiTransportEnumeratorAndroidBluetooth()
            : base(PhysicalTransport.Bluetooth)
        {
            bluetoothChangeReceiver = new BroadcastReceiverRegisteredAction(BluetoothBondStateChanged);
            CanShowAddNew = true;
        }


        /// <summary>
        /// Opens the system Bluetooth settings so the user can pair a reader; it uses the
        /// receiver's context, so OnResume must have run first.
        /// </summary>
        public override void ShowAddNew()
        {
            Intent intent = new Intent();
            intent.SetAction(global::Android.Provider.Settings.ActionBluetoothSettings);
            // Required to allow the kernel to restart the app without us assigning the required subtask stack state for this intent
            intent.SetFlags(ActivityFlags.NewTask);

            bluetoothChangeReceiver.Context.StartActivity(intent);
        }

        public void OnPause()
        {
            SuspendWatching();
        }

        public void OnResume(Context context)
        {
            bluetoothChangeReceiver.ProvideContext(context);
            ResumeWatching();
        }


        /// <summary>
        /// Registers for bond-state changes only on a fresh start; a resume after suspension relies
        /// on the registration that StopWatching kept.
        /// </summary>
        protected override void StartWatching(bool resumed)
        {
            if (!resumed)
            {
                var filter = new IntentFilter();
                filter.AddAction(BluetoothDevice.ActionBondStateChanged);
                filter.Priority = 500;
                bluetoothChangeReceiver.Register(filter);
            }
        }

        /// <summary>
        /// Unregisters only on a full stop, so a suspend leaves the receiver in place for the
        /// following resume.
        /// </summary>
        protected override bool StopWatching(bool suspended)
        {
            if (!suspended)
            {
                bluetoothChangeReceiver.Unregister();
            }

            return true;
        }

        #region IDisposable Support

        protected override void Dispose(bool disposing)
        {
            bluetoothChangeReceiver.Dispose();
            base.Dispose(disposing);
        }

        #endregion

        /// <summary>
        /// Only two transitions count: finishing a pairing (bonding to bonded) adds the device, and
        /// losing a bond (bonded to none) removes it by address. A missing extra reads as
        /// int.MinValue, which matches no bond state, so such broadcasts are ignored.
        /// </summary>
        private void BluetoothBondStateChanged(Context context, Intent intent)
        {
            var action = intent.Action;

            var device = intent.GetParcelableExtra(BluetoothDevice.ExtraDevice) as BluetoothDevice;
            var prevBondState = (Bond)intent.GetIntExtra(BluetoothDevice.ExtraPreviousBondState, int.MinValue);
            var newBondState = (Bond)intent.GetIntExtra(BluetoothDevice.ExtraBondState, int.MinValue);

            if (newBondState == Bond.Bonded && prevBondState == Bond.Bonding)
            {
                Added(new AsciiTransportAndroidBluetooth(device));

                return;
            }

            if (newBondState == Bond.None && prevBondState == Bond.Bonded)
            {
                Removed(device.Address);
            }
        }

        protected override async Task EnumerateExisting()
        {
            try
            {
                await Task.Run(() =>
                {
                    var bondedDevices = BluetoothAdapter.DefaultAdapter.BondedDevices;
                    var bondedDeviceIds = bondedDevices.Select(x => x.Address).ToList();

                    var knownIds = KnownAvailableIds();

                    // Set difference in both directions: with bonded A,B and known B,C, C is
                    // removed and A is added, while B is left as is.
                    var added = bondedDeviceIds.Except(knownIds);
                    var removed = knownIds.Except(bondedDeviceIds);

                    // Removals run before additions, and after each report the loop stops if the
                    // enumeration was aborted.
                    foreach (var id in removed)
                    {
                        Removed(id);
                        if (State == EnumerationState.Aborted)
                        {
                            return;
                        }
                    }

                    foreach (var device in bondedDevices.Where(x => added.Contains(x.Address)))
                    {
                        Added(new AsciiTransportAndroidBluetooth(device));

                        if (State == EnumerationState.Aborted)
                        {
                            return;
                        }
                    }
                });
            }
            catch (Java.Lang.SecurityException e)
            {
                // A missing Bluetooth permission surfaces as a Java SecurityException, which is
                // rethrown as InvalidOperationException with the cause attached; any other
                // exception propagates unchanged.
                throw new InvalidOperationException("Bluetooth Permissions required - Ensure that there is a '<uses-permission android:name=\"android.permission.BLUETOOTH\" /> in the AndroidManifest.xml", e);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
