namespace ObleMex.Rfid.AsciiProtocol.Platform
{
    using Android.Content;

    /// <summary>
    /// Follows the pause and resume of the Android activity, which supplies the context.
    /// </summary>
    public interface IAndroidLifecycle
    {
        void OnPause();

        void OnResume(Context context);
    }
}
