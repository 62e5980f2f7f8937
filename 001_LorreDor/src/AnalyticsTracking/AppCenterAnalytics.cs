/*
 * Sends app events to App Center Analytics, with any failure passed on to App Center Crashes. Each
 * tracking method first asks whether analytics is enabled and returns quietly if it is not.
 * Otherwise it sends an event named by an EventEnum instance, sometimes with string properties.
 * Exceptions thrown by the check or the send are caught and handed to TrackCrash, which reports
 * them only when crash reporting is enabled. UpdateAnalyticsEnabled sets the two flags that these
 * checks read, and TrackHelpDemo, TrackLogin and TrackLogout send nothing.
 */
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LorreDor.AnalyticsTracking
{
    /// <summary>
    /// Every sending method repeats one pattern: check, send, and on an exception route it to
    /// TrackCrash. A new event should copy that pattern so that a tracking failure cannot break the
    /// caller's flow.
    /// </summary>
    public class AppCenterAnalytics : IAnalyticsTracker
    {
        /// <summary>
        /// Completes at once without sending anything; TrackLogin and TrackLogout below do the
        /// same.
        /// </summary>
        public Task TrackHelpDemo()
        {
            return Task.CompletedTask;
        }

        public async Task TrackHelpSkip()
        {
            try
            {
                // Checking the enabled state on each call means a usage opt-out made through
                // UpdateAnalyticsEnabled takes effect on the very next event.
                if (!await Analytics.IsEnabledAsync())
                {
                    return;
                }
                Analytics.TrackEvent(EventEnum.HelpSkip.ToString());
            }
            catch (Exception e)
            {
                // TrackCrash is called outside the try, so an exception thrown inside TrackCrash
                // itself still reaches the caller.
                await TrackCrash(e);
            }
        }

        public Task TrackLogin()
        {
            return Task.CompletedTask;
        }

        public async Task TrackLoginFail(string status)
        {
            try
            {
                if (!await Analytics.IsEnabledAsync())
                {
                    return;
                }
                // The raw status string goes in unchanged under the key STATUS, so the caller
                // decides its format.
                Analytics.TrackEvent(EventEnum.LoginFail.ToString(), new Dictionary<string, string>
                {
                    { "STATUS", status }
                });
            }
            catch (Exception e)
            {
                await TrackCrash(e);
            }
        }

        public async Task TrackLoginSuccess()
        {
            try
            {
                if (!await Analytics.IsEnabledAsync())
                {
                    return;
                }
                Analytics.TrackEvent(EventEnum.LoginSuccess.ToString());
            }
            catch (Exception e)
            {
                await TrackCrash(e);
            }
        }

        public async Task TrackDropDatabaseClick()
        {
            try
            {
                if (!await Analytics.IsEnabledAsync())
                {
                    return;
                }
                // The DropDatabase instance carries the event name DropDatabaseClick, so
                // dashboards show that name and not the field name.
                Analytics.TrackEvent(EventEnum.DropDatabase.ToString());
            }
            catch (Exception e)
            {
                await TrackCrash(e);
            }
        }

        public Task TrackLogout()
        {
            return Task.CompletedTask;
        }

        public async Task TrackPageOpen(string pageName)
        {
            try
            {
                if (!await Analytics.IsEnabledAsync())
                {
                    return;
                }
                // Page opens and page resumes both use the key PAGE; only the event names OpenPage
                // and ResumePage tell them apart.
                Analytics.TrackEvent(EventEnum.OPEN_PAGE.ToString(), new Dictionary<string, string>
                {
                    { "PAGE", pageName }
                });
            }
            catch (Exception e)
            {
                await TrackCrash(e);
            }
        }

        public async Task TrackPageResume(string pageName)
        {
            try
            {
                if (!await Analytics.IsEnabledAsync())
                {
                    return;
                }
                Analytics.TrackEvent(EventEnum.RESUME_PAGE.ToString(), new Dictionary<string, string>
                {
                    { "PAGE", pageName }
                });
            }
            catch (Exception e)
            {
                await TrackCrash(e);
            }
        }

        public async Task TrackSyncType(string syncType)
        {
            try
            {
                if (!await Analytics.IsEnabledAsync())
                {
                    return;
                }
                Analytics.TrackEvent(EventEnum.SyncType.ToString(), new Dictionary<string, string>
                {
                    { "TYPE", syncType }
                });
            }
            catch (Exception e)
            {
                await TrackCrash(e);
            }
        }

        public async Task TrackSyncSuccess(string syncPage)
        {
            try
            {
                if (!await Analytics.IsEnabledAsync())
                {
                    return;
                }
                // Here PAGE holds the page where the sync ran, which is the same key TrackSyncFail
                // uses for its page.
                Analytics.TrackEvent(EventEnum.SyncSuccess.ToString(), new Dictionary<string, string>
                {
                    { "PAGE", syncPage }
                });
            }
            catch (Exception e)
            {
                await TrackCrash(e);
            }
        }

        public async Task TrackSyncFail(string syncPage, string status)
        {
            try
            {
                if (!await Analytics.IsEnabledAsync())
                {
                    return;
                }
                Analytics.TrackEvent(EventEnum.SyncFail.ToString(), new Dictionary<string, string>
                {
                    { "PAGE", syncPage },
                    { "STATUS", status }
                });
            }
            catch (Exception e)
            {
                await TrackCrash(e);
            }
        }

        public async Task TrackSyncTime(string syncTime)
        {
            try
            {
                if (!await Analytics.IsEnabledAsync())
                {
                    return;
                }
                // The key names the unit, but the value passes through as a string, so the caller
                // must already express it in seconds.
                Analytics.TrackEvent(EventEnum.SyncTime.ToString(), new Dictionary<string, string>
                {
                    { "TIME (seconds)", syncTime }
                });
            }
            catch (Exception e)
            {
                await TrackCrash(e);
            }
        }

        public async Task TrackSyncEnd(string status, int duration, string syncMethod, int uploaded, int downloaded)
        {
            try
            {
                if (!await Analytics.IsEnabledAsync())
                {
                    return;
                }
                // The integer values are turned into strings. For example, duration 42, uploaded 3
                // and downloaded 10 arrive as "42", "3" and "10", next to the status and method
                // strings.
                Analytics.TrackEvent(EventEnum.SyncEnd.ToString(), new Dictionary<string, string>
                {
                    { "STATUS", status },
                    { "SYNC_METHOD", syncMethod },
                    { "DURATION", duration.ToString() },
                    { "UPLOADED", uploaded.ToString() },
                    { "DOWNLOADED", downloaded.ToString() }
                });
            }
            catch (Exception e)
            {
                await TrackCrash(e);
            }
        }

        public async Task TrackSyncStart(string syncMethod)
        {
            try
            {
                if (!await Analytics.IsEnabledAsync())
                {
                    return;
                }
                Analytics.TrackEvent(EventEnum.SyncStart.ToString(), new Dictionary<string, string>
                {
                    { "SYNC_METHOD", syncMethod }
                });
            }
            catch (Exception e)
            {
                await TrackCrash(e);
            }
        }

        public async Task TrackBarcodeReaderScan()
        {
            try
            {
                if (!await Analytics.IsEnabledAsync())
                {
                    return;
                }
                Analytics.TrackEvent(EventEnum.BarcodeReaderScan.ToString());
            }
            catch (Exception e)
            {
                await TrackCrash(e);
            }
        }

        public async Task TrackDeviceCameraScan()
        {
            try
            {
                if (!await Analytics.IsEnabledAsync())
                {
                    return;
                }
                Analytics.TrackEvent(EventEnum.DeviceCameraScan.ToString());
            }
            catch (Exception e)
            {
                await TrackCrash(e);
            }
        }

        public async Task TrackAssetImageTaken()
        {
            try
            {
                if (!await Analytics.IsEnabledAsync())
                {
                    return;
                }
                Analytics.TrackEvent(EventEnum.AssetImageTaken.ToString());
            }
            catch (Exception e)
            {
                await TrackCrash(e);
            }
        }

        public async Task TrackLoginDemoData(bool status)
        {
            try
            {
                if (!await Analytics.IsEnabledAsync())
                {
                    return;
                }
                // The bool is mapped to a fixed label: true sends STATUS=SUCCESS and false sends
                // STATUS=FAIL, both under the LoginDemoData event.
                if (status)
                {
                    Analytics.TrackEvent(EventEnum.LoginDemoData.ToString(), new Dictionary<string, string>
                    {
                        { "STATUS", "SUCCESS" }
                    });
                }
                else
                {
                    Analytics.TrackEvent(EventEnum.LoginDemoData.ToString(), new Dictionary<string, string>
                    {
                        { "STATUS", "FAIL" }
                    });
                }
            }
            catch (Exception e)
            {
                await TrackCrash(e);
            }
        }

        /// <summary>
        /// This method has no try, so a failure from either setter reaches the caller. Crash
        /// reporting is set before usage analytics.
        /// </summary>
        public async Task UpdateAnalyticsEnabled(bool crashes, bool usage)
        {
            await Crashes.SetEnabledAsync(crashes);
            await Analytics.SetEnabledAsync(usage);
        }

        /// <summary>
        /// Only this method checks the Crashes flag; the tracking methods check only the Analytics
        /// flag before sending.
        /// </summary>
        private async Task TrackCrash(Exception e)
        {
            if (await Crashes.IsEnabledAsync())
            {
                Crashes.TrackError(e);
            }
        }
    }
}
