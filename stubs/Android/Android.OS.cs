// Stand-in for Android.OS, Android.Provider, Android.Util, Android.Preferences, Android.Runtime, Android.Views,
// Android.Manifest and Android.Resource of Mono.Android: what 002 and 004 call, on the simulated phone.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Android.Content;
using Simulated;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string Camera = "android.permission.CAMERA";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
            public const string BluetoothConnect = "android.permission.BLUETOOTH_CONNECT";
            public const string BluetoothScan = "android.permission.BLUETOOTH_SCAN";
        }
    }

    public sealed class Resource
    {
        public sealed class Id
        {
            /// <summary>The toolbar's back arrow.</summary>
            public const int Home = 16908332;
        }
    }
}

namespace Android.Views
{
    public interface IMenuItem
    {
        int ItemId { get; }
    }
}

namespace Android.OS
{
    /// <summary>An object an intent can carry as an extra.</summary>
    public interface IParcelable
    {
    }

    public sealed class Bundle : Java.Lang.Object, IParcelable
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void PutBoolean(string key, bool value) => values[key] = value;

        public void PutString(string key, string value) => values[key] = value;
    }

    public enum BuildVersionCodes
    {
        M = 23,
        OMr1 = 27,
        R = 30,
        S = 31,
    }

    public static class Build
    {
        public static string Model { get; set; } = "Simulated Handheld";

        /// <summary>Android 8 and later answer "unknown" to apps.</summary>
        public static string Serial { get; set; } = "unknown";

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.R;
        }
    }

    public sealed class Process
    {
        public static int MyPid() => System.Diagnostics.Process.GetCurrentProcess().Id;

        public static void KillProcess(int pid)
        {
            Phone.WriteLog('I', "Process", "Sending signal. PID: " + pid + " SIG: 9");
            System.Diagnostics.Process.GetProcessById(pid).Kill();
        }
    }

    public class Environment
    {
        /// <summary>The shared storage, under <see cref="Phone.DataRoot"/>.</summary>
        public static Java.IO.File ExternalStorageDirectory => Context.Folder("sdcard");
    }

    public class Looper
    {
        public static Looper MainLooper { get; } = new Looper();
    }

    public class Handler
    {
        public Handler(Looper looper) { }

        /// <summary>Runs the action on the UI thread after the delay.</summary>
        public bool PostDelayed(Action action, long delayMillis)
        {
            // The looper given to the constructor is ignored in this stub: every delayed action
            // goes to Phone's UI thread, whereas Android runs it on the handler's own looper.
            Task.Delay(TimeSpan.FromMilliseconds(delayMillis)).ContinueWith(_ => Phone.Post(action));
            // Always true in this stub; Android returns false when the message cannot be queued,
            // usually because the looper is quitting.
            return true;
        }
    }
}

namespace Android.Provider
{
    public sealed class Settings
    {
        public const string ActionApplicationDetailsSettings = "android.settings.APPLICATION_DETAILS_SETTINGS";
        public const string ActionBluetoothSettings = "android.settings.BLUETOOTH_SETTINGS";

        public class Secure
        {
            public const string AndroidId = "android_id";

            /// <summary>The Android id: 16 hex digits made once for this phone and kept in its data folder.</summary>
            public static string GetString(ContentResolver resolver, string name)
            {
                // Any name but android_id gives null in this stub, unlike Android, which also
                // answers the other secure settings.
                if (name != AndroidId)
                {
                    return null;
                }
                var path = Path.Combine(Context.Folder("settings").AbsolutePath, AndroidId);
                lock (typeof(Secure))
                {
                    if (!File.Exists(path))
                    {
                        File.WriteAllText(path, Guid.NewGuid().ToString("N").Substring(0, 16));
                    }
                    return File.ReadAllText(path);
                }
            }
        }
    }
}

namespace Android.Util
{
    /// <summary>Logcat: each line goes to <see cref="Phone.Log"/> as "level/tag: message".</summary>
    public sealed class Log
    {
        public static int Debug(string tag, string msg) => Write('D', tag, msg);

        public static int Info(string tag, string msg) => Write('I', tag, msg);

        public static int Error(string tag, string msg) => Write('E', tag, msg);

        public static int Error(string tag, string format, params object[] args) => Write('E', tag, string.Format(format, args));

        private static int Write(char level, string tag, string msg)
        {
            Phone.WriteLog(level, tag, msg);
            // This stub returns the message's length, while Android returns the number of bytes
            // written, which also counts the tag and the level.
            return msg.Length;
        }
    }

    public class DisplayMetrics
    {
        public int WidthPixels { get; set; }
        public int HeightPixels { get; set; }
        public float Density { get; set; }
    }
}

namespace Android.Preferences
{
    public sealed class PreferenceManager
    {
        /// <summary>The app's default preferences, in shared_prefs under <see cref="Phone.DataRoot"/>.</summary>
        public static ISharedPreferences GetDefaultSharedPreferences(Context context) =>
            new SharedPreferences(Path.Combine(Context.Folder("shared_prefs").AbsolutePath, "default_preferences.xml"));
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        /// <summary>Resource ids here are the constants compiled into the app; there is nothing to update.</summary>
        public static void UpdateIdValues()
        {
        }
    }
}
