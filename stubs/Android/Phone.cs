// Stand-in for the phone around the app: the settings the host and tests give it (data folder, UI thread,
// permission answers, manifest path, log) and what a user does to it (launch the app, back, up, plug the USB reader in
// again) or another app does (a broadcast).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Hardware.Usb;

namespace Simulated
{
    public static class Phone
    {
        private static string dataRoot;
        private static SynchronizationContext mainThread;
        private static readonly HashSet<string> granted = new HashSet<string>();
        private static readonly Dictionary<string, int> denials = new Dictionary<string, int>();
        internal static readonly List<Activity> Activities = new List<Activity>();

        /// <summary>The app's data folder (files, preferences, external storage). Defaults to ~/.android-standin.</summary>
        public static string DataRoot
        {
            get => dataRoot ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".android-standin");
            set => dataRoot = value;
        }

        /// <summary>The app's AndroidManifest.xml (package, versionName, versionCode). Defaults to the one next to the app.</summary>
        public static string ManifestPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml");

        /// <summary>The UI thread: Android's main looper. Defaults to a <see cref="UiThread"/> of its own.</summary>
        public static SynchronizationContext MainThread
        {
            get => LazyInitializer.EnsureInitialized(ref mainThread, () => new UiThread());
            set => mainThread = value;
        }

        /// <summary>Where logcat lines go.</summary>
        public static TextWriter Log { get; set; } = Console.Out;

        /// <summary>The user's answer when the app asks for a runtime permission.</summary>
        public static bool GrantWhenAsked { get; set; } = true;

        /// <summary>The activity in front, or null when the app is not showing.</summary>
        public static Activity CurrentActivity { get { lock (Activities) { return Activities.LastOrDefault(); } } }

        /// <summary>Closes the app and forgets what the user granted and which receivers were registered.</summary>
        public static void Reset()
        {
            MainThread.Send(_ =>
            {
                while (CurrentActivity != null)
                {
                    Finish(CurrentActivity);
                }
            }, null);
            lock (granted) { granted.Clear(); denials.Clear(); }
            lock (Android.Content.Context.Receivers) { Android.Content.Context.Receivers.Clear(); }
        }

        /// <summary>Starts the app as the launcher does: its MainLauncher activity, on the UI thread.</summary>
        public static void Launch(Assembly app)
        {
            var launcher = app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            Post(() => Start(launcher));
        }

        /// <summary>The hardware back key.</summary>
        public static void PressBack() => Post(() => CurrentActivity?.OnBackPressed());

        /// <summary>The back arrow of the toolbar.</summary>
        public static void PressUp() => Post(() => CurrentActivity?.OnOptionsItemSelected(new HomeItem()));

        /// <summary>Unplugs the USB reader and plugs it in again: Android names the device anew, and the app has no
        /// permission for it until it asks and the user allows.</summary>
        public static void ReplugUsbReader()
        {
            var devices = UsbManager.Instance.DeviceList;
            var old = devices.Values.Single();
            devices.Remove(old.DeviceName);
            Application.Context.SendBroadcast(new Intent(UsbManager.ActionUsbDeviceDetached).PutExtra(UsbManager.ExtraDevice, old));
            var number = int.Parse(old.DeviceName.Substring(old.DeviceName.LastIndexOf('/') + 1)) + 1;
            var device = new UsbDevice(old.DeviceName.Remove(old.DeviceName.LastIndexOf('/') + 1) + number.ToString("000"), old.VendorId, old.ProductId, old.Serial) { PermissionGranted = false };
            devices.Add(device.DeviceName, device);
            Application.Context.SendBroadcast(new Intent(UsbManager.ActionUsbDeviceAttached).PutExtra(UsbManager.ExtraDevice, device));
        }

        /// <summary>Another app or the adb shell, holding these permissions, broadcasts the intent.</summary>
        public static void Broadcast(Android.Content.Intent intent, params string[] senderPermissions) =>
            Android.App.Application.Context.Broadcast(intent, false, senderPermissions);

        internal static void Post(Action action) => MainThread.Post(_ => action(), null);

        public static void WriteLog(char level, string tag, string message)
        {
            lock (Log)
            {
                Log.WriteLine("{0}/{1}: {2}", level, tag, message);
            }
        }

        internal static void Start(Type type)
        {
            var previous = CurrentActivity;
            previous?.OnPause();
            var activity = (Activity)Activator.CreateInstance(type);
            lock (Activities) { Activities.Add(activity); }
            activity.OnCreate(null);
            activity.OnResume();
            if (previous != null && (previous.IsFinishing || previous.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true))
            {
                Finish(previous);
            }
        }

        internal static void Finish(Activity activity)
        {
            bool wasFront = activity == CurrentActivity;
            lock (Activities)
            {
                if (!Activities.Contains(activity))
                {
                    return;
                }
            }
            if (wasFront)
            {
                activity.OnPause();
            }
            lock (Activities) { Activities.Remove(activity); }
            activity.OnDestroy();
            if (wasFront)
            {
                CurrentActivity?.OnResume();
            }
        }

        internal static Permission Check(string permission)
        {
            lock (granted) { return granted.Contains(permission) ? Permission.Granted : Permission.Denied; }
        }

        /// <summary>Asks the user; a second refusal counts as "don't ask again", after which Android answers alone.</summary>
        internal static Permission Ask(string permission)
        {
            lock (granted)
            {
                denials.TryGetValue(permission, out int refused);
                if (!granted.Contains(permission) && refused < 2)
                {
                    if (GrantWhenAsked)
                    {
                        granted.Add(permission);
                    }
                    else
                    {
                        denials[permission] = refused + 1;
                    }
                }
                return granted.Contains(permission) ? Permission.Granted : Permission.Denied;
            }
        }

        internal static bool ShowRationale(string permission)
        {
            lock (granted) { return !granted.Contains(permission) && denials.TryGetValue(permission, out int n) && n == 1; }
        }

        private sealed class HomeItem : Android.Views.IMenuItem
        {
            public int ItemId => Android.Resource.Id.Home;
        }
    }

    /// <summary>A UI thread with its own queue: posted work runs there in order.</summary>
    public sealed class UiThread : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback, object)> queue = new BlockingCollection<(SendOrPostCallback, object)>();
        private readonly Thread thread;

        public UiThread()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public override void Post(SendOrPostCallback d, object state) => queue.Add((d, state));

        /// <summary>Runs the work on the UI thread and waits for it; its exception is thrown here.</summary>
        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == thread)
            {
                d(state);
                return;
            }
            System.Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(_ =>
                {
                    try { d(state); }
                    catch (System.Exception e) { error = e; }
                    finally { done.Set(); }
                }, null);
                done.Wait();
            }
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        private void Run()
        {
            SetSynchronizationContext(this);
            foreach (var (d, state) in queue.GetConsumingEnumerable())
            {
                try
                {
                    d(state);
                }
                catch (System.Exception e)
                {
                    Phone.WriteLog('E', "AndroidRuntime", "FATAL EXCEPTION: main " + e);
                }
            }
        }
    }
}
