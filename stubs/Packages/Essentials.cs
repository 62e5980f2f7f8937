// Stands in for Xamarin.Essentials (the members the app calls), whose served package only throws off a device:
// here they act on the stand-in device.
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        /// <summary>
        /// Nothing the app calls needs the activity.
        /// </summary>
        public static void Init(Android.App.Activity activity, Android.OS.Bundle bundle)
        {
        }
    }

    public static class Launcher
    {
        /// <summary>
        /// The device has a browser for web addresses.
        /// </summary>
        public static Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

        /// <summary>
        /// The browser's activity starts; Android logs it.
        /// </summary>
        public static Task OpenAsync(Uri uri)
        {
            Simulated.Phone.WriteLog('I', "ActivityManager", "START android.intent.action.VIEW " + uri);
            return Task.CompletedTask;
        }
    }

    public static class DeviceDisplay
    {
        public static bool KeepScreenOn { get; set; }
    }

    public static class MainThread
    {
        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) => Device.InvokeOnMainThreadAsync(funcTask);
    }

    public static class Vibration
    {
        public static void Vibrate(double duration) => Android.Util.Log.Info("Vibrator", "vibrate " + duration + " ms");
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
    }
}
