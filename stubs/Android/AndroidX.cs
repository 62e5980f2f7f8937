// Stand-in for the AndroidX binding (AndroidX.Core) that 002 calls.
using Android.Content.PM;

namespace AndroidX.Core.Content.PM
{
    public sealed class PackageInfoCompat
    {
        public static long GetLongVersionCode(PackageInfo info) => info.LongVersionCode;
    }
}
