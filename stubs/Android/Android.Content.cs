// Stand-in for Android.Content of Mono.Android: the context (files folder, system services, permissions,
// activities, broadcast receivers), intents, shared preferences kept in a file, and the package manager
// reading the app's AndroidManifest.xml (Simulated.Phone.ManifestPath).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content.PM;
using Android.OS;
using Simulated;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string UsbService = "usb";

        internal static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> Receivers = new List<(BroadcastReceiver, IntentFilter, Context)>();

        public Context ApplicationContext => Android.App.Application.Context;

        public PackageManager PackageManager { get; } = new PackageManager();

        public string PackageName => PackageManager.OwnPackage;

        public ContentResolver ContentResolver { get; } = new ContentResolver();

        /// <summary>
        /// Any name but UsbService gives null in this stub, while Android also returns its other
        /// system services for their names.
        /// </summary>
        public Java.Lang.Object GetSystemService(string name) => name == UsbService ? Android.Hardware.Usb.UsbManager.Instance : null;

        public Permission CheckSelfPermission(string permission) => Phone.Check(permission);

        /// <summary>Starts one of the app's activities, after the running callback returns.</summary>
        public void StartActivity(Type type) => Phone.Post(() => Phone.Start(type));

        /// <summary>Intents for other apps (system settings) have nobody to open them here: they are logged.</summary>
        public void StartActivity(Intent intent) => Phone.WriteLog('I', "ActivityManager", "START " + intent.Action);

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (Receivers) { Receivers.Add((receiver, filter, this)); }
            // Always null in this stub; Android returns the last sticky broadcast that matches the
            // filter, if there is one.
            return null;
        }

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (Receivers)
            {
                // The context is not checked in this stub, so a receiver registered through one
                // context is removed through any other, whereas Android throws unless the context
                // it was registered with unregisters it.
                if (Receivers.RemoveAll(r => r.Receiver == receiver) == 0)
                {
                    throw new ArgumentException("Receiver not registered: " + receiver);
                }
            }
        }

        /// <summary>Delivers the intent on the UI thread to the registered receivers whose filter matches, by priority, then to
        /// the receivers the manifest attributes declare.</summary>
        public void SendBroadcast(Intent intent) => Broadcast(intent, true);

        /// <summary>As <see cref="SendBroadcast"/>; a broadcast from another sender reaches only the manifest receivers that
        /// are exported and require no permission or one that the sender holds.</summary>
        internal void Broadcast(Intent intent, bool ownApp, params string[] senderPermissions)
        {
            Phone.Post(() =>
            {
                List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> targets;
                lock (Receivers) { targets = Receivers.Where(r => r.Filter.Matches(intent)).OrderByDescending(r => r.Filter.Priority).ToList(); }
                foreach (var target in targets)
                {
                    target.Receiver.OnReceive(target.Context, intent);
                }
                foreach (var type in PackageManager.ManifestReceivers(intent).Where(t =>
                    ownApp || t.GetCustomAttribute<BroadcastReceiverAttribute>() is var declared && declared.Exported &&
                    (declared.Permission == null || senderPermissions.Contains(declared.Permission))))
                {
                    ((BroadcastReceiver)Activator.CreateInstance(type)).OnReceive(ApplicationContext, intent);
                }
            });
        }

        internal static Java.IO.File Folder(string name)
        {
            var folder = new Java.IO.File(Path.Combine(Phone.DataRoot, name));
            folder.Mkdirs();
            return folder;
        }
    }

    public class ContentResolver : Java.Lang.Object
    {
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; } = true;
        public bool Exported { get; set; }
        public string Permission { get; set; }
    }

    [Flags]
    public enum ActivityFlags
    {
        NewTask = 0x10000000,
    }

    public class Intent : Java.Lang.Object
    {
        private readonly Dictionary<string, object> extras = new Dictionary<string, object>();
        private readonly List<string> categories = new List<string>();

        public Intent() { }

        public Intent(string action)
        {
            Action = action;
        }

        public string Action { get; private set; }

        public ActivityFlags Flags { get; private set; }

        public string Package { get; private set; }

        public ICollection<string> Categories => categories;

        public Intent SetAction(string action) { Action = action; return this; }

        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }

        public Intent SetPackage(string packageName) { Package = packageName; return this; }

        public Intent AddCategory(string category) { categories.Add(category); return this; }

        public Intent PutExtra(string name, string value) => Put(name, value);

        public Intent PutExtra(string name, bool value) => Put(name, value);

        public Intent PutExtra(string name, int value) => Put(name, value);

        public Intent PutExtra(string name, IParcelable value) => Put(name, value);

        public string GetStringExtra(string name) => Get(name) as string;

        public int GetIntExtra(string name, int defaultValue) => Get(name) is int value ? value : defaultValue;

        public bool GetBooleanExtra(string name, bool defaultValue) => Get(name) is bool value ? value : defaultValue;

        public Java.Lang.Object GetParcelableExtra(string name) => Get(name) as Java.Lang.Object;

        private Intent Put(string name, object value)
        {
            extras[name] = value;
            return this;
        }

        private object Get(string name) => extras.TryGetValue(name, out var value) ? value : null;
    }

    public class IntentFilter : Java.Lang.Object
    {
        private readonly List<string> actions = new List<string>();
        private readonly List<string> categories = new List<string>();

        public IntentFilter() { }

        public IntentFilter(string action)
        {
            actions.Add(action);
        }

        public int Priority { get; set; }

        public void AddAction(string action) => actions.Add(action);

        public void AddCategory(string category) => categories.Add(category);

        /// <summary>
        /// Only the action and the categories are compared in this stub; Android's filter matching
        /// also checks the intent's data and MIME type.
        /// </summary>
        internal bool Matches(Intent intent) => actions.Contains(intent.Action) && intent.Categories.All(categories.Contains);
    }

    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);

        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);

        void Apply();
    }

    /// <summary>Preferences in an XML file as Android keeps them: &lt;map&gt;&lt;string name="key"&gt;value&lt;/string&gt;&lt;/map&gt;.</summary>
    internal sealed class SharedPreferences : ISharedPreferences, ISharedPreferencesEditor
    {
        private readonly string path;
        private readonly Dictionary<string, string> pending = new Dictionary<string, string>();

        internal SharedPreferences(string path)
        {
            this.path = path;
        }

        public string GetString(string key, string defValue)
        {
            lock (typeof(SharedPreferences))
            {
                // Only string entries are searched, so a key stored with another type gives
                // defValue in this stub, where Android throws ClassCastException.
                return Load().Elements("string").FirstOrDefault(e => (string)e.Attribute("name") == key)?.Value ?? defValue;
            }
        }

        public ISharedPreferencesEditor Edit() => new SharedPreferences(path);

        public ISharedPreferencesEditor PutString(string key, string value)
        {
            pending[key] = value;
            return this;
        }

        /// <summary>
        /// Writes the file before returning in this stub, whereas Android updates its in-memory
        /// copy at once and writes to disk later.
        /// </summary>
        public void Apply()
        {
            lock (typeof(SharedPreferences))
            {
                var map = Load();
                foreach (var pair in pending)
                {
                    map.Elements("string").Where(e => (string)e.Attribute("name") == pair.Key).Remove();
                    map.Add(new XElement("string", new XAttribute("name", pair.Key), pair.Value));
                }
                map.Save(path);
            }
        }

        private XElement Load() => File.Exists(path) ? XElement.Load(path) : new XElement("map");
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }

    public enum ScreenOrientation
    {
        Portrait = 1,
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenLayout = 0x100,
        UiMode = 0x200,
        ScreenSize = 0x400,
        SmallestScreenSize = 0x800,
    }

    [Flags]
    public enum PackageInfoFlags
    {
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; internal set; }
        public string VersionName { get; internal set; }
        public long LongVersionCode { get; internal set; }
    }

    public class ApplicationInfo : Java.Lang.Object
    {
        public bool Enabled { get; internal set; }
    }

    public class ResolveInfo : Java.Lang.Object
    {
        /// <summary>The receiver's class.</summary>
        public string Name { get; internal set; }
    }

    /// <summary>Knows one installed package: the app, as its manifest describes it.</summary>
    public class PackageManager : Java.Lang.Object
    {
        private static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        internal static string OwnPackage => (string)Manifest().Attribute("package");

        /// <summary>The Android version the app's manifest targets.</summary>
        internal static int TargetSdkVersion => (int?)Manifest().Element("uses-sdk")?.Attribute(AndroidNs + "targetSdkVersion") ?? 0;

        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            var manifest = Manifest();
            // Any other package name throws in this stub, as if only the app were installed;
            // Android finds every installed package visible to the app.
            if (packageName != (string)manifest.Attribute("package"))
            {
                throw new NameNotFoundException(packageName);
            }
            return new PackageInfo
            {
                PackageName = packageName,
                VersionName = (string)manifest.Attribute(AndroidNs + "versionName"),
                LongVersionCode = (long?)manifest.Attribute(AndroidNs + "versionCode") ?? 0,
            };
        }

        public ApplicationInfo GetApplicationInfo(string packageName, PackageInfoFlags flags)
        {
            GetPackageInfo(packageName, flags);
            return new ApplicationInfo { Enabled = (bool?)Manifest().Element("application")?.Attribute(AndroidNs + "enabled") ?? true };
        }

        public IList<ResolveInfo> QueryBroadcastReceivers(Intent intent, PackageInfoFlags flags) =>
            ManifestReceivers(intent).Select(t => new ResolveInfo { Name = t.FullName }).ToList();

        /// <summary>The enabled receivers that [BroadcastReceiver] and [IntentFilter] declare for the intent's action, in the loaded assemblies.</summary>
        internal static IEnumerable<Type> ManifestReceivers(Intent intent)
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic)
                .SelectMany(Types)
                .Where(t => typeof(BroadcastReceiver).IsAssignableFrom(t) && t.GetCustomAttribute<BroadcastReceiverAttribute>()?.Enabled == true)
                .Where(t => t.GetCustomAttributes<Android.App.IntentFilterAttribute>().Any(f =>
                    f.Actions.Contains(intent.Action) && intent.Categories.Count == 0))
                .ToList();
        }

        private static IEnumerable<Type> Types(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        private static XElement Manifest()
        {
            if (!File.Exists(Phone.ManifestPath))
            {
                throw new FileNotFoundException("The app's AndroidManifest.xml is not at Simulated.Phone.ManifestPath", Phone.ManifestPath);
            }
            return XElement.Load(Phone.ManifestPath);
        }

        public class NameNotFoundException : Java.Lang.Exception
        {
            public NameNotFoundException(string name) : base(name) { }
        }
    }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        public static Resources System { get; } = new Resources();

        /// <summary>A 720 x 1280 screen at 2x density, as on a common handheld.</summary>
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics { WidthPixels = 720, HeightPixels = 1280, Density = 2f };
    }
}
