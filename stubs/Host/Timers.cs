// Stands in for the platform's timers: Device.StartTimer runs its callback on the Looper, where the host sees it coming.
// Every other platform service is the one Forms.Init installed.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Host
{
    internal sealed class Timers : IPlatformServices
    {
        private readonly IPlatformServices inner;

        internal Timers(IPlatformServices inner)
        {
            this.inner = inner;
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Looper.Instance.PostDelayed(interval, () =>
            {
                if (callback())
                {
                    StartTimer(interval, callback);
                }
            });
        }

        public bool IsInvokeRequired => inner.IsInvokeRequired;
        public OSAppTheme RequestedTheme => inner.RequestedTheme;
        public string RuntimePlatform => inner.RuntimePlatform;
        public void BeginInvokeOnMainThread(Action action) => inner.BeginInvokeOnMainThread(action);
        public Ticker CreateTicker() => inner.CreateTicker();
        public Assembly[] GetAssemblies() => inner.GetAssemblies();
        public string GetHash(string input) => inner.GetHash(input);
#pragma warning disable CS0618
        public string GetMD5Hash(string input) => inner.GetMD5Hash(input);
#pragma warning restore CS0618
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => inner.GetNamedSize(size, targetElementType, useOldSizes);
        public Color GetNamedColor(string name) => inner.GetNamedColor(name);
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => inner.GetStreamAsync(uri, cancellationToken);
        public IIsolatedStorageFile GetUserStoreForApplication() => inner.GetUserStoreForApplication();
        public void OpenUriAction(Uri uri) => inner.OpenUriAction(uri);
        public void QuitApplication() => inner.QuitApplication();
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => inner.GetNativeSize(view, widthConstraint, heightConstraint);
    }
}
