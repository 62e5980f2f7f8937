/*
 * Shows the splash theme and immediately starts MainActivity.
 */
using Android.App;
using Android.OS;

namespace LorreDor.Droid {
    /// <summary>
    /// NoHistory drops this activity from the back stack once the user leaves it, so Back does not
    /// return to the splash.
    /// </summary>
    [Activity(Theme = "@style/Theme.Splash", Icon = "@mipmap/ic_launcher", MainLauncher = true, NoHistory = true, ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]

    public class SplashActivity : Activity {
        protected override void OnCreate(Bundle savedInstanceState) {
            base.OnCreate(savedInstanceState);
            StartActivity(typeof(MainActivity));
        }
    }
}
