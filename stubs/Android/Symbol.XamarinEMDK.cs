// Stand-in for the Zebra EMDK for Xamarin binding (Symbol.XamarinEMDK): the manager opens and profiles are applied,
// which is written to the log (the DataWedge scans themselves arrive as broadcasts the host sends).
using Android.Content;
using Simulated;

namespace Symbol.XamarinEMDK
{
    public class EMDKBase : Java.Lang.Object
    {
    }

    public class EMDKResults : Java.Lang.Object
    {
        internal EMDKResults(STATUS_CODE statusCode, string statusString)
        {
            StatusCode = statusCode;
            StatusString = statusString;
        }

        public STATUS_CODE StatusCode { get; }

        public string StatusString { get; }

        public enum STATUS_CODE
        {
            Success,
            CheckXml,
        }
    }

    public class EMDKManager : Java.Lang.Object
    {
        private EMDKManager() { }

        /// <summary>Answers at once; the listener hears OnOpened afterwards on the UI thread, as on a device.</summary>
        public static EMDKResults GetEMDKManager(Context context, IEMDKListener listener)
        {
            var manager = new EMDKManager();
            Phone.Post(() => listener.OnOpened(manager));
            return new EMDKResults(EMDKResults.STATUS_CODE.Success, "");
        }

        public EMDKBase GetInstance(FEATURE_TYPE featureType) => featureType == FEATURE_TYPE.Profile ? new ProfileManager() : null;

        public void Release() => Phone.WriteLog('I', "EMDK", "released");

        public enum FEATURE_TYPE
        {
            Profile,
        }

        public interface IEMDKListener
        {
            void OnOpened(EMDKManager p0);

            void OnClosed();
        }
    }

    public class ProfileManager : EMDKBase
    {
        public EMDKResults ProcessProfile(string profileName, PROFILE_FLAG flag, string[] extraData)
        {
            Phone.WriteLog('I', "EMDK", $"profile {profileName}: {flag}");
            return new EMDKResults(EMDKResults.STATUS_CODE.Success, "");
        }

        public enum PROFILE_FLAG
        {
            Set,
        }
    }
}
