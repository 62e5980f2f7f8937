/*
 * The set of app events the rest of the program can record, each returning a Task.
 * AppCenterAnalytics implements it; there, several members do nothing and failures go to crash
 * reporting.
 */
using System.Threading.Tasks;

namespace LorreDor.AnalyticsTracking
{
    public interface IAnalyticsTracker
    {
        Task TrackPageOpen(string pageName);
        Task TrackPageResume(string pageName);
        Task TrackHelpSkip();
        Task TrackHelpDemo();
        Task TrackLogin();
        Task TrackLoginFail(string status);
        Task TrackLoginSuccess();
        Task TrackLogout();
        Task TrackLoginDemoData(bool status);
        Task TrackSyncStart(string syncMethod);
        Task TrackSyncType(string syncType);
        Task TrackSyncSuccess(string syncPage);
        Task TrackSyncFail(string syncPage, string status);
        /// <summary>
        /// The counts and duration are ints here; the App Center implementation turns them into
        /// strings.
        /// </summary>
        Task TrackSyncEnd(string status, int duration, string syncMethod, int uploaded, int downloaded);
        Task TrackSyncTime(string syncTime);
        Task TrackDropDatabaseClick();
        Task TrackBarcodeReaderScan();
        Task TrackDeviceCameraScan();
        Task TrackAssetImageTaken();
        /// <summary>
        /// Turns crash reporting and usage tracking on or off separately.
        /// </summary>
        Task UpdateAnalyticsEnabled(bool crashes, bool usage);
    }
}
