/*
 * Supplies device and app facts and Android runtime permission handling behind IDeviceInfo.
 * Version, ID, model and screen queries read from the package manager, Build and system display
 * metrics. Permission checks, requests and never-ask queries go through the static
 * MainActivity.CurrentActivity and MainActivity helpers, so that activity must be set first.
 * Requests only start the system dialog; the outcome arrives later in the activity's permission
 * result callback under the matching request code.
 */
using Android;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Provider;
using AndroidX.Core.Content.PM;
using LorreDor;
using LorreDor.Droid;
using LorreDor.Helpers;
using LorreDor.Model.Custom;

namespace LorreDor.Droid
{
    class DeviceInfo : IDeviceInfo
    {
        public void CloseApp()
        {
            // Kills this process at once, so no further lifecycle callbacks run.
            Process.KillProcess(Process.MyPid());
        }

        public AppVersion GetAppVersion()
        {
            var result = new AppVersion();
            var context = Android.App.Application.Context;
            var pm = context.PackageManager;
            // GetLongVersionCode returns a long, which the cast narrows to int.
            var versionCode = (int)PackageInfoCompat.GetLongVersionCode(context.PackageManager.GetPackageInfo(context.PackageName, 0));

            result.VersionName = pm.GetPackageInfo(context.PackageName, 0).VersionName;
            result.VersionCode = versionCode;
            return result;
        }

        public string GetDeviceId()
        {
            // From Android 8.1 (API 27) on, the ANDROID_ID secure setting is used; older versions
            // return Build.Serial.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.OMr1)
            {
                return Settings.Secure.GetString(Android.App.Application.Context.ContentResolver, Settings.Secure.AndroidId);
            }
            else
            {
                return Build.Serial;
            }
        }

        public ScreenResolution GetScreenResolution()
        {
            // System resources report the whole display in pixels; Density is the scale factor
            // against a 160 dpi baseline, e.g. 2.0 on a 320 dpi screen.
            return new ScreenResolution
            {
                Width = Android.Content.Res.Resources.System.DisplayMetrics.WidthPixels,
                Height = Android.Content.Res.Resources.System.DisplayMetrics.HeightPixels,
                Density = Android.Content.Res.Resources.System.DisplayMetrics.Density
            };
        }

        public bool IsCameraPermissionGiven()
        {
            bool result = true;

            // Before Android 6.0 (API 23) permissions are granted at install time, so the default
            // true stands.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                result = MainActivity.CurrentActivity.CheckSelfPermission(Manifest.Permission.Camera) == Permission.Granted;
            }

            return result;
        }

        public bool IsStoragePermissionGiven()
        {
            bool result = true;

            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                result = MainActivity.CurrentActivity.CheckSelfPermission(Manifest.Permission.WriteExternalStorage) == Permission.Granted;
            }

            return result;
        }

        public bool IsBluetoothConnectPermissionGiven()
        {
            bool result = true;

            // BLUETOOTH_CONNECT exists only from Android 12 (API 31), so earlier versions report
            // it as given.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.S)
            {
                result = MainActivity.CurrentActivity.CheckSelfPermission(Manifest.Permission.BluetoothConnect) == Permission.Granted;
            }

            return result;
        }

        public void RequestCameraPermissions()
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                // The request code lets the activity's result callback tell which permission group
                // was answered.
                MainActivity.CurrentActivity.RequestPermissions(MainActivity.PermissionsGroupCamera,
                                                                MainActivity.RequestCameraId);
            }
        }

        public void RequestStoragePermissions()
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                MainActivity.CurrentActivity.RequestPermissions(MainActivity.PermissionsGroupStorage,                                                                MainActivity.RequestStorageId);
            }
        }

        public void RequestBluetoothPermissions()
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                MainActivity.CurrentActivity.RequestPermissions(MainActivity.PermissionsGroupBluetoothConnect,
                                                                MainActivity.RequestBluetoothConnectId);
            }
        }

        public bool IsStoragePermissionRejected()
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                return MainActivity.IsNeverAskedSelected(Manifest.Permission.WriteExternalStorage);
            }

            // Below API 23 there is no runtime prompt to refuse, so false is returned.
            return false;
        }

        /// <summary>
        /// Open application settings
        /// </summary>
        /// <returns>Always true</returns>
        public bool OpenApplicationSettings()
        {
            MainActivity.OpenApplicationSettings();
            return true;
        }

        public bool IsCameraPermissionRejected()
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                return MainActivity.IsNeverAskedSelected(Manifest.Permission.Camera);
            }

            return false;
        }

        public bool IsBluetoothConnectPermissionRejected()
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                return MainActivity.IsNeverAskedSelected(Manifest.Permission.BluetoothConnect);
            }

            return false;
        }

        public string GetDeviceModel()
        {
            return Build.Model;
        }

        public string GetOSVersion()
        {
            // Formatting the BuildVersionCodes enum yields its member name where one is defined
            // for the SDK level, otherwise the bare number.
            return string.Format("{0}", Build.VERSION.SdkInt);
        }
    }
}
