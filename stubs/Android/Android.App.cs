// Stand-in for Android.App of Mono.Android: activities (created and run by Simulated.Phone as the activity
// manager), the application context, pending intents and the manifest attributes.
using System;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Simulated;

namespace Android.App
{
    public class Activity : Context
    {
        public bool IsFinishing { get; private set; }

        /// <summary>
        /// The lifecycle callbacks are empty in this stub, while Android's Activity versions do
        /// framework work and require overrides to call them through base.
        /// </summary>
        protected internal virtual void OnCreate(Bundle savedInstanceState) { }

        protected internal virtual void OnResume() { }

        protected internal virtual void OnPause() { }

        protected internal virtual void OnDestroy() { }

        /// <summary>Without an override, back closes the activity.</summary>
        public virtual void OnBackPressed() => Finish();

        public virtual bool OnOptionsItemSelected(Android.Views.IMenuItem item) => false;

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }

        public void Finish()
        {
            IsFinishing = true;
            Phone.Post(() => Phone.Finish(this));
        }

        /// <summary>Asks the user (<see cref="Phone.GrantWhenAsked"/>) and answers in OnRequestPermissionsResult, later, on the UI thread.</summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            Phone.Post(() => OnRequestPermissionsResult(requestCode, permissions, Array.ConvertAll(permissions, Phone.Ask)));
        }

        public bool ShouldShowRequestPermissionRationale(string permission) => Phone.ShowRationale(permission);
    }

    public class Application : Context
    {
        /// <summary>
        /// Made lazily with the default constructor on first use in this stub, whereas Android
        /// creates the application context itself before any app code runs.
        /// </summary>
        private static Application context;

        /// <summary>The application context.</summary>
        public static Context Context => System.Threading.LazyInitializer.EnsureInitialized(ref context);
    }

    public sealed class PendingIntent : Java.Lang.Object
    {
        private PendingIntent(Context context, Intent intent)
        {
            Context = context;
            Intent = intent;
        }

        internal Context Context { get; }

        internal Intent Intent { get; }

        /// <summary>From Android 12 (S) on, an app that targets S or later must make the intent mutable or immutable.</summary>
        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.S && PackageManager.TargetSdkVersion >= (int)BuildVersionCodes.S
                && (flags & (PendingIntentFlags.Mutable | PendingIntentFlags.Immutable)) == 0)
            {
                throw new Java.Lang.IllegalArgumentException("Targeting S+ (version 31 and above) requires that one of FLAG_IMMUTABLE or FLAG_MUTABLE be specified when creating a PendingIntent.");
            }
            return new PendingIntent(context, intent);
        }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        Mutable = 0x2000000,
        Immutable = 0x4000000,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public string Icon { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class MetaDataAttribute : Attribute
    {
        public MetaDataAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string Resource { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
    }
}
