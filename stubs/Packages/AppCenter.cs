// Stands in for Microsoft.AppCenter (AppCenter, Analytics, Crashes): keeps the started services and their enabled
// flags, and writes each event and error to the log (logcat) instead of sending it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        static readonly HashSet<Type> started = new HashSet<Type>();

        public static void Start(string appSecret, params Type[] services)
        {
            foreach (var service in services)
                started.Add(service);
            Log("started " + string.Join(", ", services.Select(s => s.Name)));
        }

        internal static bool IsStarted(Type service) => started.Contains(service);

        internal static void Log(string line) => Android.Util.Log.Info("AppCenter", line);
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        /// <summary>
        /// Kept only in memory for this process, whereas App Center stores the enabled state on the
        /// device, so it lasts across restarts.
        /// </summary>
        static bool enabled = true;

        public static Task<bool> IsEnabledAsync() => Task.FromResult(enabled && AppCenter.IsStarted(typeof(Analytics)));

        public static Task SetEnabledAsync(bool enabled)
        {
            Analytics.enabled = enabled;
            return Task.CompletedTask;
        }

        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            if (IsEnabledAsync().Result)
                AppCenter.Log("event " + name + (properties == null ? "" : " " + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value))));
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        static bool enabled = true;

        public static Task<bool> IsEnabledAsync() => Task.FromResult(enabled && AppCenter.IsStarted(typeof(Crashes)));

        public static Task SetEnabledAsync(bool enabled)
        {
            Crashes.enabled = enabled;
            return Task.CompletedTask;
        }

        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            // The properties are ignored here; App Center's TrackError sends them with the error
            // report.
            if (IsEnabledAsync().Result)
                AppCenter.Log("error " + exception);
        }
    }
}
