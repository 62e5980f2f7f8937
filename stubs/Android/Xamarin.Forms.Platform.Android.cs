// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init and FormsAppCompatActivity without a renderer. Forms runs
// headless on the phone's UI thread (Simulated.Phone.MainThread): pages, navigation, bindings, DependencyService,
// MessagingCenter, timers and animations work; nothing is drawn.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Simulated;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
        {
            Device.PlatformServices = new Platform.Android.PlatformServices();
            // The idiom is always Phone in this stub, whereas Forms on Android picks Tablet when
            // the screen is wide enough.
            Device.SetIdiom(TargetIdiom.Phone);
            Device.Info = new Platform.Android.ScreenInfo();
            DependencyService.Register<ISystemResourcesProvider, Platform.Android.SystemResourcesProvider>();
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        private Application application;
        private bool started;

        protected void LoadApplication(Application application)
        {
            this.application = application ?? throw new ArgumentNullException(nameof(application));
            Application.SetCurrentApplication(application);
        }

        protected internal override void OnResume()
        {
            base.OnResume();
            if (started)
            {
                application?.SendResume();
            }
            else
            {
                started = application != null;
                application?.SendStart();
            }
        }

        protected internal override void OnPause()
        {
            application?.SendSleep();
            base.OnPause();
        }

        /// <summary>The page decides first (a NavigationPage pops); unhandled, the activity closes.</summary>
        public override void OnBackPressed()
        {
            if (application?.MainPage?.SendBackButtonPressed() != true)
            {
                base.OnBackPressed();
            }
        }
    }

    /// <summary>The screen of Android.Content.Res.Resources.System, for list and layout measures.</summary>
    internal sealed class ScreenInfo : DeviceInfo
    {
        private static global::Android.Util.DisplayMetrics Metrics => global::Android.Content.Res.Resources.System.DisplayMetrics;

        public override Size PixelScreenSize => new Size(Metrics.WidthPixels, Metrics.HeightPixels);

        public override Size ScaledScreenSize => new Size(Metrics.WidthPixels / ScalingFactor, Metrics.HeightPixels / ScalingFactor);

        public override double ScalingFactor => Metrics.Density;
    }

    internal sealed class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    internal sealed class PlatformServices : IPlatformServices
    {
        private static readonly HttpClient Http = new HttpClient();

        public bool IsInvokeRequired => SynchronizationContext.Current != Phone.MainThread;

        /// <summary>
        /// Always Light in this stub, whereas Forms on Android follows the system's night mode.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => Phone.MainThread.Post(_ => action(), null);

        public Ticker CreateTicker() => new UiTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>The text sizes of Android's type scale, in sp.</summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Caption: return 12;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            var response = await Http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// This stub throws, whereas Forms on Android returns an isolated storage file for the app.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("No isolated storage on the stand-in device");

        /// <summary>
        /// This stub only writes a log line, whereas Forms on Android starts an activity that views
        /// the URI.
        /// </summary>
        public void OpenUriAction(Uri uri) => global::Android.Util.Log.Info("Forms", "open " + uri);

        /// <summary>Nothing is drawn, so native views take no room.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(Size.Zero);

        public void QuitApplication() => Phone.CurrentActivity?.Finish();

        /// <summary>Calls back on the UI thread after each interval while the callback returns true.</summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Task.Run(async () =>
            {
                bool again;
                do
                {
                    await Task.Delay(interval).ConfigureAwait(false);
                    var result = new TaskCompletionSource<bool>();
                    BeginInvokeOnMainThread(() => result.SetResult(callback()));
                    again = await result.Task.ConfigureAwait(false);
                }
                while (again);
            });
        }
    }

    /// <summary>Animation frames every 16 ms on the UI thread.</summary>
    internal sealed class UiTicker : Ticker
    {
        private Timer timer;

        protected override void EnableTimer() => timer = new Timer(_ => Phone.MainThread.Post(__ => SendSignals(-1), null), null, 0, 16);

        protected override void DisableTimer()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}
