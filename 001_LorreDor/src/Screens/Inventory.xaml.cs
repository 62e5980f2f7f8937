using LorreDor.Lang.Resx;
using LorreDor.Data.Enums;
using LorreDor.Model.DB;
using LorreDor.Model.Enums;
using LorreDor.Model.Scan;
using LorreDor.Model.Creator;
using LorreDor.Model.ListView;
using LorreDor.Model.Messaging;
using LorreDor.Model.Rules;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;
using LorreDor.Model.Custom;
using Newtonsoft.Json;

namespace LorreDor.Screens
{
    public partial class Inventory : ContentPage
    {
        /// <summary>
        /// Starts true and is cleared by OnAppearing. It is set again just before a detail or add
        /// page is pushed. While it is true, OpenAsset, OpenCostCenter and OpenLocation do nothing,
        /// and ParseScanResult does not resubscribe to barcodes, which leaves the resubscription to
        /// the next OnAppearing.
        /// </summary>
        public bool detailsLocked = true;
        /// <summary>
        /// ParseScanResult clears this at the start of every code, and Vibrate sets it again after
        /// it actually vibrates. Together they allow at most one vibration per processed code, even
        /// when several branches report feedback.
        /// </summary>
        private bool silenceVibrate = true;

        /// <summary>
        /// Replaced by the freshly loaded record in RefreshObjects on every appearance. Its Id is
        /// cast to Guid when new locations, cost centers and assets are created.
        /// </summary>
        public Model.DB.Inventory currentInventory;
        public AccountUser currentUser;
        /// <summary>
        /// The current selection that scans are audited against. Each of these three fields is
        /// reloaded by code in RefreshObjects, and a null value is shown as "/" by the matching
        /// Update*Text method.
        /// </summary>
        public InventoryLocation currentLocation;
        public InventoryCostCenter currentCostCenter;
        public InventoryAsset currentAsset;

        /// <summary>
        /// Whole-number volume read from the BeepIntensity setting and used by PlaySound for beeps
        /// and error tones.
        /// </summary>
        public int BeepVolume;
        public bool enableErrorVibrate;
        public bool enableSuccessVibrate;

        /// <summary>
        /// Set by the manual-entry, search and sync handlers before they push a page, so that a
        /// second tap cannot push another page. OnAppearing clears it when this page shows again.
        /// </summary>
        public bool locked = false;

        /// <summary>
        /// True while a BarcodeInput or Search page is on top of this one. OnDisappearing then
        /// keeps the manual-input subscriptions, so the codes that page posts still reach
        /// ParseScanResult. OnAppearing resets it after deciding whether to subscribe again.
        /// </summary>
        private bool inManualEntry = false;

        /// <summary>
        /// Loaded by RefreshObjects. IsCurrentDateValid compares its CreatedDate with the device
        /// clock before any code is processed.
        /// </summary>
        public Model.DB.SyncHistory LastSync;

        /// <summary>
        /// Set while a manual code or camera result is being processed. The OnAppearing that runs
        /// when the input page closes then skips the barcode subscription, and ParseScanResult
        /// subscribes itself once it has finished.
        /// </summary>
        public bool returnedFromModal = false;

        /// <summary>
        /// Makes the list build in OnAppearing happen only on the first appearance. After that the
        /// list is rebuilt by the scan, clear and refresh paths.
        /// </summary>
        private bool firstOpened = false;
        private ScreenResolution currentResolution;

        /// <summary>
        /// Built in the constructor with this page. SetBeepVolumeAndVibrate passes settings to it,
        /// and AuditAsset passes the current selection to it before each Run.
        /// </summary>
        private RuleEngine AuditRuleEngine;
        /// <summary>
        /// Created lazily by SetBeepVolumeAndVibrate. AuditAsset reads it directly to decide on
        /// success vibration and sound volume.
        /// </summary>
        private NotificationSettings NotificationSettings;
        /// <summary>
        /// Reloaded for the inventory's account on each appearance. FixedLength enables
        /// fixed-length parsing of scanned codes and rejects unknown codes, while DynamicLength
        /// looks unknown codes up across locations, cost centers and assets.
        /// </summary>
        private AuditMode CurrentMode;

        /// <summary>
        /// Set just before the camera page is pushed and cleared in OnAppearing. It stops a second
        /// tap from opening another scanner.
        /// </summary>
        private bool toolbarLocked = false;

        /// <summary>
        /// Reloaded on each appearance. It narrows ambiguous dynamic matches to one asset and is
        /// assigned to newly created assets.
        /// </summary>
        private Organization DefaultOrganization;

        /// <summary>
        /// Can only become true in InitDeviceSettings, when moving assets between locations is set
        /// to Ask and the device setting is "1". It lets AuditAsset record an asset at its expected
        /// location when the location-move rule is the only rule that blocks the audit.
        /// </summary>
        private bool AuditAssetWithoutLocChange = false;

        #region App Analytics
        /// <summary>
        /// These flags belong to one page instance. The first appearance is tracked as a page open
        /// and later appearances as resumes, and only the first camera scan and the first hardware
        /// scan are reported.
        /// </summary>
        private bool IsFirstStart = true;
        private bool IsFirstCameraScan = true;
        private bool IsFirstBRScan = true;
        #endregion

        #region Constructors
        /// <summary>
        /// InitializeComponent must run before CreateGestures and CreateEventHandlers, because both
        /// attach to controls declared in XAML. firstOpened makes the first OnAppearing build the
        /// asset list.
        /// </summary>
        public Inventory(Model.DB.Inventory inventory)
        {
            firstOpened = true;
            currentInventory = inventory;
            InitializeComponent();
            CreateGestures();
            CreateEventHandlers();
            AuditRuleEngine = new RuleEngine(this);
        }
        #endregion

        private void InitDeviceSettings()
        {
            // The device setting is read only when the move permission is Ask. With any other
            // permission the field keeps its current value, which is false on a new page.
            if (App.DataService.IsAllowAssetLocationMove() == Permission.Ask)
            {
                Setting setting = App.DataService.GetSetting(SettingKeys.AuditAssetWithoutLocChange);

                // A missing setting, or any value other than "1", leaves the exception switched
                // off.
                AuditAssetWithoutLocChange = setting != null && setting.SettingValue == "1";
            }
        }

        private void CreateEventHandlers()
        {
            // Flipping the switch moves the list between audited and remaining assets.
            // SetRemainingAssets reads IsChecked to choose which one to load.
            this.SwitchListDisplay.CheckedChanged += async (s, e) =>
            {
                await SetRemainingAssets();
            };
        }

        private void CreateGestures()
        {
            // Create gesture for asset
            TapGestureRecognizer assetTapGesture = new TapGestureRecognizer();
            // One recognizer is shared by the name and code labels, so tapping either label opens
            // the same Details/Clear dialog.
            assetTapGesture.Tapped += (s, e) => {
                AssetTapDialog(s, e);
            };
            AssetName.GestureRecognizers.Add(assetTapGesture);
            AssetNumber.GestureRecognizers.Add(assetTapGesture);

            // Create gesture for cost center
            TapGestureRecognizer ccTapGesture = new TapGestureRecognizer();
            ccTapGesture.Tapped += (s, e) => {
                CostCenterTapDialog(s, e);
            };
            CostCenterName.GestureRecognizers.Add(ccTapGesture);
            CostCenterCode.GestureRecognizers.Add(ccTapGesture);

            // Create gesture for location
            TapGestureRecognizer locationTapGesture = new TapGestureRecognizer();
            locationTapGesture.Tapped += (s, e) => {
                LocationTapDialog(s, e);
            };
            LocationName.GestureRecognizers.Add(locationTapGesture);
            LocationCode.GestureRecognizers.Add(locationTapGesture);
        }

        /// <summary>
        /// Runs each time the page becomes visible, including after every pushed or modal page
        /// closes. If the session has expired it pops the page. Otherwise it rebuilds
        /// subscriptions, reloads the current selection and settings, and recreates the toolbar.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            #region Track App Center Analytics

            if (IsFirstStart)
            {
                await App.Analytics.TrackPageOpen(GetType().Name);
                IsFirstStart = false;
            }
            else
            {
                await App.Analytics.TrackPageResume(GetType().Name);
            }

            #endregion

            // A null user means the session has ended, so the page leaves the navigation stack and
            // none of the setup below runs.
            currentUser = App.DataService.CheckUserSession();

            if (currentUser == null)
            {
                await Navigation.PopAsync();
            }
            else
            {
                // Store current resolution
                currentResolution = App.Helper.DeviceInfo.GetScreenResolution();

                if (firstOpened)
                {
                    firstOpened = false;

                    // Later appearances do not rebuild the list here. The scan, clear and
                    // REFRESH_ASSET paths rebuild it when the selection changes.
                    await SetRemainingAssets();
                }

                // Any detail or add page pushed earlier has closed by now, so opening details is
                // allowed again.
                detailsLocked = false;

                // Removing the subscription before adding it keeps repeated appearances from
                // registering a second handler for the same message.
                MessagingCenter.Unsubscribe<string>(this, "SessionExpired");

                MessagingCenter.Subscribe<string>(this, "SessionExpired", async (arg) =>
                {
                    await ReturnToDash();
                });

                // The subscription is always removed first. It is added again only when no manual
                // or camera code is still being processed, because in that case ParseScanResult
                // subscribes when it finishes.
                UnsubscribeBarcode();

                if (!returnedFromModal)
                {
                    SubscribeBarcode();
                }

                // When inManualEntry is true, OnDisappearing kept the manual subscriptions from
                // the previous appearance, so they are still active and are not registered again.
                if (!inManualEntry)
                {
                    MessagingCenter.Unsubscribe<App, ManualInputMessage>(this, TopicEnum.MANUAL_LOCATION.ToString());
                    MessagingCenter.Unsubscribe<App, ManualInputMessage>(this, TopicEnum.MANUAL_COST_CENTER.ToString());
                    MessagingCenter.Unsubscribe<App, ManualInputMessage>(this, TopicEnum.MANUAL_ASSET.ToString());
                    MessagingCenter.Unsubscribe<App, ManualInputMessage>(this, TopicEnum.REFRESH_ASSET.ToString());

                    MessagingCenter.Subscribe<App, ManualInputMessage>(this, TopicEnum.MANUAL_LOCATION.ToString(), async (App sender, ManualInputMessage msg) =>
                    {
                        // Manual codes come with a known type and organization, so they skip both
                        // script transformation and dynamic lookup in ParseScanResult.
                        await ParseScanResult(msg.Code, AuditType.Manual, BarcodeType.Location, msg.Organization);
                    });

                    MessagingCenter.Subscribe<App, ManualInputMessage>(this, TopicEnum.MANUAL_COST_CENTER.ToString(), async (App sender, ManualInputMessage msg) =>
                    {
                        await ParseScanResult(msg.Code, AuditType.Manual, BarcodeType.CostCenter, msg.Organization);
                    });

                    MessagingCenter.Subscribe<App, ManualInputMessage>(this, TopicEnum.MANUAL_ASSET.ToString(), async (App sender, ManualInputMessage msg) =>
                    {
                        await ParseScanResult(msg.Code, AuditType.Manual, BarcodeType.Asset, msg.Organization);
                    });

                    MessagingCenter.Subscribe<App, ManualInputMessage>(this, TopicEnum.REFRESH_ASSET.ToString(), async (App sender, ManualInputMessage msg) =>
                    {
                        // Reloads the shown asset by code and organization, then rebuilds the list
                        // so that its audited or remaining state is up to date.
                        RefreshAsset(msg.Code, msg.Organization);
                        await SetRemainingAssets();
                    });

                    MessagingCenter.Subscribe<App, ManualInputMessage>(this, "OpenAssetDetails", async (App sender, ManualInputMessage msg) =>
                    {
                        // This handler removes itself on its first delivery, so one message opens
                        // exactly one details page. OnDisappearing does not remove it.
                        MessagingCenter.Unsubscribe<App, ManualInputMessage>(this, "OpenAssetDetails");
                        await OpenAssetDetailsFromSearch(msg.Code, msg.Organization);
                    });
                }

                // Clears the locks set by the manual, search, sync and camera handlers, now that
                // the page they pushed has closed.
                locked = false;
                toolbarLocked = false;

                // Must run before SetInventoryDescription, because it replaces currentInventory
                // with the stored current inventory.
                await RefreshObjects();

                EnableButtons();

                SetInventoryDescription();
                SetBeepVolumeAndVibrate();
                ShowHideCostCenters();

                // Reset only after the subscription decisions above have used it.
                inManualEntry = false;

                // The toolbar is rebuilt from scratch on each appearance, in the order search,
                // camera (only when allowed) and sync. OnDisappearing relies on search being the
                // first item.
                ClearToolbarItems();
                AddSearchButton();
                AddCameraButton();
                AddSyncButton();

                // The mode is looked up per account, so ParseScanResult sees the mode of the
                // inventory that is open.
                CurrentMode = App.DataService.GetCurrentAuditMode(this.currentInventory.Account);

                await SetDefaultOrganization();
                InitDeviceSettings();
            }
        }

        /// <summary>
        /// Keeps the manual-input subscriptions while a BarcodeInput or Search page is on top,
        /// because that page posts its result back to this one while it is hidden. The barcode
        /// subscription is always dropped.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            if (!inManualEntry)
            {
                MessagingCenter.Unsubscribe<App, ManualInputMessage>(this, TopicEnum.MANUAL_LOCATION.ToString());
                MessagingCenter.Unsubscribe<App, ManualInputMessage>(this, TopicEnum.MANUAL_COST_CENTER.ToString());
                MessagingCenter.Unsubscribe<App, ManualInputMessage>(this, TopicEnum.MANUAL_ASSET.ToString());
                MessagingCenter.Unsubscribe<App, ManualInputMessage>(this, TopicEnum.REFRESH_ASSET.ToString());
            }

            UnsubscribeBarcode();

            // Remove search button
            if (ToolbarItems.Count > 0)
            {
                // Index 0 holds the search button that AddSearchButton adds first. The whole
                // toolbar is rebuilt on the next appearance anyway.
                ToolbarItems.RemoveAt(0);
            }
        }

        /// <summary>
        /// Lets other code that holds this page trigger a list rebuild for the current selection.
        /// </summary>
        public async Task Reopen()
        {
            await SetRemainingAssets();
        }

        public async Task ReturnToDash()
        {
            await Navigation.PopAsync();
        }

        private void RefreshAsset(string code, string organizationCode)
        {
            // If no asset matches the code and organization, the asset currently shown stays in
            // place.
            InventoryAsset newAsset = App.DataService.GetInventoryAssetForCode(code, organizationCode);

            if (newAsset != null)
            {
                currentAsset = newAsset;
                UpdateAssetText();
            }
        }

        private void ShowHideCostCenters()
        {
            // The cost-center row is hidden entirely when the data store has no cost centers at
            // all.
            CostCenterWrapper.IsVisible = App.DataService.GetNumberOfCostCenters() > 0;
        }

        /// <summary>
        /// Brings the page in line with the stored data after another page may have changed it. If
        /// a different inventory is now current, all selections are cleared. Otherwise each
        /// selection is fetched again by its code, so edits made elsewhere show up, and a lookup
        /// that finds nothing shows "/".
        /// </summary>
        private async Task RefreshObjects()
        {
            Model.DB.Inventory refreshedInventory = App.DataService.GetCurrentInventory();

            if (refreshedInventory.Id != currentInventory.Id)
            {
                await ClearLocation(null, null);
                await ClearCostCenter(null, null);
                ClearAsset(null, null);
            }

            currentInventory = refreshedInventory;

            if (currentLocation != null)
            {
                currentLocation = App.DataService.GetInventoryLocationForCode(currentLocation.Code);
                UpdateLocationText();
            }

            if (currentCostCenter != null)
            {
                currentCostCenter = App.DataService.GetInventoryCostCenterForCode(currentCostCenter.Code);
                UpdateCostCenterText();
            }

            if (currentAsset != null)
            {
                // The asset lookup needs the organization code, not the stored organization id.
                // When no organization is found, null is passed as the organization code.
                Organization organization = await App.DataService.GetOrganization(currentAsset.Organization);
                currentAsset = App.DataService.GetInventoryAssetForCode(currentAsset.Code, organization?.Code);
                UpdateAssetText();
            }

            LastSync = App.DataService.GetLastSync();
        }

        private void SetInventoryDescription()
        {
            if (currentInventory != null && currentInventory.Description != null)
            {
                Title = currentInventory.Description;
            }
        }

        private async Task SetDefaultOrganization()
        {
            DefaultOrganization = await App.DataService.GetDefaultDeviceOrganization();
        }

        private void SetBeepVolumeAndVibrate()
        {
            Setting intensitySetting = App.DataService.GetSetting(SettingKeys.BeepIntensity);
            Setting successVibrateEnabled = App.DataService.GetSetting(SettingKeys.SuccessVibrateEnabled);
            Setting errorVibrateEnabled = App.DataService.GetSetting(SettingKeys.ErrorVibrateEnabled);

            // The stored value is parsed as a double and then truncated, so "7.9" gives 7. A
            // missing setting gives volume 0.
            BeepVolume = intensitySetting != null ? (int)Double.Parse(intensitySetting.SettingValue) : 0;
            enableSuccessVibrate = successVibrateEnabled != null && successVibrateEnabled.SettingValue == "1";
            enableErrorVibrate = errorVibrateEnabled != null && errorVibrateEnabled.SettingValue == "1";

            // Determine notification settings
            if (NotificationSettings == null)
            {
                // Created once and then updated on every appearance, so the rule engine always
                // holds the current sound and vibration preferences.
                NotificationSettings = new NotificationSettings();
            }

            NotificationSettings.SoundVolume = intensitySetting != null ? (int)Double.Parse(intensitySetting.SettingValue) : 0;
            NotificationSettings.VibrateOnSuccess = successVibrateEnabled != null && successVibrateEnabled.SettingValue == "1";
            NotificationSettings.VibrateOnError = errorVibrateEnabled != null && errorVibrateEnabled.SettingValue == "1";

            // Update audit rule engine
            AuditRuleEngine.UpdateSettings(NotificationSettings);
        }

        private void PlaySound(SoundType type)
        {
            // Sound plays on a pool thread, so scan handling does not wait for the tone to finish.
            Task.Factory.StartNew(() =>
            {
                App.Helper.Sound.PlaySound(BeepVolume, type);
            });
        }

        /// <summary>
        /// Rebuilds the asset list for the selected location and cost center. Data is loaded inside
        /// Task.Run, and the count label is updated through BeginInvokeOnMainThread. When no
        /// location is selected, only the placeholder message is shown.
        /// </summary>
        private async Task SetRemainingAssets()
        {
            if (currentLocation != null)
            {
                // The page is put into a loading state with an empty list before the background
                // query starts, so stale rows are not shown while it runs.
                RemainingAndSelectionWrapper.IsVisible = false;
                NoLocationSelected.IsVisible = false;
                ActivityIndicator.IsVisible = true;
                RemainingItemsCount.Text = "0";
                AssetsListView.ItemsSource = null;

                List<AssetListItem> items = await Task.Run(async () => {
                    // Owner and organization columns are only filled in when the data store has
                    // owners or organizations at all.
                    bool showAssetOwners = App.DataService.GetNumberOfAssetOwners() > 0;
                    bool showOrganizations = App.DataService.GetNumberOfOrganizations() > 0;
                    int assetsToDisplayCount = 0;
                    string textToDisplay = "";

                    // The count and the list below use the same switch state, so the number shown
                    // matches the rows that follow.
                    if (SwitchListDisplay.IsChecked)
                    {
                        textToDisplay = AppResources.lblAuditedItems;
                        assetsToDisplayCount = App.DataService.GetNumberOfAuditedAssetsForLocationAndCC(currentLocation, currentCostCenter);
                    }
                    else
                    {
                        textToDisplay = AppResources.lblRemainingItems;
                        assetsToDisplayCount = App.DataService.GetNumberOfRemainingAssetsForLocationAndCC(currentLocation, currentCostCenter);
                    }

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        this.RemainingItemsCount.Text = assetsToDisplayCount.ToString();
                        this.RemainingItemsLabel.Text = textToDisplay;
                    });

                    IEnumerable<InventoryAsset> assets;

                    if (SwitchListDisplay.IsChecked)
                    {
                        assets = await App.DataService.GetAuditedAssets(currentInventory, currentLocation, currentCostCenter);
                    }
                    else
                    {
                        assets = await App.DataService.GetRemainingAssets(currentInventory, currentLocation, currentCostCenter);
                    }

                    List<AssetListItem> newAssetListItems = new List<AssetListItem>();

                    // Each asset can need further lookups for its owner and organization. These
                    // run one at a time, inside the per-row try block.
                    foreach (InventoryAsset asset in assets)
                    {
                        try
                        {
                            AssetOwner owner = null;

                            if (showAssetOwners)
                            {
                                owner = App.DataService.GetAssetOwner(App.DataService.GetAssetOwnerCodeForAsset(asset));
                            }

                            // The owner column shows the owner code, then " - " and the owner
                            // name, for example "OW1 - Finance". If no named owner is found, the
                            // code is followed by "/", giving "OW1/". A null column means the
                            // feature is absent and the column is not shown.
                            newAssetListItems.Add(new AssetListItem(
                                App.DataService.GetNameValueForEntity(asset),
                                App.DataService.GetCodeValueForEntity(asset),
                                asset.ExpectedCostCenter,
                                showAssetOwners ? (App.DataService.GetAssetOwnerCodeForAsset(asset) + ((owner != null && owner.Name != null) ? " - " + owner.Name : "/")) : null,
                                showOrganizations ? ((await App.DataService.GetOrganization(asset.Organization))?.Code ?? "") : null
                            ));
                        }
                        catch (Exception)
                        {
                            // A row whose lookups throw is shown as "#" placeholders instead of
                            // stopping the whole list. Columns that are switched off stay null
                            // here as well.
                            newAssetListItems.Add(new AssetListItem("#", "#", "#", showAssetOwners ? "#" : null, showOrganizations ? "#" : null));
                        }
                    }

                    return newAssetListItems;
                });

                // Assigned only after the whole list is built, so the view never shows half a
                // list.
                AssetsListView.ItemsSource = items;

                ActivityIndicator.IsVisible = false;
                AssetsListView.IsVisible = true;

                if (App.DataService.GetNumberOfAssetOwners() > 0)
                {
                    // Taller rows leave room for the owner line, which is only filled in when
                    // owners exist.
                    AssetsListView.RowHeight = 80;
                }
                else
                {
                    AssetsListView.RowHeight = 55;
                }

                RemainingAndSelectionWrapper.IsVisible = true;
            }
            else
            {
                NoLocationSelected.IsVisible = true;
                RemainingAndSelectionWrapper.IsVisible = false;
                AssetsListView.IsVisible = false;
            }
        }

        /// <summary>
        /// Hardware scanner codes arrive with type Unknown and no organization. ParseScanResult
        /// then classifies them through the script engine and, in dynamic mode, through
        /// GetItemForDynamicCode.
        /// </summary>
        private void SubscribeBarcode()
        {
            MessagingCenter.Subscribe<App, BarcodeMessage>(this, TopicEnum.BARCODE.ToString(), async (App sender, BarcodeMessage msg) =>
            {
                if (IsFirstBRScan)
                {
                    await App.Analytics.TrackBarcodeReaderScan();

                    IsFirstBRScan = false;
                }

                await ParseScanResult(msg, AuditType.Scanner, BarcodeType.Unknown, null);
            });
        }

        private void UnsubscribeBarcode()
        {
            MessagingCenter.Unsubscribe<App, BarcodeMessage>(this, TopicEnum.BARCODE.ToString());
        }

        /// <summary>
        /// Returns false when the last sync record is newer than the device clock. For example, a
        /// sync stored at 10:00 UTC on a device that reads 09:00 UTC blocks every scan until the
        /// clock is corrected.
        /// </summary>
        private bool IsCurrentDateValid()
        {
            return LastSync.CreatedDate <= DateTime.UtcNow;
        }

        private async Task DisplayInvalidCurrentDateWarning()
        {
            // The UTC sync time is converted to local time using the device's offset at that time,
            // so the message shows a time the user recognises.
            var offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.SpecifyKind((DateTime)LastSync.CreatedDate, DateTimeKind.Utc));
            // With a local offset of +02:00, for example, a sync stored at 10:00 is shown as 12:00
            // in the alert.
            var currentDate = ((DateTime)LastSync.CreatedDate).AddHours(offset.TotalHours);

            await DisplayAlert(AppResources.titleError, string.Format(AppResources.msgCurrentDateInvalid, currentDate.ToString()), AppResources.btnOk);
        }

        private async Task ParseScanResult(string data, AuditType auditType, BarcodeType manualType, string organizationCode)
        {
            // Wraps typed or selected text so that it travels through the same pipeline as a scan.
            // Source is "MANUAL", and Length is the length of the text.
            BarcodeMessage msg = new BarcodeMessage() { ScannedDate = DateTime.UtcNow, Source = "MANUAL", Data = data, Length = data.Length };
            await ParseScanResult(msg, auditType, manualType, organizationCode);
        }

        /// <summary>
        /// The shared pipeline for every code. It checks the session and the clock, builds a
        /// Barcode, sets its type (given for manual input, transformed by the script engine for
        /// scans, or resolved by dynamic lookup), dispatches to the matching handler, and finally
        /// resubscribes to barcodes unless a detail page was pushed.
        /// </summary>
        private async Task ParseScanResult(BarcodeMessage msg, AuditType auditType, BarcodeType manualType, string organizationCode)
        {
            // Re-arms vibration so that this code can give one vibration.
            silenceVibrate = false;

            // Hardware scans that arrive while this code is processed are not handled, because the
            // subscription is only restored at the end.
            UnsubscribeBarcode();

            bool operationSuccesfull = true;

            if (auditType == AuditType.Manual)
            {
                // Makes the OnAppearing that runs when the input page closes skip the barcode
                // subscription, which is added back at the end of this method instead.
                returnedFromModal = true;
            }

            if (App.DataService.CheckUserSession() == null)
            {
                // The pop is posted to the main thread. The flag then stops all processing, but
                // the clock check below still runs.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Navigation.PopAsync();
                });

                operationSuccesfull = false;
            }

            // A device clock set earlier than the last sync stops processing, with error vibration
            // and an alert showing the sync time.
            if (!IsCurrentDateValid()) {
                Vibrate(false);
                await DisplayInvalidCurrentDateWarning();
                operationSuccesfull = false;
            }

            if (operationSuccesfull)
            {
                // Fixed-length parsing applies only to scanned codes. Manual input is always taken
                // as typed.
                bool isFixedLengthCode = (this.CurrentMode == AuditMode.FixedLength && auditType != AuditType.Manual);

                Barcode code = new Barcode(msg, isFixedLengthCode);

                if (auditType == AuditType.Manual)
                {
                    code.Type = manualType;
                }
                else
                {
                    // The script engine may change the data and set the type. A null result means
                    // the transformation failed, and the user gets an error alert.
                    code = await App.ScriptEngine.TransformCode(code);
                }

                if (code == null)
                {
                    await DisplayAlert(AppResources.titleError, AppResources.msgCodeExceptionError, AppResources.btnOk);
                }
                else
                {
                    // Only dynamic mode resolves unknown codes by looking them up. In fixed-length
                    // mode an unknown code goes straight to ProcessUnknown, which reports the
                    // length error. The selection also supplies the organization code used for
                    // assets.
                    if (code.Type == BarcodeType.Unknown && this.CurrentMode == AuditMode.DynamicLength)
                    {
                        DynamicCodeSelection selection = await GetItemForDynamicCode(code);
                        code.Type = selection.Type;
                        organizationCode = selection.OrganizationCode;
                    }

                    switch (code.Type)
                    {
                        case BarcodeType.Location:
                            await ProcessLocation(code.Data);
                            break;
                        case BarcodeType.CostCenter:
                            await ProcessCostCenter(code.Data);
                            break;
                        case BarcodeType.Asset:
                            await ProcessAssetWithEngine(code.Data, auditType, organizationCode);
                            break;
                        default:
                            await ProcessUnknown(code.Data);
                            break;
                    }
                }
            }

            // Reset before the detailsLocked check, so that when a page was pushed, the
            // OnAppearing after that page closes subscribes to barcodes again.
            if (returnedFromModal)
            {
                this.returnedFromModal = false;
            }

            if (detailsLocked)
            {
                // A pushed detail or add page is open, so scans must not be handled behind it.
                // OnAppearing subscribes again when the user comes back.
                return;
            }

            SubscribeBarcode();
        }

        /// <summary>
        /// Finds every entity whose code equals the data: a location, a cost center and any number
        /// of assets, possibly one per organization. Each match gets a readable label. One match is
        /// returned at once. Several matches are narrowed by the default organization or offered in
        /// an action sheet. Cancelling, or finding nothing, returns Unknown.
        /// </summary>
        private async Task<DynamicCodeSelection> GetItemForDynamicCode(Barcode code)
        {
            List<(BarcodeType Type, string Name, string OrganizationCode)> results = new List<(BarcodeType Type, string Name, string OrganizationCode)>();

            // Add label for location, if any
            InventoryLocation location = App.DataService.GetInventoryLocationForCode(code.Data);
            // Locations and cost centers carry a null organization code, so selecting one of them
            // leaves organizationCode null for ProcessLocation and ProcessCostCenter.
            if (location != null)
                results.Add((BarcodeType.Location, AppResources.lblLocationShort + ": " + location.Name, null));

            // Add label for cost center, if any
            InventoryCostCenter costCenter = App.DataService.GetInventoryCostCenterForCode(code.Data);
            if (costCenter != null)
                results.Add((BarcodeType.CostCenter, AppResources.lblCostCenterShort + ": " + costCenter.Name, null));

            // Add labels for assets, if any
            List<InventoryAsset> assets = new List<InventoryAsset>();
            // The same code can exist in several organizations, so every matching asset is listed,
            // each with its organization name after " | ".
            IEnumerable<InventoryAsset> matchingAssets = await App.DataService.GetInventoryAssetsForCode(code.Data);
            if (matchingAssets != null)
                assets.AddRange(matchingAssets);
            foreach (InventoryAsset a in assets)
            {
                Organization organization = null;

                string orgText = String.Empty;
                if (a.Organization.HasValue)
                {
                    organization = await App.DataService.GetOrganization(a.Organization);
                    if (organization != null)
                    {
                        orgText = " | " + organization.Name;
                    }
                }

                results.Add((BarcodeType.Asset, AppResources.lblAssetShort + ": " + a.Name + orgText, organization?.Code));
            }

            // If there's a single match, just return it without prompting the user
            if (results.Count() == 1)
                return new DynamicCodeSelection(results[0].Type, results[0].OrganizationCode);

            // If there's more than one match, we need to ask the user which one they want
            if (results.Count() > 0)
            {
                // Narrow by default organization, if one is set
                if (DefaultOrganization != null)
                {
                    // The comparison ignores case. If assets "X" exist in organizations "A" and
                    // "B" and the default code is "a", only the asset in "A" passes, and it is
                    // chosen without asking. A location match always passes this filter, so when a
                    // location also matches there are two entries and the sheet is still shown.
                    var orgMatch = results.Where(x => x.OrganizationCode?.ToLower() == DefaultOrganization.Code?.ToLower() || x.Type == BarcodeType.Location);
                    if (orgMatch.Count() == 1 && orgMatch.First().Type == BarcodeType.Asset)
                    {
                        return new DynamicCodeSelection(orgMatch.First().Type, orgMatch.First().OrganizationCode);
                    }
                }

                // Error feedback warns the user that the code was ambiguous before the choice
                // appears.
                Vibrate(false);
                PlaySound(SoundType.Error);

                IEnumerable<string> options = results.Select(x => x.Name);

                string action = await DisplayActionSheet(AppResources.titleSelectDialogAction, AppResources.btnCancel, null, options.ToArray());

                var result = results.FirstOrDefault(x => x.Name.Equals(action));
                // Cancel returns a string that matches no label, so FirstOrDefault yields the
                // default tuple and the method falls through to Unknown. If two entries have
                // identical labels, the first one is used.
                if (!result.Equals(default((BarcodeType, string, string))))
                {
                    return new DynamicCodeSelection(result.Type, result.OrganizationCode);
                }
            }

            return new DynamicCodeSelection(BarcodeType.Unknown);
        }

        /// <summary>
        /// Vibrates at most once per code, because silenceVibrate is set after the first vibration.
        /// Success and error each have their own switch, duration and pulse count, and the
        /// vibration runs on a pool thread.
        /// </summary>
        private void Vibrate(bool isSuccessfull)
        {
            if (!silenceVibrate)
            {
                if ((isSuccessfull && enableSuccessVibrate) || (!isSuccessfull && enableErrorVibrate))
                {
                    Task.Factory.StartNew(() =>
                    {
                        App.Helper.Sound.Vibrate(
                            isSuccessfull ? Constants.SuccessVibrateDuration : Constants.ErrorVibrateDuration,
                            isSuccessfull ? Constants.SuccessVibratePulses : Constants.ErrorVibratePulses
                        );
                    });

                    silenceVibrate = true;
                }
            }
        }

        /// <summary>
        /// A known code becomes the current location. Moving to a different location clears the
        /// asset and, when the setting asks for it, the cost center. An unknown code gives error
        /// feedback and, depending on the add permission, opens AddLocation directly, asks first,
        /// or only shows an alert. The list is rebuilt in every case.
        /// </summary>
        private async Task ProcessLocation(string code)
        {
            InventoryLocation locationFromCode = App.DataService.GetInventoryLocationForCode(code);

            if (locationFromCode != null)
            {
                // Scanning the location that is already selected keeps the current asset and cost
                // center.
                if (currentLocation != null && locationFromCode.Code != currentLocation.Code)
                {
                    if (App.DataService.IsClearCostCenterAfterLocationMove())
                    {
                        await ClearCostCenter(null, null);
                    }
                    ClearAsset(null, null);
                }

                Vibrate(true);
                PlaySound(SoundType.Beep);

                currentLocation = locationFromCode;

                UpdateLocationText();
            }
            else
            {
                Vibrate(false);
                PlaySound(SoundType.Error);
                Permission permission = App.DataService.IsAllowAddLocation();

                if (permission.IsYesOrAsk())
                {
                    bool add = true;

                    if (permission.IsAsk())
                    {
                        add = false;

                        if (await DisplayActionSheet(AppResources.titleAskAddLocation, null, null, AppResources.btnYes, AppResources.btnNo) == AppResources.btnYes)
                        {
                            add = true;
                        }
                    }

                    if (add)
                    {
                        // AddLocation pushes the add page and sets detailsLocked. The list rebuild
                        // below still runs, under the pushed page.
                        await AddLocation(code);
                    }
                }
                else
                {
                    await DisplayAlert(AppResources.titleNotification, string.Format(AppResources.msgUnknownLocation, code), AppResources.btnOk);
                }
            }

            await SetRemainingAssets();
        }

        /// <summary>
        /// Same flow as ProcessLocation, except that changing the cost center leaves the current
        /// asset in place.
        /// </summary>
        private async Task ProcessCostCenter(string code)
        {
            InventoryCostCenter costCenterFromCode = App.DataService.GetInventoryCostCenterForCode(code);

            if (costCenterFromCode != null)
            {
                Vibrate(true);
                PlaySound(SoundType.Beep);

                currentCostCenter = costCenterFromCode;

                UpdateCostCenterText();
            }
            else
            {
                Vibrate(false);
                PlaySound(SoundType.Error);
                Permission permission = App.DataService.IsAllowAddCostCenter();

                if (permission == Permission.Yes || permission == Permission.Ask)
                {
                    bool add = true;

                    if (permission == Permission.Ask)
                    {
                        add = false;

                        if (await DisplayActionSheet(AppResources.titleAskAddCostCenter, null, null, AppResources.btnYes, AppResources.btnNo) == AppResources.btnYes)
                        {
                            add = true;
                        }
                    }

                    if (add)
                    {
                        await AddCostCenter(code);
                    }
                }
                else
                {
                    await DisplayAlert(AppResources.titleNotification, string.Format(AppResources.msgUnknownCostCenter, code), AppResources.btnOk);
                }
            }

            await SetRemainingAssets();
        }

        /// <summary>
        /// A code that matches an asset is audited, and the list is rebuilt only when the audit
        /// succeeds. A code with no matching asset goes to AddAsset, and that path always returns
        /// true.
        /// </summary>
        private async Task<bool> ProcessAssetWithEngine(string code, AuditType auditType, string organizationCode)
        {
            InventoryAsset auditedAsset = App.DataService.GetInventoryAssetForCode(code, organizationCode);

            if (auditedAsset != null)
            {
                bool audited = await AuditAsset(auditedAsset, auditType);

                if (audited)
                {
                    await SetRemainingAssets();
                }

                return audited;
            }
            else
            {
                await AddAsset(code);
                return true;
            }
        }

        /// <summary>
        /// Sets the asset as current and runs the audit rules against the current selection. Any
        /// rule error clears the asset and returns false, with one exception: when the device
        /// exception is on and the only breaking rule is the location-move rule. Ok and
        /// AlreadyAudited both count as success, with vibration and sound taken from
        /// NotificationSettings.
        /// </summary>
        private async Task<bool> AuditAsset(InventoryAsset asset, AuditType auditType)
        {
            bool auditOnExpectedLocation = false;

            currentAsset = asset;

            // Update rule params
            AuditRuleEngine.UpdateParams(new RuleParams(currentAsset, currentLocation, currentCostCenter, auditType, false));

            // Settings were passed to the engine in SetBeepVolumeAndVibrate and the parameters
            // just above, so the engine's feedback follows the current preferences.
            RuleEngineResult result = await AuditRuleEngine.Run();

            if (result.HasErrors)
            {
                if (AuditAssetWithoutLocChange)
                {
                    var breaking = result.Results.Where(x => x.BreakExecution);
                    // Exactly one breaking result must exist, and it must be the location-move
                    // rule. Any other breaking rule, or a second one, still rejects the asset.
                    if (breaking.Count() == 1 && breaking.FirstOrDefault().RuleName == Rule.AssetRuleLocationMove.Name)
                    {
                        auditOnExpectedLocation = true;
                    }
                }

                if (!auditOnExpectedLocation)
                {
                    ClearAsset(null, null);

                    return false;
                }
            }

            // With the exception in force, the asset is recorded at its expected location instead
            // of the selected one. For example, an asset expected at L1 that is scanned while L2
            // is selected is recorded against L1.
            AuditStatus status = App.DataService.AuditAsset(currentUser, auditOnExpectedLocation && AuditAssetWithoutLocChange ? App.DataService.GetInventoryLocationForCode(currentAsset.ExpectedLocation) : currentLocation, currentCostCenter, currentAsset, auditType);

            if (status == AuditStatus.Ok || status == AuditStatus.AlreadyAudited)
            {
                if (NotificationSettings.VibrateOnSuccess)
                {
                    App.Helper.Vibrate(VibrateType.Notification);
                }

                // Unlike PlaySound, this call runs on the current thread and uses the
                // NotificationSettings volume.
                App.Helper.Sound.PlaySound(NotificationSettings.SoundVolume, SoundType.Notification);

                UpdateAssetText();

                return true;
            }
            else
            {
                ClearAsset(null, null);
                return false;
            }
        }

        /// <summary>
        /// Builds a new, unsaved location for the current inventory, marked IsNew and HasChanged,
        /// and opens the add page for it. detailsLocked stays set until this page appears again.
        /// </summary>
        private async Task<bool> AddLocation(string code)
        {
            InventoryLocation location = new InventoryLocation{
                Code = code,
                Inventory = (Guid)currentInventory.Id,
                IsNew = true,
                HasChanged = true
            };

            detailsLocked = true;

            await Navigation.PushAsync(new AddLocation(location, false, CurrentMode));
            return true;
        }

        /// <summary>
        /// Builds a new, unsaved cost center in the same way as AddLocation and opens its add page.
        /// </summary>
        private async Task<bool> AddCostCenter(string code)
        {
            InventoryCostCenter costCenter = new InventoryCostCenter{
                Code = code,
                Inventory = (Guid)currentInventory.Id,
                IsNew = true,
                HasChanged = true
            };

            detailsLocked = true;

            await Navigation.PushAsync(new AddCostCenter(costCenter, false, CurrentMode));
            return true;
        }

        /// <summary>
        /// Yes creates the asset straight away, Ask needs confirmation, and any other permission
        /// shows the unknown-asset alert. The new asset is marked as a manual audit by the current
        /// user and prefilled with the current location, cost center and default organization, when
        /// these are set.
        /// </summary>
        private async Task<bool> AddAsset(string code)
        {
            // Check if user has permission to create new assets
            Permission permission = App.DataService.IsAllowAddAsset();
            bool add = false;
            if (permission == Permission.Yes)
            {
                add = true;
            }
            else if (permission == Permission.Ask)
            {
                add = await DisplayAlert(AppResources.titleNotification, AppResources.titleAskAddAsset, AppResources.btnYes, AppResources.btnNo);
            }

            if (add)
            {
                InventoryAsset asset = new InventoryAsset
                {
                    Code = code,
                    IsNew = true,
                    AuditUser = currentUser.Id,
                    Inventory = (Guid)currentInventory.Id,
                    HasChanged = true,
                    AuditType = (int)AuditType.Manual
                };

                if (currentLocation != null)
                {
                    asset.ActualLocation = currentLocation.Code;
                }

                if (currentCostCenter != null)
                {
                    asset.ActualCostCenter = currentCostCenter.Code;
                }

                if (DefaultOrganization != null)
                {
                    asset.Organization = DefaultOrganization.Id;
                }

                detailsLocked = true;

                // Open asset screen
                await Navigation.PushAsync(new AssetDetailsTabbed(asset, null, AssetDetailsMode.New, this.CurrentMode));

                return true;
            }
            else
            {
                await DisplayAlert(AppResources.titleNotification, string.Format(AppResources.msgUnknownAsset, code), AppResources.btnOk);
            }

            return false;
        }

        /// <summary>
        /// Reached for codes that no handler could place. Fixed-length mode only reports the
        /// problem. Dynamic mode offers to add the code as whichever entity types the user is
        /// allowed to add, and alerts when none are allowed.
        /// </summary>
        private async Task ProcessUnknown(string code)
        {
            Vibrate(false);
            PlaySound(SoundType.Error);

            if (CurrentMode == AuditMode.FixedLength)
            {
                await DisplayAlert(AppResources.titleNotification, string.Format(AppResources.msgUnknownCodeLength, code), AppResources.btnOk);
                return;
            }

            // List Actions in Add Menu
            List<string> modalButtons = new List<string>();
            if (App.DataService.IsAllowAddLocation().IsYesOrAsk())
                modalButtons.Add(AppResources.optionAddDynamicLocation);
            if (App.DataService.IsAllowAddCostCenter().IsYesOrAsk())
                modalButtons.Add(AppResources.optionAddDynamicCostCenter);
            if (App.DataService.IsAllowAddAsset().IsYesOrAsk())
                modalButtons.Add(AppResources.optionAddDynamicAsset);

            if (modalButtons.Count() == 0)
            {
                await DisplayAlert(AppResources.titleNotification, AppResources.msgNoPermissionToAddItems, AppResources.btnOk);
                return;
            }

            string action = await DisplayActionSheet(AppResources.titleSelectDialogAction, AppResources.btnCancel, null, modalButtons.ToArray());

            if (action == AppResources.optionAddDynamicLocation)
            {
                Permission permission = App.DataService.IsAllowAddLocation();
                bool save = true;

                // The Ask confirmation is shown here because AddLocation and AddCostCenter do not
                // ask. AddAsset handles its own Ask prompt, so the asset branch below calls it
                // directly.
                if (permission.IsAsk())
                {
                    save = await DisplayAlert(AppResources.titleNotification, AppResources.titleAskAddLocation, AppResources.btnYes, AppResources.btnNo);
                }

                if (!save)
                {
                    return;
                }

                await AddLocation(code);
            }
            else if (action == AppResources.optionAddDynamicCostCenter)
            {
                Permission permission = App.DataService.IsAllowAddCostCenter();
                bool save = true;

                if (permission.IsAsk())
                {
                    save = await DisplayAlert(AppResources.titleNotification, AppResources.titleAskAddCostCenter, AppResources.btnYes, AppResources.btnNo);
                }

                if (!save)
                {
                    return;
                }

                await AddCostCenter(code);
            }
            else if (action == AppResources.optionAddDynamicAsset)
            {
                await AddAsset(code);
            }
        }

        /// <summary>
        /// Opens typed location entry. inManualEntry keeps the manual subscriptions alive through
        /// OnDisappearing, and locked with disabled buttons prevents a second push until
        /// OnAppearing clears them.
        /// </summary>
        private async void ManualLocation(object sender, EventArgs e)
        {
            if (!locked)
            {
                if (App.DataService.CheckUserSession() == null)
                {
                    await Navigation.PopAsync();
                }
                else
                {
                    inManualEntry = true;

                    locked = true;
                    DisableButtons();

                    await Navigation.PushAsync(new BarcodeInput(BarcodeType.Location, CurrentMode));
                }
            }
        }

        private async void ManualCostCenter(object sender, EventArgs e)
        {
            if (!locked)
            {
                if (App.DataService.CheckUserSession() == null)
                {
                    await Navigation.PopAsync();
                }
                else
                {
                    inManualEntry = true;
                    locked = true;
                    DisableButtons();

                    await Navigation.PushAsync(new BarcodeInput(BarcodeType.CostCenter, CurrentMode));
                }
            }
        }

        /// <summary>
        /// Locks the page first, then checks the manual-audit permission. If the user may not audit
        /// manually, the lock is undone here, because no page was pushed that would later trigger
        /// OnAppearing.
        /// </summary>
        private async void ManualAsset(object sender, EventArgs e)
        {
            if (!locked)
            {
                if (App.DataService.CheckUserSession() == null)
                {
                    await Navigation.PopAsync();
                }
                else
                {
                    inManualEntry = true;
                    locked = true;
                    DisableButtons();

                    Permission permission = App.DataService.IsManualAuditAllowed();
                    bool add = false;
                    if (permission == Permission.Yes)
                    {
                        add = true;
                    }
                    else if (permission == Permission.Ask)
                    {
                        if (await DisplayActionSheet(AppResources.titleAskManualAudit, null, null, AppResources.btnYes, AppResources.btnNo) == AppResources.btnYes)
                        {
                            add = true;
                        }
                    }

                    if (add)
                    {
                        await Navigation.PushAsync(new BarcodeInput(BarcodeType.Asset, CurrentMode));
                    }
                    else
                    {
                        EnableButtons();
                        locked = false;

                        await DisplayAlert(AppResources.titleNotification, AppResources.msgManualAuditNotAllowed, AppResources.btnOk);
                    }
                }
            }
        }

        /// <summary>
        /// Opens a full-screen ZXing scanner with back, torch and aim overlays, after checking the
        /// session and the camera permission. The first result stops scanning, closes the scanner
        /// and is processed like a hardware scan.
        /// </summary>
        private async void OnCamera(object sender, EventArgs e)
        {
            if (toolbarLocked)
            {
                return;
            }

            if (App.DataService.CheckUserSession() == null)
            {
                await Navigation.PopAsync();
                return;
            }

            if (!App.Helper.DeviceInfo.IsCameraPermissionGiven())
            {
                if (App.Helper.DeviceInfo.IsCameraPermissionRejected()) {
                    if (await DisplayAlert(AppResources.titleNotification, AppResources.msgPermissionRequestDenied, AppResources.btnApplicationSettings, AppResources.btnCancel)) {
                        App.Helper.DeviceInfo.OpenApplicationSettings();
                    }
                }
                else {
                    // This call only requests the permission and then returns, so the user taps
                    // the camera button again once access is granted.
                    App.Helper.DeviceInfo.RequestCameraPermissions();
                }

                return;
            }

            try
            {
                StackLayout layoutOverlay = new StackLayout();
                StackLayout fillerStack = new StackLayout { VerticalOptions = LayoutOptions.FillAndExpand };
                StackLayout bottomStack = new StackLayout { Orientation = StackOrientation.Horizontal, VerticalOptions = LayoutOptions.End };
                Button backButton = new Button { ImageSource = "iconBack", HorizontalOptions = LayoutOptions.StartAndExpand, HeightRequest = 50, WidthRequest = 50, Margin = 5, BackgroundColor = Color.Transparent };
                Button flashButton = new Button { ImageSource = "iconFlash", HorizontalOptions = LayoutOptions.End, HeightRequest = 50, WidthRequest = 50, Margin = 5, BackgroundColor = Color.Transparent };
                Image targetAim = new Image { Source = "iconAim", HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand, WidthRequest = 50, HeightRequest = 50 };
                bottomStack.Children.Add(backButton);
                bottomStack.Children.Add(flashButton);
                fillerStack.Children.Add(targetAim);
                layoutOverlay.Children.Add(fillerStack);
                layoutOverlay.Children.Add(bottomStack);

                var options = new ZXing.Mobile.MobileBarcodeScanningOptions { AutoRotate = true, UseNativeScanning = true };
                var scanPage = new ZXingScannerPage(options, layoutOverlay);

                backButton.Clicked += async (s, ev) => await Navigation.PopModalAsync();

                flashButton.Clicked += (s, ev) => {
                    scanPage.ToggleTorch();
                };

                scanPage.OnScanResult += async (result) =>
                {
                    if (IsFirstCameraScan)
                    {
                        await App.Analytics.TrackDeviceCameraScan();
                    }

                    IsFirstCameraScan = false;

                    // Stopping the scan first keeps further results from arriving while the modal
                    // closes.
                    scanPage.IsScanning = false;

                    Device.BeginInvokeOnMainThread(async () => {
                        // Set before the modal closes, so that the appearance which follows does
                        // not subscribe to hardware barcodes while this result is still being
                        // processed.
                        returnedFromModal = true;

                        await Navigation.PopModalAsync();

                        await ParseScanResult(result.Text, AuditType.Scanner, BarcodeType.Unknown, null);
                    });
                };

                // Cleared by OnAppearing after the scanner page closes. If the push throws, the
                // exception is logged and the flag stays set until the next appearance.
                toolbarLocked = true;

                await Navigation.PushModalAsync(scanPage);
            }
            catch (Exception ex)
            {
                await App.Logger.Error("Inventory.OnCamera", "An error occurred while starting ZXING.", ex);
            }
        }

        /// <summary>
        /// Opens the search page modally. inManualEntry keeps the manual topics subscribed while it
        /// is open, and the search page's results arrive through those topics or through
        /// OpenAssetDetails.
        /// </summary>
        private async void OnSearch(object sender, EventArgs e)
        {
            if (!locked)
            {
                if (App.DataService.CheckUserSession() == null)
                {
                    await Navigation.PopAsync();
                }
                else
                {
                    inManualEntry = true;
                    locked = true;
                    DisableButtons();

                    await Navigation.PushModalAsync(new Search(this.CurrentMode));
                }
            }
        }

        /// <summary>
        /// inManualEntry is not set here, so OnDisappearing drops the manual subscriptions while
        /// the sync page is open. OnAppearing adds them again afterwards.
        /// </summary>
        private async void OnSync(object sender, EventArgs e)
        {
            if (!locked)
            {
                if (App.DataService.CheckUserSession() == null)
                {
                    await Navigation.PopAsync();
                }
                else
                {
                    locked = true;
                    DisableButtons();

                    await Navigation.PushAsync(new LorreDor.Screens.SyncV2(currentInventory, true, false, false));
                }
            }
        }

        /// <summary>
        /// The asset is cleared first because it belongs to the location. When the cost center is
        /// also cleared, ClearCostCenter rebuilds the list once and the last line rebuilds it
        /// again.
        /// </summary>
        private async Task ClearLocation(object sender, EventArgs e)
        {
            ClearAsset(null, null);
            currentLocation = null;
            UpdateLocationText();
            if (App.DataService.IsClearCostCenterAfterLocationMove())
            {
                await ClearCostCenter(null, null);
            }
            await SetRemainingAssets();
        }

        /// <summary>
        /// Rebuilding the list shows the assets for the location alone.
        /// </summary>
        private async Task ClearCostCenter(object sender, EventArgs e)
        {
            currentCostCenter = null;
            UpdateCostCenterText();
            await SetRemainingAssets();
        }

        /// <summary>
        /// Only the asset selection is reset, so the list does not need to be rebuilt.
        /// </summary>
        private void ClearAsset(object sender, EventArgs e)
        {
            currentAsset = null;
            UpdateAssetText();
        }

        private void UpdateLocationText()
        {
            if (currentLocation != null)
            {
                // Name and code are shown through the data service helpers rather than read from
                // fields. A missing selection shows "/" in both labels.
                LocationName.Text = App.DataService.GetNameValueForEntity(currentLocation);
                LocationCode.Text = App.DataService.GetCodeValueForEntity(currentLocation);
            }
            else
            {
                LocationCode.Text = "/";
                LocationName.Text = "/";
            }
        }

        private void UpdateCostCenterText()
        {
            if (currentCostCenter != null)
            {
                CostCenterName.Text = App.DataService.GetNameValueForEntity(currentCostCenter);
                CostCenterCode.Text = App.DataService.GetCodeValueForEntity(currentCostCenter);
            }
            else
            {
                CostCenterCode.Text = "/";
                CostCenterName.Text = "/";
            }
        }

        private void UpdateAssetText()
        {
            if (currentAsset != null)
            {
                AssetName.Text = App.DataService.GetNameValueForEntity(currentAsset);
                AssetNumber.Text = App.DataService.GetCodeValueForEntity(currentAsset);
            }
            else
            {
                AssetName.Text = "/";
                AssetNumber.Text = "/";
            }
        }

        private async void AssetTapDialog(object sender, EventArgs e)
        {
            List<string> modalButtons = new List<string>();
            modalButtons.Add(AppResources.btnViewDetails);
            modalButtons.Add(AppResources.btnClear);

            // Cancel returns a string equal to neither option, so no branch runs.
            string action = await DisplayActionSheet(AppResources.titleSelectDialogAction, AppResources.btnCancel, null, modalButtons.ToArray());

            if (action == modalButtons[0])
            {
                OpenAsset(sender, e);
            }
            else if (action == modalButtons[1])
            {
                ClearAsset(sender, e);
            }
        }

        private async void CostCenterTapDialog(object sender, EventArgs e)
        {
            List<string> modalButtons = new List<string>();
            modalButtons.Add(AppResources.btnViewDetails);
            modalButtons.Add(AppResources.btnClear);

            string action = await DisplayActionSheet(AppResources.titleSelectDialogAction, AppResources.btnCancel, null, modalButtons.ToArray());

            if (action == modalButtons[0])
            {
                OpenCostCenter(sender, e);
            }
            else if (action == modalButtons[1])
            {
                await ClearCostCenter(sender, e);
            }
        }

        private async void LocationTapDialog(object sender, EventArgs e)
        {
            List<string> modalButtons = new List<string>();
            modalButtons.Add(AppResources.btnViewDetails);
            modalButtons.Add(AppResources.btnClear);

            string action = await DisplayActionSheet(AppResources.titleSelectDialogAction, AppResources.btnCancel, null, modalButtons.ToArray());

            if (action == modalButtons[0])
            {
                OpenLocation(sender, e);
            }
            else if (action == modalButtons[1])
            {
                await ClearLocation(sender, e);
            }
        }

        /// <summary>
        /// Opens the full details page for the current asset, unless the session has ended or a
        /// detail page is already opening. The barcode subscription is dropped explicitly, because
        /// ParseScanResult is not involved here.
        /// </summary>
        private async void OpenAsset(object sender, EventArgs e)
        {
            if (App.DataService.CheckUserSession() == null)
            {
                await Navigation.PopAsync();
            }
            else if (currentAsset != null && !detailsLocked)
            {
                detailsLocked = true;
                UnsubscribeBarcode();
                Organization org = await App.DataService.GetOrganization(currentAsset.Organization);
                await Navigation.PushAsync(new AssetDetailsTabbed(currentAsset, org, AssetDetailsMode.Full, this.CurrentMode));
            }
        }

        /// <summary>
        /// Called through the one-shot OpenAssetDetails message. It opens a read-only view, and
        /// does nothing when the code and organization no longer match an asset.
        /// </summary>
        private async Task OpenAssetDetailsFromSearch(string code, string organizationCode)
        {
            InventoryAsset asset = App.DataService.GetInventoryAssetForCode(code, organizationCode);

            if (asset != null)
            {
                Organization org = await App.DataService.GetOrganization(asset.Organization);
                detailsLocked = true;
                await Navigation.PushAsync(new AssetDetailsTabbed(asset, org, AssetDetailsMode.DetailsOnly, this.CurrentMode));
            }
        }

        private async void OpenCostCenter(object sender, EventArgs e)
        {
            if (App.DataService.CheckUserSession() == null)
            {
                await Navigation.PopAsync();
            }
            else if (currentCostCenter != null && !detailsLocked)
            {
                detailsLocked = true;
                await Navigation.PushAsync(new AddCostCenter(currentCostCenter, true, this.CurrentMode));
            }
        }

        private async void OpenLocation(object sender, EventArgs e)
        {
            if (App.DataService.CheckUserSession() == null)
            {
                await Navigation.PopAsync();
            }
            else if (currentLocation != null && !detailsLocked)
            {
                detailsLocked = true;
                await Navigation.PushAsync(new AddLocation(currentLocation, true, this.CurrentMode));
            }
        }

        /// <summary>
        /// Offers actions for a tapped list row. The session check pops the page but does not stop
        /// the method.
        /// </summary>
        private async void ListItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            AssetListItem asset = (AssetListItem)e.SelectedItem;

            if (App.DataService.CheckUserSession() == null)
            {
                await Navigation.PopAsync();
            }

            // Ignore empty rows
            if (asset == null)
            {
                // Setting SelectedItem to null at the end raises this event again with a null
                // item, which ends here.
                return;
            }

            List<string> options = new List<string>();

            options.Add(AppResources.btnViewDetails);

            Permission permission = App.DataService.IsManualAuditAllowed();
            // Audit is offered for both Yes and Ask. ParseScanResult does not ask again for a
            // manual asset code.
            if (permission == Permission.Yes || permission == Permission.Ask)
            {
                options.Add(AppResources.btnAudit);
            }

            // Image history
            if (App.DataService.IsImageHistorySupported())
            {
                options.Add(AppResources.btnViewImageHistory);
            }

            string action = await DisplayActionSheet(AppResources.titleSelectDialogAction, AppResources.btnCancel, null, options.ToArray());

            if (action == AppResources.btnAudit)
            {
                try
                {
                    // Runs through the manual pipeline with the row's code and organization, so
                    // asset codes shared by several organizations still resolve to one asset.
                    await ParseScanResult(asset.Code, AuditType.Manual, BarcodeType.Asset, asset.OrganizationCode);
                }
                catch (Exception)
                {
                    await DisplayAlert(AppResources.titleNotification, AppResources.msgAssetAuditError, AppResources.btnOk);
                }
            }
            else if (action == AppResources.btnViewDetails)
            {
                InventoryAsset assetInfo = App.DataService.GetInventoryAssetForCode(asset.Code, asset.OrganizationCode);

                if (assetInfo != null)
                {
                    Organization org = await App.DataService.GetOrganization(assetInfo.Organization);

                    // Do not allow editing of already audited assets
                    AssetDetailsMode mode = assetInfo.AuditTime != null ? AssetDetailsMode.DetailsOnly : AssetDetailsMode.Full;

                    // Open asset screen
                    await Navigation.PushAsync(new AssetDetailsTabbed(assetInfo, org, mode, this.CurrentMode));
                }
            }
            else if (action == AppResources.btnViewImageHistory)
            {
                InventoryAsset assetInfo = App.DataService.GetInventoryAssetForCode(asset.Code, asset.OrganizationCode);

                if (assetInfo != null)
                {
                    Organization org = await App.DataService.GetOrganization(assetInfo.Organization);

                    // Open images-only screen
                    await Navigation.PushAsync(new AssetDetailsTabbed(assetInfo, org, AssetDetailsMode.ImagesOnly, this.CurrentMode));
                }
            }

            // Clearing the selection lets the same row be tapped again.
            AssetsListView.SelectedItem = null;
        }

        #region Buttons
        /// <summary>
        /// These three buttons start manual entry. They are disabled while a manual, search or sync
        /// page is pushed.
        /// </summary>
        public void EnableButtons()
        {
            ManualLocationButton.IsEnabled = true;
            ManualCostCenterButton.IsEnabled = true;
            ManualAssetButton.IsEnabled = true;
        }

        public void DisableButtons()
        {
            ManualLocationButton.IsEnabled = false;
            ManualCostCenterButton.IsEnabled = false;
            ManualAssetButton.IsEnabled = false;
        }
        #endregion

        #region ToolbarItems
        public void AddCameraButton()
        {
            // The camera button only appears when capture is allowed outright. An Ask permission
            // does not add it.
            if (App.DataService.IsAllowCameraCapture() == Permission.Yes)
            {
                ToolbarItem tbItem = new ToolbarItem
                {
                    IconImageSource = "iconBarcodeCapture"
                };
                tbItem.Clicked += OnCamera;
                ToolbarItems.Add(tbItem);
            }
        }

        public void AddSearchButton()
        {
            // Must stay the first toolbar item, because OnDisappearing removes index 0.
            ToolbarItem tbItem = new ToolbarItem
            {
                IconImageSource = "searchIcon.png",
                AutomationId = "xSearch"
            };
            tbItem.Clicked += OnSearch;
            ToolbarItems.Add(tbItem);
        }

        public void AddSyncButton()
        {
            ToolbarItem tbItem = new ToolbarItem
            {
                IconImageSource = "syncIcon.png",
                AutomationId = "xSync"
            };
            tbItem.Clicked += OnSync;
            ToolbarItems.Add(tbItem);
        }

        public void ClearToolbarItems()
        {
            // Called at the start of each OnAppearing, before the buttons are added again.
            ToolbarItems.Clear();
        }
        #endregion
    }
}
