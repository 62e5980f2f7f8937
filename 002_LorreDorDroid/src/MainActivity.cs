/*
 * Acts as the Android host for the Forms app. OnCreate registers the platform services with
 * DependencyService, creates the EMDK wrapper and wires the scan receiver to publish BARCODE
 * messages, and only then loads App. The scan receiver is registered in OnResume and unregistered
 * in OnPause, so scans are delivered only while the activity is in the foreground;
 * ReaderConnectionManager, when one exists, is resumed and paused at the same points. The static
 * members let shared code reach the current activity to check permissions and open the app's
 * settings, using the permission answers saved as preferences keyed by permission name.
 */
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Hardware.Usb;
using Android.OS;
using Android.Provider;
using Android.Views;
using LorreDor.Communication.Interfaces;
using LorreDor.Data;
using LorreDor.Helpers;
using LorreDor.Lang;
using LorreDor.Model.Enums;
using ObleMex.Rfid.AsciiProtocol.Extensions;
using Xamarin.Forms;

namespace LorreDor.Droid {
    /// <summary>
    /// Hosts the Forms app: registers the platform services, forwards DataWedge scans and the
    /// toolbar's back arrow as messages, and the pause and resume to the RFID enumerators.
    /// </summary>
    [Activity(Label = "LorreDor", Theme = "@style/MainTheme", ScreenOrientation = ScreenOrientation.Portrait,
        ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize)]
    [IntentFilter(new[] { UsbManager.ActionUsbDeviceAttached })]
    [MetaData(UsbManager.ActionUsbDeviceAttached, Resource = "@xml/device_filter")]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity {

        // Request codes for permission requests; OnRequestPermissionsResult saves every answer
        // whatever code it came with.
        public const int RequestCameraId = 1;
        public const int RequestStorageId = 2;
        public const int RequestBluetoothConnectId = 3;

        public static readonly string[] PermissionsGroupCamera = { Manifest.Permission.Camera };
        public static readonly string[] PermissionsGroupStorage = { Manifest.Permission.ReadExternalStorage, Manifest.Permission.WriteExternalStorage };
        public static readonly string[] PermissionsGroupBluetoothConnect = { Manifest.Permission.BluetoothConnect, Manifest.Permission.BluetoothScan };

        // Set in OnCreate; the static helpers below dereference it, so they must not run before
        // OnCreate.
        public static Activity CurrentActivity { get; private set; }

        // One instance for the activity's lifetime: UnregisterReceiver in OnPause has to get the
        // same object registered in OnResume.
        private readonly ScanReceiver scanReceiver = new ScanReceiver();
        private EMDKWrapper emdkWrapper;

        protected override void OnCreate(Bundle savedInstanceState) {
            base.OnCreate(savedInstanceState);
            CurrentActivity = this;

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            Forms.Init(this, savedInstanceState);

            // Before new App(): its loggers, database and reader take these in their constructors.
            DependencyService.Register<IDeviceLog, AndroidLog>();
            DependencyService.Register<ISaveAndLoad, SaveAndLoad>();
            DependencyService.Register<ISQLite, SQLiteAndroid>();
            DependencyService.Register<IDeviceInfo, DeviceInfo>();
            DependencyService.Register<ISound, Sound>();
            DependencyService.Register<IImageResizer, ImageResizer>();
            DependencyService.Register<ILocalize, Localize>();
            DependencyService.Register<IAzureStorage, AzureStorage>();

            emdkWrapper = new EMDKWrapper(this);
            // Subscribed once here; App.Instance is read when a scan arrives, not when the handler
            // is added.
            scanReceiver.scanDataReceived += (sender, scan) => MessagingCenter.Send(App.Instance, TopicEnum.BARCODE.ToString(), scan);

            LoadApplication(new App());
        }

        protected override void OnResume() {
            base.OnResume();
            // The receiver only gets broadcasts that match both this action and this category.
            var filter = new IntentFilter(ScanReceiver.IntentAction);
            filter.AddCategory(ScanReceiver.IntentCategory);
            RegisterReceiver(scanReceiver, filter);
            // Current may be null, in which case only the barcode receiver is managed here.
            ReaderConnectionManager.Current?.OnResume(this);
        }

        protected override void OnPause() {
            // Pause undoes resume in reverse order, with base.OnPause last.
            ReaderConnectionManager.Current?.OnPause();
            UnregisterReceiver(scanReceiver);
            base.OnPause();
        }

        public override bool OnOptionsItemSelected(IMenuItem item) {
            if (item.ItemId == global::Android.Resource.Id.Home) {
                // The topic string itself is the sender, so subscribers must use string as their
                // sender type to receive it; base handling still runs afterwards.
                MessagingCenter.Send(TopicEnum.NAVIGATION_BACK.ToString(), TopicEnum.NAVIGATION_BACK.ToString());
            }
            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Every answer is kept, so a later refusal without the rationale tells "don't ask again"
        /// from "never asked".
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) {
            var saveAndLoad = DependencyService.Get<ISaveAndLoad>();
            // Android returns permissions and results as parallel arrays; each is stored under the
            // permission's name as the enum text, such as "Granted" or "Denied".
            for (int i = 0; i < permissions.Length; i++) {
                saveAndLoad.SavePreferenceValue(permissions[i], grantResults[i].ToString());
            }
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        public static bool IsNeverAskedSelected(string permission) {
            // Example: never asked gives no preference, so false; refused with the rationale still
            // offered gives false; refused with no rationale and a stored answer gives true.
            return DependencyService.Get<ISaveAndLoad>().GetPreferenceValue(permission) != null
                && CurrentActivity.CheckSelfPermission(permission) != Permission.Granted
                && !CurrentActivity.ShouldShowRequestPermissionRationale(permission);
        }

        public static void OpenApplicationSettings() {
            var intent = new Intent(Settings.ActionApplicationDetailsSettings);
            // Started from CurrentActivity with NewTask set, so the settings screen opens in a
            // task of its own.
            intent.SetFlags(ActivityFlags.NewTask);
            CurrentActivity.StartActivity(intent);
        }
    }
}
