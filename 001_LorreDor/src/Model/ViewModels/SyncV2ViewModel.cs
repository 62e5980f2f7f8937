/*
 * Runs a device-to-server synchronization from a Xamarin.Forms page and exposes its progress,
 * status and statistics as bindable properties. The page calls OnAppearing, which checks the
 * database, prefills the server URL and username, keeps the progress bar and may start a sync; the
 * SyncClick command also starts PerformSync. PerformSync calls helpers in a fixed order: optional
 * initial-sync preparation, account checks, pushing changed assets, cost centers and locations,
 * waiting for the server to process them, replacing or clearing local inventory data, pushing
 * images, and pulling users, owners, organizations, assets, locations and cost centers page by
 * page. Each helper passes service results to StatusResultFailed, which cancels the shared
 * CancellationTokenSource and throws, so any failure ends in PerformSync's catch blocks. Whatever
 * the outcome, the finally block saves a SyncHistory record and, on success, navigates away.
 */
using LorreDor.Data;
using LorreDor.Data.Enums;
using LorreDor.Model.Comm;
using LorreDor.Model.Comm.Result;
using LorreDor.Model.DB;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using LorreDor.Lang.Resx;


namespace LorreDor.Model.ViewModels
{
    /// <summary>
    /// ViewModel for initial- and sync v2 page
    /// 
    /// Initial:
    /// All database records will be dropped before sync. Account record will be pulled from the server and compared with user credentials,
    /// if account record is not found or differs, then login and sync will be denied. This is to verify integrity of the userbase.
    /// 
    /// Sync:
    /// First we "Push" all unsynced data to the server. Then we fetch all changes from the previous sync and "Pull" that data on the device.
    /// </summary>
    /// <seealso cref="System.ComponentModel.INotifyPropertyChanged" />
    public class SyncV2ViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The take item count per POST call
        /// </summary>
        private int PostItemsSize = Constants.ReceiveItemsBatchSize;

        /// <summary>
        /// Prefix for the logger's source names, for example "Sync.PerformSync".
        /// </summary>
        private static string TAG = "Sync";
        /// <summary>
        /// Bar animated by ChangeProgress; it is set in OnAppearing and must be set before any sync
        /// step reports progress.
        /// </summary>
        private Xamarin.Forms.ProgressBar SyncProgress;
        
        /// <summary>
        /// True until the first OnAppearing finishes its first-run work (prefilling fields,
        /// page-open tracking, optional auto-start), which later appearances skip.
        /// </summary>
        private bool IsFirstStart = true;
        /// <summary>
        /// Outcome record of the current run; PerformSync clears it at the start, its success and
        /// catch paths fill it, and the finally block saves it, using a status of Unknown when no
        /// path set it.
        /// </summary>
        private DB.SyncHistory SyncHistory;
        /// <summary>
        /// When true, the first OnAppearing starts PerformSync without waiting for a button press.
        /// </summary>
        private bool IsAutoStart;
        /// <summary>
        /// Set for the length of PerformSync; HandleExit reads it to refuse back navigation while a
        /// sync runs.
        /// </summary>
        private bool InProgress;
        /// <summary>
        /// Created anew for each PerformSync run. OnDisappearing, StatusResultFailed, Login and the
        /// session check cancel it, and the catch for OperationCanceledException sets it back to
        /// null.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// Amount ChangeDefaultProgress adds to ProgressValue per step. In a normal sync the
        /// thirteen default steps before the end reach 13 × 0.06 = 0.78, then SyncFinished or the
        /// final step jumps to 1.
        /// </summary>
        private double ProgressIncrement = 0.06;

        /// <summary>
        /// Read from the DeviceId setting, or from the device helper when that setting is absent;
        /// an empty string is sent to the server when it stays null.
        /// </summary>
        private string DeviceId { get; set; }
        /// <summary>
        /// Starts as the constructor argument and is replaced by the server's active inventory
        /// during sync; the pull methods read its Id.Value.
        /// </summary>
        private Inventory Inventory;
        /// <summary>
        /// Set by SyncCurrentUser on initial sync or by CheckUserSession otherwise; its Id is sent
        /// when the sync is marked finished.
        /// </summary>
        private AccountUser CurrentUser;

        public event PropertyChangedEventHandler PropertyChanged;
        public ICommand SyncClick { get; set; }

        /// <summary>
        /// CallerMemberName fills in the name of the calling property, so each setter below raises
        /// PropertyChanged for its own public name.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string name = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Each bindable value keeps its data in a private backing property and raises
        /// PropertyChanged from the public setter.
        /// </summary>
        private Color _ProgressColor { get; set; }
        public Color ProgressColor
        {
            get => _ProgressColor;

            set
            {
                _ProgressColor = value;
                OnPropertyChanged();
            }
        }

        private double _ProgressValue { get; set; }
        public double ProgressValue
        {
            get => _ProgressValue;

            set
            {
                _ProgressValue = value;
                OnPropertyChanged();
            }
        }

        private int _ProgressOpacity { get; set; }
        public int ProgressOpacity
        {
            get => _ProgressOpacity;

            set
            {
                _ProgressOpacity = value;
                OnPropertyChanged();
            }
        }

        private int _PushedAssets { get; set; }
        public int PushedAssets
        {
            get => _PushedAssets;

            set
            {
                _PushedAssets = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Also serves as the running total in GetCurrentInventoryAssets, which compares it with
        /// the server's TotalCount to stop paging.
        /// </summary>
        private int _PulledAssets { get; set; }
        public int PulledAssets
        {
            get => _PulledAssets;

            set
            {
                _PulledAssets = value;
                OnPropertyChanged();
            }
        }

        private string _ErrorMsg { get; set; }
        public string ErrorMsg
        {
            get => _ErrorMsg;

            set
            {
                _ErrorMsg = value;
                OnPropertyChanged();
            }
        }

        private string _DurationText { get; set; }
        public string DurationText
        {
            get => _DurationText;

            set
            {
                _DurationText = value;
                OnPropertyChanged();
            }
        }

        private string _StatusText { get; set; }
        public string StatusText
        {
            get => _StatusText;

            set
            {
                _StatusText = value;
                OnPropertyChanged();
            }
        }

        private Color _StatusColor { get; set; }
        public Color StatusColor
        {
            get => _StatusColor;

            set
            {
                _StatusColor = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Shown as text: "0/0" at the start of a sync, then whatever description the image upload
        /// returns.
        /// </summary>
        private string _PushedImages { get; set; }
        public string PushedImages
        {
            get => _PushedImages;

            set
            {
                _PushedImages = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Order matters beyond display: StoreSyncSettings saves the index of the chosen entry, so
        /// Web is 0, Demo 1 and Cloud 2.
        /// </summary>
        public ObservableCollection<string> SyncMethodItems { get; set; }
        private string _SelectedSyncMethod { get; set; }
        public string SelectedSyncMethod
        {
            get => _SelectedSyncMethod;

            set
            {
                _SelectedSyncMethod = value;
                SyncMethodChanged();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Selects the path in PerformSync: when true, the database is dropped and credentials are
        /// checked at login; when false, an existing session and the last successful sync date are
        /// used.
        /// </summary>
        private bool _InitialSync { get; set; }
        public bool InitialSync
        {
            get => _InitialSync;

            set
            {
                _InitialSync = value;
                OnPropertyChanged();
            }
        }

        private string _ProgressText { get; set; }
        public string ProgressText
        {
            get => _ProgressText;

            set
            {
                _ProgressText = value;
                OnPropertyChanged();
            }
        }

        private string _ServerUrl { get; set; }
        public string ServerUrl
        {
            get => _ServerUrl;

            set
            {
                _ServerUrl = value;
                OnPropertyChanged();
            }
        }

        private string _Username { get; set; }
        public string Username
        {
            get => _Username;

            set
            {
                _Username = value;
                OnPropertyChanged();
            }
        }

        private string _Password { get; set; }
        public string Password
        {
            get => _Password;

            set
            {
                _Password = value;
                OnPropertyChanged();
            }
        }

        private bool _UserPassVisible { get; set; }
        public bool UserPassVisible
        {
            get => _UserPassVisible;

            set
            {
                _UserPassVisible = value;
                OnPropertyChanged();
            }
        }

        private bool _UrlVisible { get; set; }
        public bool UrlVisible
        {
            get => _UrlVisible;

            set
            {
                _UrlVisible = value;
                OnPropertyChanged();
            }
        }

        private bool _SyncButtonEnabled { get; set; }
        public bool SyncButtonEnabled
        {
            get => _SyncButtonEnabled;

            set
            {
                _SyncButtonEnabled = value;
                OnPropertyChanged();
            }
        }

        private bool _PushedWrapperVisible { get; set; }
        public bool PushedWrapperVisible
        {
            get => _PushedWrapperVisible;

            set
            {
                _PushedWrapperVisible = value;
                OnPropertyChanged();
            }
        }

        private bool _PulledWrapperVisible { get; set; }
        public bool PulledWrapperVisible
        {
            get => _PulledWrapperVisible;

            set
            {
                _PulledWrapperVisible = value;
                OnPropertyChanged();
            }
        }

        private bool _DurationVisible { get; set; }
        public bool DurationVisible
        {
            get => _DurationVisible;

            set
            {
                _DurationVisible = value;
                OnPropertyChanged();
            }
        }

        private bool _StatusVisible { get; set; }
        public bool StatusVisible
        {
            get => _StatusVisible;

            set
            {
                _StatusVisible = value;
                OnPropertyChanged();
            }
        }

        private bool _HintWrapperVisible { get; set; }
        public bool HintWrapperVisible
        {
            get => _HintWrapperVisible;

            set
            {
                _HintWrapperVisible = value;
                OnPropertyChanged();
            }
        }

        private bool _ErrorVisible { get; set; }
        public bool ErrorVisible
        {
            get => _ErrorVisible;

            set
            {
                _ErrorVisible = value;
                OnPropertyChanged();
            }
        }

        private bool _PushedImagesWrapperVisible { get; set; }
        public bool PushedImagesWrapperVisible
        {
            get => _PushedImagesWrapperVisible;

            set
            {
                _PushedImagesWrapperVisible = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="SyncV2ViewModel" /> class.
        /// </summary>
        /// <param name="inventory"></param>
        /// <param name="autoStart">if set to <c>true</c> [automatic start].</param>
        /// <param name="initialSync">if set to <c>true</c> [initial synchronize].</param>
        /// <param name="demoMode">if set to <c>true</c> [demo mode].</param>
        public SyncV2ViewModel(Inventory inventory, bool autoStart, bool initialSync, bool demoMode)
        {
            SyncMethodItems = new ObservableCollection<string>
            {
                AppResources.lblSyncMethodWeb,
                AppResources.lblSyncMethodDemo,
                AppResources.lblSyncMethodCloud
            };
            // Assigning through the property runs SyncMethodChanged, so URL and credential
            // visibility match the method shown first: Demo in demo mode, else Cloud.
            SelectedSyncMethod = demoMode ? AppResources.lblSyncMethodDemo : AppResources.lblSyncMethodCloud;

            // Replaced during PerformSync by the inventory the server reports as active.
            Inventory = inventory;
            IsAutoStart = autoStart;
            InitialSync = initialSync;

            // Resetting hides stats and sets ProgressOpacity to 1, which the next line overrides
            // so the bar stays hidden until PerformSync resets the screen again.
            ResetSyncProcessingScreen();
            // Runs the whole sync; PerformSync disables the button until it finishes.
            SyncClick = new Command(async () => await PerformSync());

            ProgressOpacity = 0;
        }

        /// <summary>
        /// Prepares the page each time it is shown. The database must be active before settings are
        /// read, the back handler is attached, and on first appearance the fields are filled and an
        /// auto-start sync may run.
        /// </summary>
        public async Task OnAppearing(ProgressBar progressBar)
        {
            // Make sure database is active
            if (!await App.DataService.IsDatabaseActive())
            {
                // If the database cannot be reloaded, the page returns without attaching the back
                // handler or filling fields.
                if (!App.DataService.ReloadDatabase())
                {
                    return;
                }

                App.DataService.CheckDefaultSettings();
            }
            else
            {
                App.DataService.CheckDefaultSettings();
            }

            // Removing any earlier subscription first keeps one back handler when the page appears
            // more than once.
            MessagingCenter.Unsubscribe<string>(this, "NavigationBack");
            MessagingCenter.Subscribe<string>(this, "NavigationBack", async (arg) =>
            {
                await HandleExit();
            });

            // Only the first appearance copies stored URL and last username, so edits made on the
            // page are not overwritten on return.
            if (IsFirstStart)
            {
                var urlSetting = App.DataService.GetSetting(SettingKeys.ServerUrl).SettingValue;

                if (urlSetting != null)
                {
                    ServerUrl = urlSetting;
                }

                var username = App.DataService.GetLastUsername();

                if (username != null)
                {
                    Username = username;
                }
            }

            // Assigned before any auto-start, because PerformSync animates this bar at its first
            // step.
            SyncProgress = progressBar;

            if (IsFirstStart)
            {
                await App.Analytics.TrackPageOpen(GetType().Name);

                IsFirstStart = false;

                // The await keeps OnAppearing pending until the whole auto-started sync ends.
                if (IsAutoStart)
                {
                    await PerformSync();
                }
            }
            else
            {
                await App.Analytics.TrackPageResume(GetType().Name);
            }
        }

        /// <summary>
        /// Leaving the page cancels a running sync through its token; the cancellation surfaces at
        /// the next ThrowIfCancellationRequested or token-aware call.
        /// </summary>
        public void OnDisappearing()
        {
            MessagingCenter.Unsubscribe<string>(this, "NavigationBack");

            if (cts != null)
            {
                cts.Cancel();
            }
        }


        /// <summary>
        /// Begins sync process.
        /// </summary>
        private async Task PerformSync()
        {
            await App.Logger.Debug($"{TAG}.PerformSync", "Starting sync");

            // UTC start time, later subtracted from UtcNow in SyncFinished to show and report the
            // duration.
            DateTime syncStarted = DateTime.UtcNow;
            bool sessionExpired = false;
            PulledAssets = 0;
            PushedAssets = 0;
            PushedImages = "0/0";
            // A fresh source per run, because an earlier one may already be cancelled or set to
            // null.
            cts = new CancellationTokenSource();

            ResetSyncProcessingScreen();
            SetSyncProcessingScreen();
            SyncHistory = null;
            InProgress = true;

            try
            {
                await ChangeDefaultProgress(AppResources.syncStepStarting);

                // The null-conditional handles a missing DeviceId setting, which falls back to the
                // helper's device id.
                DeviceId = App.DataService.GetSetting(SettingKeys.DeviceId)?.SettingValue;
                if (DeviceId == null)
                {
                    DeviceId = App.Helper.DeviceInfo.GetDeviceId();
                }

                // On initial sync a false result means the user declined to discard unsynced
                // assets; the early return still runs the finally block, which saves an Unknown
                // history record, so the processing screen is ended here.
                if (InitialSync)
                {
                    // Perform initial sync "preparations"
                    if (!await PerformInitialSync())
                    {
                        SetSyncProcessingFinished();
                        return;
                    }
                }
                else
                {
                    // A missing session marks the run as expired and cancels it, so the catch pops
                    // the page instead of recording a canceled sync.
                    CurrentUser = App.DataService.CheckUserSession();

                    if (CurrentUser == null)
                    {
                        sessionExpired = true;
                        cts.Cancel();
                    }

                    cts.Token.ThrowIfCancellationRequested();
                }

                await App.Logger.Debug($"{TAG}.PerformInitialSync", "Verify logged-in account");

                await ChangeDefaultProgress(AppResources.syncStepVeryfingUser);

                // Runs on both paths; on success it also creates a user session for the checked
                // account.
                var loggedinAccountResp = await CheckLoggedinAccount();
                await StatusResultFailed(loggedinAccountResp);

                // The local inventory is read before the server's active one, so the two ids can
                // be compared after the server has processed the pushed data.
                var deviceInventory = App.DataService.GetCurrentInventory();
                var activeInventoryResp = await App.DataService.GetServersActiveInventory();
                await StatusResultFailed(activeInventoryResp);

                // The cast relies on the service returning an InventoryResult here; the earlier
                // check has already stopped the run on failure.
                var activeServerInventory = activeInventoryResp as InventoryResult;
                Inventory = activeServerInventory.Data;

                // Stays null on initial sync, so pushes are skipped and pulls receive no
                // since-date.
                DateTime? lastSuccessfulSyncDate = null;
                if (!InitialSync)
                {
                    lastSuccessfulSyncDate = await GetLastSuccessfulSyncDate();
                }

                await App.Logger.Debug($"{TAG}.PerformSync", "Start new sync.");
                // Every pushed batch and status call that follows refers to this server-side
                // synchronization id.
                var newSync = await App.DataService.StartNewSynchronization(DeviceId != null ? DeviceId : "");
                await StatusResultFailed(newSync);

                Guid syncID = newSync.Synchronization.SynchronizationId;

                // Pushes run only for normal syncs, in the order assets, cost centers, locations,
                // before the server is told the transfer is complete.
                if (!InitialSync)
                {
                    await SendAssets(syncID, lastSuccessfulSyncDate);
                    await SendCostCenters(syncID, lastSuccessfulSyncDate);
                    await SendLocations(syncID, lastSuccessfulSyncDate);
                }
                else
                {
                    // Bump progress a bit every now and then
                    await ChangeProgress(0.5, 500, AppResources.syncStepProcessing);
                }

                // On initial sync this adds 0.06 to the 0.5 set above, so the bar reads 0.56.
                await ChangeDefaultProgress(AppResources.syncStepProcessing);

                // Marks the upload finished so the server starts processing; the wait below polls
                // for the result.
                var syncTransferedResp = await App.DataService.SetSyncTransferedStatus(syncID);
                await StatusResultFailed(syncTransferedResp);

                await App.Logger.Debug($"{TAG}.PerformSync", "Check sync status.");
                // Wait for server to actually process the sync data
                var syncStatusResp = await WaitForServerToProcessSyncData(syncID);
                // A processing error or timeout also cancels the run here, before any local data
                // is cleared.
                await StatusResultFailed(syncStatusResp);

                // DB has been dropped before login, save new inventory
                if (deviceInventory?.Id != activeServerInventory.Data?.Id)
                {
                    await App.Logger.Debug($"{TAG}.PerformSync", "Active inventory has changed, clearing database.");

                    // When the active inventory changed, local inventory data is cleared and the
                    // since-date is dropped, so every pull fetches with no since-date.
                    if (!await App.DataService.ClearInventoryEntities())
                    {
                        SetSyncProcessingFinished();
                        return;
                    }

                    lastSuccessfulSyncDate = null;
                }
                else
                {
                    await App.Logger.Debug($"{TAG}.PerformSync", "Clearing all entities with HasChanged flas set to true.");
                    // Same inventory: only the change markers up to the last sync date are
                    // cleared, since those changes were just pushed.
                    var clearEntitiesResp = await App.DataService.ClearHasChangedInfo(lastSuccessfulSyncDate);
                    await StatusResultFailed(clearEntitiesResp);
                }

                // Anything but SaveStatus.Success ends the run; the finally block then saves an
                // Unknown history record.
                if (App.DataService.SaveInventory(activeServerInventory.Data, false) != SaveStatus.Success)
                {
                    SetSyncProcessingFinished();

                    return;
                }

                // Images are sent after the inventory is saved and use the server's inventory id
                // rather than the one passed to the constructor.
                var inventoryId = activeServerInventory.Data.Id.Value;
                await SendImages(inventoryId);

                await App.Logger.Debug($"{TAG}.PerformInitialSync", "Fetch users.");

                await ChangeDefaultProgress(string.Format(AppResources.syncStepFetchingDetails, AppResources.lblSyncUsers));
                var syncUsersResp = await App.DataService.SyncUsers();
                await StatusResultFailed(syncUsersResp);

                // Pulls run in a fixed order, each paging until its running total reaches the
                // server's TotalCount.
                await GetCurrentInventoryAssetOwners(lastSuccessfulSyncDate, InitialSync);
                await GetCurrentOrganizations(lastSuccessfulSyncDate);
                await GetCurrentInventoryAssets(lastSuccessfulSyncDate, InitialSync);
                await GetCurrentInventoryLocations(lastSuccessfulSyncDate, InitialSync);
                await GetCurrentInventoryCostCenters(lastSuccessfulSyncDate, InitialSync);

                await App.Logger.Debug($"{TAG}.PerformSync", "Mark sync as successful.");

                // CurrentUser must be set by this point; device, OS and app details are reported
                // with the finished status.
                var saveSyncResp = await App.DataService.SetSyncFinishedStatus(
                    syncID,
                    CurrentUser.Id.Value,
                    App.Helper.DeviceInfo.GetAppVersion(),
                    App.Helper.DeviceInfo.GetOSVersion(),
                    App.Helper.DeviceInfo.GetDeviceModel());
                await StatusResultFailed(saveSyncResp);

                // The bar reaches 1 here; the success color is applied later by SyncFinished in
                // the finally block.
                await ChangeProgress(1, 500, AppResources.syncStepFinished);

                // The success record; the finally block keys navigation and stats on its Ok
                // status.
                SyncHistory = new DB.SyncHistory()
                {
                    Inventory = Inventory?.Id,
                    Status = SyncStatusCode.Ok,
                    Details = "Sync was succesfull.",
                    SynchronizationId = syncID
                };

                await App.Logger.Debug($"{TAG}.PerformSync", "Sync sucecssful!");
            }
            catch (OperationCanceledException ocEx)
            {
                // Set to null so OnDisappearing does not cancel a source that is already finished
                // with.
                cts = null;
                // Only the session check before the account step sets this flag; every other
                // cancellation, including user declines and failed results, takes the else branch.
                if (sessionExpired)
                {
                    await Application.Current.MainPage.Navigation.PopAsync();
                }
                else
                {
                    // No SynchronizationId is stored for cancelled runs, only inventory, status
                    // and details.
                    SyncHistory = new DB.SyncHistory()
                    {
                        Inventory = Inventory?.Id,
                        Status = SyncStatusCode.NoData,
                        Details = "Sync was canceled."
                    };

                    await App.Logger.Error(TAG, "Sync was cancelled.", ocEx);
                    ProgressText = AppResources.syncCanceled;
                    await SyncFinished(false, null, syncStarted);

                    // A cancelled initial sync removes the session created during login so the
                    // user is not left half signed in.
                    if (InitialSync)
                    {
                        await App.DataService.DeleteUserSession(false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception other than cancellation lands here, for example from a service
                // call or a failed cast.
                await App.Logger.Error(TAG, "General exception occurred while performing sync.", ex);

                if (InitialSync)
                {
                    await App.DataService.DeleteUserSession(false);
                }

                SetError(AppResources.msgSyncError);
                await SyncFinished(false, null, syncStarted);

                SyncHistory = new DB.SyncHistory()
                {
                    Inventory = Inventory?.Id,
                    Status = SyncStatusCode.DeviceError,
                    Details = "Device error occured: " + ex.Message
                };
            }
            finally
            {
                try
                {
                    // Reached after early returns and after the session-expired path, which leave
                    // the record null.
                    if (SyncHistory == null)
                    {
                        SyncHistory = new DB.SyncHistory()
                        {
                            Inventory = Inventory?.Id,
                            Status = SyncStatusCode.Unknown,
                            Details = "SyncHistory was not set during sync!"
                        };
                    }

                    // History is saved for every outcome that reaches this block, before the
                    // success branch runs.
                    await App.DataService.SaveSyncHistory(SyncHistory);

                    // Only an Ok run shows the success status, duration and stats; failures
                    // already called SyncFinished in their catch.
                    if (SyncHistory.Status == SyncStatusCode.Ok)
                    {
                        await SyncFinished(true, null, syncStarted);
                        ShowStats();

                        // When the session is deleted, the app returns to login; otherwise an
                        // initial sync goes to the dashboard for the signed-in user, or to login
                        // if none remains.
                        if (await App.DataService.DeleteUserSession(true))
                        {
                            App.Instance.NavigateToLogin();
                        }
                        else if (InitialSync)
                        {
                            var user = App.DataService.CheckUserSession();
                            if (user == null)
                            {
                                App.Instance.NavigateToLogin();
                            }
                            else
                            {
                                App.Instance.NavigateToDashboard(user.Username);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    await App.Logger.Error($"{TAG}.PerformSync", "Exception occurred while finishing sync", ex);
                }
            }

            // Re-enables the button and lets the screen sleep; early returns inside the try call
            // this themselves because they skip this line.
            SetSyncProcessingFinished();
        }

        /// <summary>
        /// Executed during initial sync, all data related to inventory and previous user credentials will be discarted - Db will be erased.
        /// </summary>
        private async Task<bool> PerformInitialSync()
        {
            // Returns false only when the user declines; every other failure leaves through
            // StatusResultFailed's exception.
            await App.Logger.Debug($"{TAG}.PerformSync", "Starting initial sync preparation");

            // Check if there's any unsynced assets
            var unsyncedCount = App.DataService.GetUnsyncedAuditedAssetsCount();

            // The count is shown in the prompt; choosing No keeps the database and stops the sync.
            if (unsyncedCount > 0)
            {
                var proceed = await Application.Current.MainPage.DisplayAlert(AppResources.titleNotification,
                    string.Format(AppResources.msgUnsyncedAssets, unsyncedCount),
                    AppResources.btnYes, AppResources.btnNo);

                if (!proceed)
                {
                    await ChangeDefaultProgress(AppResources.syncCanceled);
                    return false;
                }
            }

            // Erase DB before syncing
            App.DataService.DropDatabase();
            // Settings are written after the drop, so URL, username and sync method survive the
            // wipe and the service is reset to them before login.
            await StoreSyncSettings();

            await App.Logger.Debug($"{TAG}.PerformInitialSync", "Verifying user login credentials.");
            await ChangeDefaultProgress(AppResources.syncStepCheckCredentials);

            // Login may itself drop the database again or cancel the run when the server account
            // differs from the stored one.
            var loginResp = await Login();
            await StatusResultFailed(loginResp);

            await App.Logger.Debug($"{TAG}.PerformInitialSync", "Syncing current user & account details.");
            await ChangeDefaultProgress(AppResources.syncStepSyncCurrentUser);

            // The user is assigned before the status check, so CurrentUser holds whatever the
            // result carries even when the check then cancels.
            var userResult = await App.DataService.SyncCurrentUser();
            CurrentUser = userResult.User;  
            await StatusResultFailed(userResult);

            await App.Logger.Debug($"{TAG}.PerformInitialSync", "Fetch supported languages.");

            await ChangeDefaultProgress(string.Format(AppResources.syncStepFetchingDetails, AppResources.lblSyncSupportedLanguages));
            var syncLanguagesResp = await App.DataService.SyncLanguages();
            await StatusResultFailed(syncLanguagesResp);

            await App.Logger.Debug($"{TAG}.PerformSync", "Initial sync preperation successfull");

            return true;
        }

        /// <summary>
        /// Called right after ResetSyncProcessingScreen in PerformSync; SetSyncProcessingFinished
        /// undoes both settings.
        /// </summary>
        private void SetSyncProcessingScreen()
        {
            // Hide sync button during processing
            SyncButtonEnabled = false;

            // Make sure the screen won't go to sleep
            DeviceDisplay.KeepScreenOn = true;
        }

        /// <summary>
        /// Must run on every exit from PerformSync, otherwise the button stays disabled and the
        /// screen stays on.
        /// </summary>
        private void SetSyncProcessingFinished()
        {
            SyncButtonEnabled = true;
            InProgress = false;

            // Allow the screen to go to sleep again
            DeviceDisplay.KeepScreenOn = false;
        }

        /// <summary>
        /// Restores the default bar color and hides status, duration, hint, error and stats before
        /// a new run.
        /// </summary>
        private void ResetSyncProcessingScreen()
        {
            HideStats();
            ProgressValue = 0;
            ProgressOpacity = 1;
            ProgressColor = Color.FromHex("#3C8DBC");
            DurationVisible = false;
            StatusVisible = false;
            HintWrapperVisible = false;
            ErrorVisible = false;
        }

        /// <summary>
        /// Only sets the text; ErrorVisible is turned on separately by SyncFinished when the run
        /// fails.
        /// </summary>
        private void SetError(string msg)
        {
            ErrorMsg = msg;
        }

        /// <summary>
        /// Shown only after a successful run, from the finally block in PerformSync.
        /// </summary>
        private void ShowStats()
        {
            PushedWrapperVisible = true;
            PulledWrapperVisible = true;
            PushedImagesWrapperVisible = true;
        }

        private void HideStats()
        {
            PushedWrapperVisible = false;
            PulledWrapperVisible = false;
            PushedImagesWrapperVisible = false;
        }

        /// <summary>
        /// Checks the loggedin account from server, deletes all sync history data
        /// </summary>
        private async Task<StatusResult> CheckLoggedinAccount()
        {
            // Starts as a failure; only the Successfull login status turns it into success.
            var result = new StatusResult(false);

            // Checks the username against the account data already on the device, not against the
            // password.
            var checkUserAccount = App.DataService.CheckLoggedinAccount(Username);

            // A false status sets a generic message, which the specific status branches below
            // overwrite; an unmatched status with a true status leaves no message, so
            // StatusResultFailed logs and cancels without showing text.
            if (!checkUserAccount.Status)
            {
                result.Description = AppResources.msgUnknownLoginError;
            }

            // On success a session is created using the language culture of the user's supported
            // language, or null when that language is not found.
            if (checkUserAccount.LoginStatus == LoginStatus.Successfull)
            {
                await App.Logger.Debug(TAG, "User account for given username and password was found.");

                var supportedLanguage = App.DataService.GetLanguage(checkUserAccount.User.SupportedLanguage);
                await App.DataService.CreateUserSession(checkUserAccount.User.Username, supportedLanguage?.LanguageCulture, null);

                result.Status = true;
            }
            else if (checkUserAccount.LoginStatus == LoginStatus.MultipleAccountFound)
            {
                result.Description = AppResources.msgMultipleAccountsFound;
            }
            else if (checkUserAccount.LoginStatus == LoginStatus.AccountNotFound)
            {
                result.Description = AppResources.msgAccountNotFound;
            }
            else if (checkUserAccount.LoginStatus == LoginStatus.IncorrectLogin)
            {
                result.Description = AppResources.msgInvalidCredentials;
            }
            else if (checkUserAccount.LoginStatus == LoginStatus.InvalidAccount)
            {
                result.Description = AppResources.msgInvalidAccount;
            }
            else if (checkUserAccount.LoginStatus == LoginStatus.InvalidLicense)
            {
                result.Description = AppResources.msgInvalidLicense;
            }
            else if (checkUserAccount.LoginStatus == LoginStatus.TamperedLicense)
            {
                result.Description = AppResources.msgTamperedLicense;
            }
            else if (checkUserAccount.LoginStatus == LoginStatus.UserNotActive)
            {
                result.Description = AppResources.msgUserNotActive;
            }
            else if (checkUserAccount.LoginStatus == LoginStatus.UserNotFound)
            {
                result.Description = AppResources.msgUserNotFound;
            }

            // Each failing case returns Status false, so the caller's StatusResultFailed cancels
            // the sync.
            return result;
        }

        /// <summary>
        /// Logins the specified username.
        /// </summary>
        private async Task<LoginResult> Login()
        {
            // In demo mode username & password must be set automatically
            if (App.DataService.IsDemoMode())
            {
                // These fixed values replace whatever the user typed, so demo logins ignore the
                // entry fields.
                Username = "admin";
                Password = "demo";
            }

            // An empty device id is sent when none was found.
            LoginResult loginRes = await App.DataService.CheckLogin(Username, Password, DeviceId != null ? DeviceId : "");

            if (loginRes == null)
            {
                // Unexpected error occured
                return null;
            }

            // Failed logins get a user-facing description by status: connection error, incorrect
            // login, or a generic message for anything else.
            if (!loginRes.Status)
            {
                if (loginRes.LoginStatus == LoginStatus.ConnectionError)
                {
                    loginRes.Description = AppResources.msgNoConnection;
                }
                else if (loginRes.LoginStatus == LoginStatus.IncorrectLogin)
                {
                    loginRes.Description = AppResources.msgInvalidCredentials;
                }
                else
                {
                    loginRes.Description = AppResources.msgUnknownLoginError;
                }

                return loginRes;
            }

            // If there was some other account present, we must prevent user from doing anything else and wipe all user data
            if (App.DataService.SyncedAccountDifferent(loginRes.UserDTO.AccountId))
            {
                // Pressing OK proceeds only if the database drop also succeeds; pressing Cancel or
                // a failed drop stops the sync.
                var proceed = await Application.Current.MainPage.DisplayAlert(AppResources.titleError,
                        AppResources.msgErrorDifferentAccount + " " + AppResources.msgWipeDataWarning,
                        AppResources.btnOk, AppResources.btnCancel);

                if (proceed)
                {
                    proceed = App.DataService.DropDatabase();
                }

                // Cancel-then-throw makes the run end as a canceled initial sync, which also
                // deletes the session.
                if (!proceed)
                {
                    cts.Cancel();
                    cts.Token.ThrowIfCancellationRequested();
                }
            }

            return loginRes;
        }

        private async Task GetCurrentInventoryAssetOwners(DateTime? lastSuccessfullSyncDate, bool isInitialSync)
        {
            await App.Logger.Debug($"{TAG}.GetCurrentInventoryAssetOwners", "Fetch inventory cost centers.");
            await ChangeDefaultProgress(string.Format(AppResources.syncStepFetchingDetails, AppResources.lblSyncAssetOwners));

            // Pages are numbered from 1 and requested one at a time until the running total meets
            // the server's total.
            int currentPage = 1;

            int pulledAssetOwners = 0;
            // For example, with TotalCount 250 and pages of 100, the totals after each page are
            // 100, 200 and 250, so three requests are made; a TotalCount of 0 stops after one
            // request.
            while (true)
            {
                var ownerRes = await App.DataService.GetAssetOwnersFromServer(Inventory.Id.Value, lastSuccessfullSyncDate, currentPage, isInitialSync);
                await StatusResultFailed(ownerRes);

                var paginatedAssetOwners = ownerRes as PaginatedResult;

                pulledAssetOwners += paginatedAssetOwners.Count;

                if (pulledAssetOwners >= paginatedAssetOwners.TotalCount)
                {
                    break;
                }

                currentPage++;
            }
        }

        private async Task GetCurrentOrganizations(DateTime? lastSuccessfulSyncDate)
        {
            await App.Logger.Debug($"{TAG}.PerformSync", "Fetch inventory cost centers.");
            await ChangeDefaultProgress(string.Format(AppResources.syncStepFetchingDetails, AppResources.lblSyncOrganizations));

            int currentPage = 1;

            int pulledOrganizations = 0;
            while (true)
            {
                // Organizations are requested without an inventory id or initial-sync flag, unlike
                // the other pulls.
                var orgRes = await App.DataService.GetOrganizationsFromServer(lastSuccessfulSyncDate, currentPage);
                await StatusResultFailed(orgRes);

                var paginatedResult = orgRes as PaginatedResult;

                pulledOrganizations += paginatedResult.Count;

                if (pulledOrganizations >= paginatedResult.TotalCount)
                {
                    break;
                }

                currentPage++;
            }
        }


        private async Task GetCurrentInventoryCostCenters(DateTime? lastSuccessfullSyncDate, bool isInitialSync)
        {
            await App.Logger.Debug($"{TAG}.PerformSync", "Fetch inventory cost centers.");
            await ChangeDefaultProgress(string.Format(AppResources.syncStepFetchingDetails, AppResources.lblSyncCostCenters));

            int currentPage = 1;

            int pulledCostCenters = 0;
            while (true)
            {
                // A failed page cancels the whole sync through StatusResultFailed; pages already
                // fetched are not rolled back here.
                var ccResp = await App.DataService.GetCostCentersFromServer(Inventory.Id.Value, lastSuccessfullSyncDate, currentPage, isInitialSync);
                await StatusResultFailed(ccResp);

                var paginatedCCs = ccResp as PaginatedResult;

                pulledCostCenters += paginatedCCs.Count;

                if (pulledCostCenters >= paginatedCCs.TotalCount)
                {
                    break;
                }

                currentPage++;
            }
        }

        /// <summary>
        /// Gets the current inventory assets.
        /// </summary>
        private async Task GetCurrentInventoryAssets(DateTime? lastSuccessfulSyncDate, bool isInitialSync)
        {
            await App.Logger.Debug($"{TAG}.PerformSync", "Fetch inventory assets.");
            await ChangeDefaultProgress(string.Format(AppResources.syncStepFetchingDetails, AppResources.lblSyncAsset));

            int currentPage = 1;

            while (true)
            {
                var assetRes = await App.DataService.GetAssetsFromServer(Inventory.Id.Value, lastSuccessfulSyncDate, currentPage, isInitialSync);
                await StatusResultFailed(assetRes);

                var paginatedResult = assetRes as PaginatedResult;

                // Adds to the bound counter, so the page shows the pulled total as it grows and
                // the same value ends the loop.
                PulledAssets += paginatedResult.Count;

                if (PulledAssets >= paginatedResult.TotalCount)
                {
                    break;
                }

                currentPage++;
            }
        }

        /// <summary>
        /// Gets the current inventory locations.
        /// </summary>
        private async Task GetCurrentInventoryLocations(DateTime? lastSuccessfulSyncDate, bool isInitialSync)
        {
            await App.Logger.Debug($"{TAG}.PerformSync", "Fetch inventory locations.");
            await ChangeDefaultProgress(string.Format(AppResources.syncStepFetchingDetails, AppResources.lblSyncLocations));

            int currentPage = 1;

            int pulledLocations = 0;
            while (true)
            {
                var locationRes = await App.DataService.GetLocationsFromServer(Inventory.Id.Value, lastSuccessfulSyncDate, currentPage, isInitialSync);
                await StatusResultFailed(locationRes);

                var paginatedResult = locationRes as PaginatedResult;

                pulledLocations += paginatedResult.Count;

                if (pulledLocations >= paginatedResult.TotalCount)
                {
                    break;
                }

                currentPage++;
            }
        }

        /// <summary>
        /// Send unsynced locations to the server.
        /// </summary>
        private async Task SendLocations(Guid syncID, DateTime? lastSuccessfulSyncDate)
        {
            await App.Logger.Debug($"{TAG}.SendLocations", "Post inventory locations.");
            await ChangeDefaultProgress(string.Format(AppResources.syncStepPushingDetails, AppResources.lblSyncLocations));

            // The changed items are copied into a list so sent batches can be removed from its
            // front.
            var unsyncedLocations = (await App.DataService.GetChangedInventoryLocations(lastSuccessfulSyncDate)).ToList();

            // Batches of PostItemsSize are posted from the front. With 250 items and size 100:
            // send 100, remove, send 100, remove, send the last 50 and stop because 50 < 100; with
            // exactly 200 the second removal empties the list and the loop ends.
            while (unsyncedLocations.Count > 0)
            {
                var batch = unsyncedLocations.Take(PostItemsSize);

                var pushLocationsResp = await App.DataService.SyncPostInventoryLocations(syncID, batch);
                await StatusResultFailed(pushLocationsResp);

                // A short batch means the items just sent were the last, so nothing is removed and
                // the loop ends.
                if (unsyncedLocations.Count < PostItemsSize)
                {
                    break;
                }
                else
                {
                    unsyncedLocations.RemoveRange(0, PostItemsSize);
                }
            }
        }

        /// <summary>
        /// Sends the inventory cost centers.
        /// </summary>
        private async Task SendCostCenters(Guid syncID, DateTime? lastSuccessfulSyncDate)
        {
            await App.Logger.Debug($"{TAG}.SendCostCenters", "Post inventory cost centers.");

            await ChangeDefaultProgress(string.Format(AppResources.syncStepPushingDetails, AppResources.lblSyncCostCenters));

            // Same batching as SendLocations; an empty list posts nothing.
            var unsyncedCostCenters = (await App.DataService.GetChangedCostCenters(lastSuccessfulSyncDate)).ToList();

            while (unsyncedCostCenters.Count > 0)
            {
                var batch = unsyncedCostCenters.Take(PostItemsSize);
                var pushCcResp = await App.DataService.SyncPostInventoryCostCenter(syncID, batch);
                await StatusResultFailed(pushCcResp);

                if (unsyncedCostCenters.Count < PostItemsSize)
                {
                    break;
                }
                else
                {
                    unsyncedCostCenters.RemoveRange(0, PostItemsSize);
                }
            }
        }

        /// <summary>
        /// Sends the unsynced assets to the server.
        /// </summary>
        private async Task SendAssets(Guid syncID, DateTime? lastSuccessfulSyncDate)
        {
            await App.Logger.Debug($"{TAG}.SendAssets", "Post inventory assets.");

            await ChangeDefaultProgress(string.Format(AppResources.syncStepPushingDetails, AppResources.lblSyncAsset));

            var unsyncedAssets = (await App.DataService.GetChangedAssets(lastSuccessfulSyncDate)).ToList();
            // Records how many changed assets were queued, before any batch is sent.
            PushedAssets = unsyncedAssets.Count;

            while (unsyncedAssets.Count > 0)
            {
                var batch = unsyncedAssets.Take(PostItemsSize);
                var pushAssetsResp = await App.DataService.SyncPostInventoryAssets(syncID, batch);
                await StatusResultFailed(pushAssetsResp);

                if (unsyncedAssets.Count < PostItemsSize)
                {
                    break;
                }
                else
                {
                    unsyncedAssets.RemoveRange(0, PostItemsSize);
                }
            }
        }

        /// <summary>
        /// Sends the unsynced asset images to the server.
        /// </summary>
        private async Task SendImages(Guid inventoryId)
        {
            await App.Logger.Debug($"{TAG}.SendImages", "Post inventory asset images.");

            await ChangeDefaultProgress(string.Format(AppResources.syncStepPushingDetails, AppResources.lblSyncAssetImages));

            // All stored asset images are read; the upload is skipped when there are none, leaving
            // PushedImages at "0/0".
            var assetImages = await App.DataService.GetAllAssetImages();

            if (assetImages.Any())
            {
                // The token is passed so that leaving the page can stop the upload.
                var imageSyncResponse = await App.DataService.SyncPostInventoryAssetImages(inventoryId, assetImages, cts.Token);
                await StatusResultFailed(imageSyncResponse);

                // Checked after the status so a cancellation during the upload still ends the run
                // even if the result reported success.
                cts.Token.ThrowIfCancellationRequested();
                PushedImages = imageSyncResponse.Description;
            }
        }

        /// <summary>
        /// Store sync settings
        /// </summary>
        private async Task StoreSyncSettings()
        {
            // Each setting is loaded or created with its key, given the new value and saved; the
            // three follow the same pattern.
            var lastUsername = App.DataService.GetSetting(SettingKeys.LastUsername) as DeviceSetting;
            if (lastUsername == null)
            {
                lastUsername = new DeviceSetting { Key = SettingKeys.LastUsername.Key };
            }
            lastUsername.SettingValue = Username;
            App.DataService.SaveDeviceSetting(lastUsername);

            var syncMethod = App.DataService.GetSetting(SettingKeys.SyncMethod) as DeviceSetting;
            if (syncMethod == null)
            {
                syncMethod = new DeviceSetting { Key = SettingKeys.SyncMethod.Key };
            }
            // Stores the position in SyncMethodItems as text; a method not in the list would store
            // "-1".
            syncMethod.SettingValue = SyncMethodItems.IndexOf(SelectedSyncMethod).ToString();
            await App.Logger.Debug($"{TAG}.SaveSettings", "initial sync will be performed using sync method: " + syncMethod.SettingValue);
            App.DataService.SaveDeviceSetting(syncMethod);

            var serverUrlSetting = App.DataService.GetSetting(SettingKeys.ServerUrl) as DeviceSetting;
            if (serverUrlSetting == null)
            {
                serverUrlSetting = new DeviceSetting { Key = SettingKeys.ServerUrl.Key };
            }
            serverUrlSetting.SettingValue = ServerUrl;
            await App.Logger.Debug($"{TAG}.SaveSettings", "Initial sync will be performed to the server with URL: " + ServerUrl);
            App.DataService.SaveDeviceSetting(serverUrlSetting);

            // we need to reset the current service to match the new save setting
            App.ResetActiveService();

            // we need to track the sync type. NOTE: This needs to be done after the active service is set or Data Service will fail
            await App.Analytics.TrackSyncType(syncMethod.SettingValue);
        }

        /// <summary>
        /// Returns the server's creation date of the last successful sync for this device, or null
        /// when there is none or the device has no local record of it.
        /// </summary>
        private async Task<DateTime?> GetLastSuccessfulSyncDate()
        {
            await App.Logger.Debug($"{TAG}.PerformSync", "Fetch last successful sync.");
            var lastSyncResp = await App.DataService.GetLastSuccessfulSync(DeviceId != null ? DeviceId : "");
            await StatusResultFailed(lastSyncResp);

            // No successful sync on the server yields null, so pushes and pulls receive no
            // since-date.
            if (lastSyncResp.Synchronization == null)
            {
                return null;
            }

            var lastAppSync = App.DataService.GetSyncById(lastSyncResp.Synchronization.SynchronizationId);

            // If app does not have last successfull sync saved on device, we have to treat this as initial sync
            return lastAppSync == null ? null : lastSyncResp.Synchronization.CreatedDate;
        }

        /// <summary>
        /// Shows the final status, duration and, on failure, the error area, and reports the
        /// duration in whole seconds to analytics.
        /// </summary>
        private async Task SyncFinished(bool status, string msg, DateTime started)
        {
            await ChangeProgress(1, 500, status ? AppResources.syncStepFinished : AppResources.syncStepFailed,
                status ? ProgressState.Success : ProgressState.Error);

            StatusText = status ? AppResources.lblSyncStatusSuccess : AppResources.lblSyncStatusError;
            StatusColor = Color.FromHex(status ? "#4caf50" : "#f44336");
            StatusVisible = true;

            // Measured from the UTC start passed in from PerformSync.
            TimeSpan syncDuration = DateTime.UtcNow - started;
            var durationText = App.Helper.GetLocalisedDuration(syncDuration);

            // Rounded to the nearest second, so 12.6 s is reported as "13".
            int syncDurationSeconds = (int)Math.Round(syncDuration.TotalSeconds);
            await App.Analytics.TrackSyncTime(syncDurationSeconds.ToString());

            DurationText = durationText;
            DurationVisible = true;

            // ErrorVisible is shown only here, so a message set by SetError appears once the run
            // has finished.
            if (!status)
            {
                ErrorVisible = true;
            }
        }

        /// <summary>
        /// Wait for server to process sync triggered by changes pushed from the device
        /// </summary>
        private async Task<StatusResult> WaitForServerToProcessSyncData(Guid synchronizationId)
        {
            // Polls the server about once a second until it reports the data processed, reports an
            // error, or five minutes pass.
            var stopWatch = new System.Diagnostics.Stopwatch();
            stopWatch.Start();

            while (true)
            {
                // Each poll asks for the status of this synchronization id.
                var syncDataProcessed = await App.DataService.GetSynchronizationStatus(synchronizationId);

                // A failed status request shows the server description in an alert and then
                // returns a no-connection failure for the caller.
                if (!syncDataProcessed.Status)
                {
                    await ChangeProgress(1, 500, AppResources.syncStepFailed);
                    await Application.Current.MainPage.DisplayAlert(AppResources.titleError, syncDataProcessed.Description, AppResources.btnOk);

                    return new StatusResult(false, AppResources.msgNoConnection);
                }
                else if (syncDataProcessed.SyncStatus == LorreDor.Data.Enums.SyncStatus.DataProcessed)
                {
                    return StatusResult.Success();
                }
                else if ((int)syncDataProcessed.SyncStatus >= 100)
                {
                    // This means some kind of error occured on server
                    switch (syncDataProcessed.SyncStatus)
                    {
                        case LorreDor.Data.Enums.SyncStatus.ErrorInventoryLocked:
                            return new StatusResult(false, AppResources.msgSyncErrorInventoryLocked);

                        case LorreDor.Data.Enums.SyncStatus.ErrorNoActiveInventory:
                            return new StatusResult(false, AppResources.msgSyncErrorNoActiveInventory);

                        case LorreDor.Data.Enums.SyncStatus.ErrorInvalidSyncStatus:
                            return new StatusResult(false, AppResources.msgSyncErrorInvalidStatus);

                        // Unlisted error codes keep the server description as additional detail,
                        // which StatusResultFailed writes to the log.
                        default:
                            return new StatusResult(false, AppResources.msgSyncErrorUnknown, syncDataProcessed.Description);
                    }
                }

                // The limit is checked after each poll, so a status arriving just before five
                // minutes is still handled; at one-second delays that is roughly 300 polls.
                if (stopWatch.Elapsed >= TimeSpan.FromMinutes(5))
                {
                    return new StatusResult(false, AppResources.msgSyncErrorTimeout);
                }

                // Any non-error status other than DataProcessed waits one second and polls again.
                await Task.Delay(1000);
            }
        }

        /// <summary>
        /// On failure this never returns: it shows or sets the error, logs, cancels cts and throws
        /// OperationCanceledException, which PerformSync's catch handles. On success it returns
        /// false and the caller continues.
        /// </summary>
        private async Task<bool> StatusResultFailed(StatusResult result)
        {
            if (!result.Status)
            {
                // An expired session shows an alert, deletes the session and navigates to login
                // before the run is cancelled.
                if (result.HasSessionExpired)
                {
                    await Application.Current.MainPage.DisplayAlert(AppResources.titleError, AppResources.msgUserSessionExpired, AppResources.btnOk);

                    await App.DataService.DeleteUserSession(false);
                    App.Instance.NavigateToLogin();
                }
                else if (!string.IsNullOrEmpty(result.Description))
                {
                    SetError(result.Description);
                }

                // Logged for every failure, including expired sessions and results without a
                // description.
                await App.Logger.Error("SyncV2ViewModel", "StatusResultFailed", "Unexpected error: Description = " + result.Description + "; Additional = " + result.Additional + ";");

                // Cancel then throw, so the shared token is cancelled for any other holder and the
                // current call stack unwinds at once.
                cts.Cancel();
                cts.Token.ThrowIfCancellationRequested();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Demo hides URL and credentials, Cloud shows only credentials, and Web shows both; any
        /// other value leaves visibility unchanged.
        /// </summary>
        private void SyncMethodChanged()
        {
            if (SelectedSyncMethod.Equals(AppResources.lblSyncMethodDemo))
            {
                ChangeSyncDataVisibility(false, false);
            }
            else if (SelectedSyncMethod.Equals(AppResources.lblSyncMethodCloud))
            {
                ChangeSyncDataVisibility(false, true); // hide url
            }
            else if (SelectedSyncMethod.Equals(AppResources.lblSyncMethodWeb))
            {
                ChangeSyncDataVisibility(true, true);
            }
        }

        /// <summary>
        /// First argument is the server URL field, second the username and password fields.
        /// </summary>
        private void ChangeSyncDataVisibility(bool urlVisible, bool userPassVisible)
        {
            UrlVisible = urlVisible;
            UserPassVisible = userPassVisible;
        }

        /// <summary>
        /// Sets the bound value, animates the bar there over 500 ms and then applies the color for
        /// the given state.
        /// </summary>
        private async Task ChangeProgress(double progressTo, uint length, string newText, LorreDor.Data.Enums.ProgressState newState = LorreDor.Data.Enums.ProgressState.Default)
        {
            // A null text keeps the previous message; other text is shown in upper case.
            if (newText != null)
            {
                ProgressText = newText?.ToUpper();
            }

            // The bound value is updated before the animation, so ChangeDefaultProgress builds on
            // the target rather than the animated position.
            ProgressValue = progressTo;
            await SyncProgress.ProgressTo(progressTo, 500, Easing.Linear);

            // Any state other than Success or Error uses the default color.
            switch (newState)
            {
                case ProgressState.Success:
                    ProgressColor = Color.FromHex("#4caf50");
                    break;

                case ProgressState.Error:
                    ProgressColor = Color.FromHex("#f44336");
                    break;

                default:
                    ProgressColor = Color.FromHex("#3C8DBC");
                    break;
            };
        }

        /// <summary>
        /// Advances by ProgressIncrement from the current value, so repeated calls add up: 0.5
        /// becomes 0.56, then 0.62.
        /// </summary>
        private async Task ChangeDefaultProgress(string msg)
        {
            await ChangeProgress(ProgressValue + ProgressIncrement, 500, msg, ProgressState.Default);
        }

        /// <summary>
        /// Handles the back message: while a sync runs it only shows a wait notice; otherwise it
        /// pops the page.
        /// </summary>
        private async Task HandleExit()
        {
            if (InProgress)
            {
                await Application.Current.MainPage.DisplayAlert(AppResources.titleNotification, AppResources.msgWaitForSyncToExit, AppResources.btnOk);
            }
            else
            {
                await Application.Current.MainPage.Navigation.PopAsync();
            }
        }
    }
}
