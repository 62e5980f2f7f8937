/*
 * Drives an inventory audit screen where a location, an optional cost center and then assets are
 * set from barcode scans, typed codes or RFID tag reads. Barcodes and manual codes go through
 * ParseScanResult, which finds the code type and sends it to the location, cost center or asset
 * handler. RFID reads arrive as lists, are queued in TagQueue, and go one by one through
 * ProcessTag, which fills TagCache with Pending, Done or Unknown entries. RefreshRfidList merges
 * that cache with the assets still expected at the current location. Page lifecycle methods add
 * and remove the message subscriptions. Flags such as InManualEntry, InPairingMode and
 * InHeatMapMode keep some of them, and the reader, alive while a child page is open.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using LorreDor.Lang.Resx;
using System.Linq;
using System.Collections.Generic;
using LorreDor.Model.RFID;
using LorreDor.Data.Exceptions;
using LorreDor.Model.Messaging;
using LorreDor.Model.Enums;
using LorreDor.Model.Comm.Result;
using LorreDor.Model.DB;
using LorreDor.Data.Enums;
using Xamarin.Forms.Internals;
using LorreDor.Model.Scan;
using System.Collections.ObjectModel;
using LorreDor.Model.ListView;
using LorreDor.Model.Rules;
using LorreDor.Helpers.Extensions;
using LorreDor.Model.Custom;

namespace LorreDor.Screens
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InventoryRfid : ContentPage
    {
        /// <summary>
        /// Holds one entry per RFID tag or asset read at the current location. It is emptied
        /// whenever the location changes, and its entries carry the status the list view sorts by.
        /// </summary>
        public List<RfidAssetListItem> TagCache = new List<RfidAssetListItem>();
        /// <summary>
        /// Replaced as a whole by SetRemainingAssets with the data service's remaining assets for
        /// the current inventory, location and cost center. CreateRemainingList turns the ones with
        /// no matching cache entry into Missing rows.
        /// </summary>
        public ObservableCollection<InventoryAsset> RemainingAssets = new ObservableCollection<InventoryAsset>();
        public ObservableCollection<InventoryAsset> AuditedAssets = new ObservableCollection<InventoryAsset>();
        /// <summary>
        /// Replaced in RefreshObjects by the data service's current inventory, so it can point to a
        /// different object than the one passed to the constructor.
        /// </summary>
        private Model.DB.Inventory CurrentInventory;
        public AccountUser CurrentUser = null;
        public InventoryLocation CurrentLocation = null;
        public InventoryCostCenter CurrentCostCenter = null;
        public InventoryAsset CurrentAsset = null;
        /// <summary>
        /// Set before opening a manual input, search or location selector page. OnDisappearing then
        /// keeps the manual message subscriptions and the reader enabled, and OnAppearing skips
        /// subscribing them again.
        /// </summary>
        private bool InManualEntry;
        /// <summary>
        /// Chooses the reader icon in the toolbar. It is written only by ReconnectRFID.
        /// </summary>
        private bool IsReaderConnected;
        private bool FirstOpened;
        public int BeepVolume;
        public bool EnableErrorVibrate;
        public bool EnableSuccessVibrate;
        /// <summary>
        /// Set while the tag heat map page is open, so OnDisappearing leaves the RFID reader
        /// enabled for it. OnAppearing sets it back to false.
        /// </summary>
        private bool InHeatMapMode;
        /// <summary>
        /// Set while the pairing selector is open, so OnDisappearing keeps the RFID_PAIRED
        /// subscription that receives the chosen tag.
        /// </summary>
        private bool InPairingMode;
        /// <summary>
        /// Antenna power sent to the reader on connect. It is read from settings, or taken from the
        /// reader's default when no setting exists.
        /// </summary>
        private int CurrentAntennaPower;
        /// <summary>
        /// Buffers tag reads from the SCAN_RFID message. Its OnProcess event hands each item to
        /// TagQueueProcess.
        /// </summary>
        private JobQueue TagQueue = new JobQueue();
        /// <summary>
        /// Starts true, so RFID processing does not vibrate until a scan re-arms it. Vibrate sets
        /// it back to true after the first buzz.
        /// </summary>
        private bool SilenceVibrate = true;
        private string TAG = "InventoryRfid";
        /// <summary>
        /// Both flags make the page-open and barcode-scan analytics events fire once per page
        /// instance. Later appearances are tracked as resumes.
        /// </summary>
        private bool IsFirstStart = true;
        private bool IsFirstBRScan = true;
        /// <summary>
        /// Built with this page and given fresh RuleParams before every run. Its results decide
        /// whether AuditAsset goes on to record the audit.
        /// </summary>
        private RuleEngine AuditRuleEngine;
        /// <summary>
        /// Created once in SetConfiguration and filled again on each appearance. The same object is
        /// handed to the rule engine and read by AuditAsset for success sound and vibration.
        /// </summary>
        private NotificationSettings NotificationSettings;
        /// <summary>
        /// Read from the data service for the inventory's account on each appearance. It selects
        /// fixed-length or dynamic-length code handling and is passed to every child page.
        /// </summary>
        private AuditMode CurrentMode;
        /// <summary>
        /// Loaded in RefreshObjects. GetOrganizationFromCache searches it, so organization names
        /// and codes only resolve after that has run.
        /// </summary>
        private IEnumerable<Organization> AllOrganizations;
        /// <summary>
        /// Device default organization. It is given to new assets and used to narrow down assets
        /// that share a code during RFID lookups.
        /// </summary>
        private Organization DefaultOrganization;
        /// <summary>
        /// Set only when location moves are set to Ask. It lets AuditAsset record an asset at its
        /// expected location when the location-move rule is the only rule that breaks. Otherwise it
        /// keeps its previous value, which starts as false.
        /// </summary>
        private bool AuditAssetWithoutLocChange;

        /// <summary>
        /// Stores the inventory and builds the rule engine. Configuration, subscriptions and the
        /// reader connection all wait for OnAppearing.
        /// </summary>
        public InventoryRfid(Model.DB.Inventory inventory)
        {
            // Must run first, because CreateGestures and CreateEventHandlers attach to named
            // controls that exist only after the XAML is loaded.
            InitializeComponent();
            CreateGestures();
            CreateEventHandlers();
            CurrentInventory = inventory;
            AuditRuleEngine = new RuleEngine(this);
        }

        /// <summary>
        /// Switching between the remaining list and the audited list only rebuilds the list view.
        /// Neither the cache nor the remaining assets are reloaded.
        /// </summary>
        private void CreateEventHandlers()
        {
            SwitchListDisplay.CheckedChanged += async (s, e) =>
            {
                await RefreshRfidList();
            };
        }

        /// <summary>
        /// Runs on every appearance, including the return from child pages. It checks the session,
        /// loads settings, starts the reader connection, subscribes to scan messages and reloads
        /// the objects shown.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            if (IsFirstStart)
            {
                await App.Analytics.TrackPageOpen(GetType().Name);
                IsFirstStart = false;
            }
            else
            {
                await App.Analytics.TrackPageResume(GetType().Name);
            }

            // Without a logged-in user the page closes itself and does no further setup.
            CurrentUser = App.DataService.CheckUserSession();
            if (CurrentUser == null)
            {
                await Navigation.PopAsync();
                return;
            }

            InHeatMapMode = false;

            Title = CurrentInventory.Description;
            ShowHideCostCenters();
            SetConfiguration();
            // StartNew with an async lambda gives back a Task of Task. Awaiting the outer task
            // ends at the lambda's first incomplete await, so the reader connection continues in
            // the background while setup goes on.
            await Task.Factory.StartNew(async () => {
                await ReconnectRFID();
            });

            // Each subscribe comes after an unsubscribe, so repeated appearances leave one
            // callback per topic and one OnProcess handler.
            UnsubscribeRFID();
            SubscribeRFID();
            UnsubscribeBarcode();
            SubscribeBarcode();

            // When coming back from a manual input page these subscriptions were never removed, so
            // they are not registered again. Each topic feeds the typed code into ParseScanResult
            // with a fixed code type and organization.
            if (!InManualEntry)
            {
                MessagingCenter.Unsubscribe<App, ManualInputMessage>(this, TopicEnum.MANUAL_LOCATION.ToString());
                MessagingCenter.Unsubscribe<App, ManualInputMessage>(this, TopicEnum.MANUAL_COST_CENTER.ToString());
                MessagingCenter.Unsubscribe<App, ManualInputMessage>(this, TopicEnum.MANUAL_ASSET.ToString());
                MessagingCenter.Unsubscribe<App, ManualInputMessage>(this, TopicEnum.REFRESH_ASSET.ToString());
                MessagingCenter.Subscribe<App, ManualInputMessage>(this, TopicEnum.MANUAL_LOCATION.ToString(), async (sender, msg) =>
                {
                    await ParseScanResult(msg.Code, AuditType.Manual, BarcodeType.Location, msg.Organization);
                });
                MessagingCenter.Subscribe<App, ManualInputMessage>(this, TopicEnum.MANUAL_COST_CENTER.ToString(), async (sender, msg) =>
                {
                    await ParseScanResult(msg.Code, AuditType.Manual, BarcodeType.CostCenter, msg.Organization);
                });
                MessagingCenter.Subscribe<App, ManualInputMessage>(this, TopicEnum.MANUAL_ASSET.ToString(), async (sender, msg) =>
                {
                    await ParseScanResult(msg.Code, AuditType.Manual, BarcodeType.Asset, msg.Organization);
                });
                MessagingCenter.Subscribe<App, ManualInputMessage>(this, TopicEnum.REFRESH_ASSET.ToString(), async (sender, msg) =>
                {
                    await SetRemainingAssets();
                });
                // A one-shot subscription. The handler removes itself before opening the asset
                // found by the search page, so one search result opens one details page.
                MessagingCenter.Subscribe<App, ManualInputMessage>(this, "OpenAssetDetails", async (sender, msg) =>
                {
                    MessagingCenter.Unsubscribe<App, ManualInputMessage>(this, "OpenAssetDetails");
                    await OpenAssetDetailsFromSearch(msg.Code, msg.Organization);
                });
            }

            // Reset only after the subscription check above has read the flag from the previous
            // navigation.
            InManualEntry = false;
            InPairingMode = false;
            UpdateToolbarIcons();
            EnableButtons();

            if (FirstOpened)
            {
                FirstOpened = false;
                await SetRemainingAssets();
            }

            // Read before RefreshObjects, because later scans and child pages use it.
            CurrentMode = App.DataService.GetCurrentAuditMode(CurrentInventory.Account);

            // The order matters: RefreshObjects loads the organization cache and current entities,
            // and the default organization and device settings are read after it.
            await RefreshObjects();
            await SetDefaultOrganization();
            InitDeviceSettings();
        }

        /// <summary>
        /// The organization is looked up only when the asset exists. An unknown code opens nothing
        /// and shows no message.
        /// </summary>
        private async Task OpenAssetDetailsFromSearch(string code, string organizationCode)
        {
            InventoryAsset asset = App.DataService.GetInventoryAssetForCode(code, organizationCode);
            Organization org = asset != null ? await App.DataService.GetOrganization(asset.Organization) : null;
            if (asset != null)
            {
                await Navigation.PushAsync(new AssetDetailsTabbed(asset, org, AssetDetailsMode.DetailsOnly, CurrentMode));
            }
        }

        /// <summary>
        /// Removes the subscriptions that belong to this page being visible. A flag set before
        /// opening a child page decides what stays alive.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            if (!InManualEntry)
            {
                MessagingCenter.Unsubscribe<App, ManualInputMessage>(this, TopicEnum.MANUAL_LOCATION.ToString());
                MessagingCenter.Unsubscribe<App, ManualInputMessage>(this, TopicEnum.MANUAL_COST_CENTER.ToString());
                MessagingCenter.Unsubscribe<App, ManualInputMessage>(this, TopicEnum.MANUAL_ASSET.ToString());
                
                // The reader stays enabled for the heat map page, which locates a tag by its
                // reads.
                if (!InHeatMapMode)
                {
                    App.RfidReader.DisableReader();
                }
            }

            // The pairing selector answers through RFID_PAIRED after this page has disappeared, so
            // that subscription is kept while it is open.
            if (!InPairingMode)
            {
                MessagingCenter.Unsubscribe<App, FindRfidTag>(this, TopicEnum.RFID_PAIRED.ToString());
            }

            UnsubscribeRFID();
            UnsubscribeBarcode();
        }

        /// <summary>
        /// Starts the queue and attaches the processor before subscribing. Each SCAN_RFID message
        /// carries a list of tags that are enqueued one by one.
        /// </summary>
        private void SubscribeRFID()
        {
            TagQueue.Start();
            TagQueue.OnProcess += TagQueueProcess;

            MessagingCenter.Subscribe<App, List<FindRfidTag>>(this, TopicEnum.SCAN_RFID.ToString(), async (sender, items) =>
            {
                await App.Logger.Debug(TAG, string.Format("Adding {0} to Queue. Currently it holds {1} items.", items?.Count(), TagQueue.Count));
                // ForEach here is the Xamarin.Forms.Internals extension on IEnumerable, which is
                // why that namespace is imported.
                items.ForEach(x => TagQueue.Enqueue(x));
            });
        }

        /// <summary>
        /// Pause comes before, and Resume after, the awaited ProcessTag, so the queue is held while
        /// one tag's async work, including any dialogs, runs. The GUID only ties the two debug log
        /// lines together.
        /// </summary>
        private async void TagQueueProcess(object sender, object e)
        {
            TagQueue.Pause();
            var transId = Guid.NewGuid();
            await App.Logger.Debug(TAG, string.Format("Started processing {0} on thread {1}.", transId, TagQueue.ThreadId));

            await ProcessTag((FindRfidTag)e);

            await App.Logger.Debug(TAG, string.Format("Item {0} was processed. Tag cache contains {1} items.", transId, TagCache.Count()));
            TagQueue.Resume();
        }

        /// <summary>
        /// Stops the queue and detaches the processor. Tags already queued stay in it unless the
        /// caller also clears it.
        /// </summary>
        private void UnsubscribeRFID()
        {
            MessagingCenter.Unsubscribe<App, List<FindRfidTag>>(this, TopicEnum.SCAN_RFID.ToString());
            TagQueue.Stop();
            TagQueue.OnProcess -= TagQueueProcess;
        }

        /// <summary>
        /// Scanner input has no known type or organization. The type is found in ParseScanResult,
        /// and the organization is passed as null.
        /// </summary>
        private void SubscribeBarcode()
        {
            MessagingCenter.Subscribe<App, BarcodeMessage>(this, TopicEnum.BARCODE.ToString(), async (sender, msg) =>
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
        /// Handles the tag chosen in the pairing selector. Any Unknown cache entry for that tag is
        /// dropped, then the asset now linked to the tag is audited as an RFID read and the
        /// remaining list is reloaded.
        /// </summary>
        private async Task ProcessPairedTag(FindRfidTag tag)
        {
            RfidAssetListItem existingTagItem = TagCache.FirstOrDefault(x => x.RfidTag == tag.Id && x.Status == RfidTagStatus.Unknown);
            if (existingTagItem != null)
            {
                TagCache.Remove(existingTagItem);
            }

            InventoryAsset asset = App.DataService.GetInventoryAssetForRFID(tag.Id);
            await AuditAsset(asset, AuditType.RFID, false);
            await SetRemainingAssets();
        }

        /// <summary>
        /// Wraps typed text in a BarcodeMessage marked as MANUAL with the current UTC time, so
        /// manual and scanned codes share one parsing path.
        /// </summary>
        private async Task ParseScanResult(string data, AuditType auditType, BarcodeType manualType, string organizationCode)
        {
            BarcodeMessage result = new BarcodeMessage()
            {
                ScannedDate = DateTime.UtcNow,
                Source = "MANUAL",
                Data = data,
                Length = data.Length
            };
            await ParseScanResult(result, auditType, manualType, organizationCode);
        }

        /// <summary>
        /// Finds the code type and sends the code to the matching handler. Manual input keeps the
        /// type chosen by the caller, and scanner input is run through the script engine.
        /// </summary>
        private async Task ParseScanResult(BarcodeMessage msg, AuditType auditType, BarcodeType manualType, string organizationCode)
        {
            // This re-arms vibration for this scan. Vibrate sets SilenceVibrate back to true after
            // the first buzz, so one scan vibrates at most once.
            SilenceVibrate = false;

            // Only scanner input is parsed with the fixed-length rule in FixedLength mode. A typed
            // code never gets the override.
            bool fixedLengthOverride = CurrentMode == AuditMode.FixedLength && !(auditType == AuditType.Manual);
            Barcode code = new Barcode(msg, fixedLengthOverride);
            if (auditType == AuditType.Manual)
            {
                code.Type = manualType;
            }
            else
            {
                // The script engine may return null, which is reported below as a code error.
                code = await App.ScriptEngine.TransformCode(code);
            }
            
            if (code == null)
            {
                await DisplayAlert(AppResources.titleError, AppResources.msgCodeExceptionError, AppResources.btnOk);
                return;
            }

            // In dynamic-length mode an untyped code is looked up as location, cost center and
            // asset. The user picks when more than one matches.
            if (code.Type == BarcodeType.Unknown && CurrentMode == AuditMode.DynamicLength)
            {
                code.Type = await GetItemForDynamicCode(code);
            }

            // Any type other than the three handled ones, including Unknown after a failed lookup,
            // ends in the error sound and an unknown-code message.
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

        /// <summary>
        /// Gathers every match for the code with a display label. For example, one location and two
        /// assets sharing the code give three choices in an action sheet.
        /// </summary>
        private async Task<BarcodeType> GetItemForDynamicCode(Barcode code)
        {
            var results = new List<(BarcodeType, string)>();
            InventoryLocation loc = App.DataService.GetInventoryLocationForCode(code.Data);
            if (loc != null)
            {
                results.Add((BarcodeType.Location, AppResources.lblLocationShort + ": " + loc.Name));
            }
            InventoryCostCenter cc = App.DataService.GetInventoryCostCenterForCode(code.Data);
            if (cc != null)
            {
                results.Add((BarcodeType.CostCenter, AppResources.lblCostCenterShort + ": " + cc.Name));
            }
            IEnumerable<InventoryAsset> assets = await App.DataService.GetInventoryAssetsForCode(code.Data);
            if (assets != null)
            {
                foreach (var asset in assets)
                {
                    results.Add((BarcodeType.Asset, AppResources.lblAssetShort + ": " + asset.Name));
                }
            }

            // A single match is taken without asking. No match, a cancelled sheet or a dialog
            // exception all give Unknown.
            if (results.Count() == 1)
            {
                return results[0].Item1;
            } else if (results.Count() > 0)
            {
                var actionButtons = results.Select(x => x.Item2);
                try
                {
                    string action = await DisplayActionSheet(AppResources.titleSelectDialogAction, AppResources.btnCancel, null, actionButtons.ToArray());
                    var option = results.FirstOrDefault(x => x.Item2.Equals(action));
                    // Cancel returns the cancel label, which matches no entry. FirstOrDefault then
                    // gives the default tuple, so the code falls through to Unknown.
                    if (!option.Equals(default((BarcodeType, string))))
                    {
                        return option.Item1;
                    }
                }
                catch (Exception) { return BarcodeType.Unknown;  }
            }

            return BarcodeType.Unknown;
        }

        /// <summary>
        /// Name and code labels share one tap recognizer per entity, so tapping either opens the
        /// same action sheet.
        /// </summary>
        public void CreateGestures()
        {
            TapGestureRecognizer tapActionAsset = new TapGestureRecognizer();
            tapActionAsset.Tapped += async (s, e) =>
            {
                await AssetTapDialog(s, e);
            };
            AssetName.GestureRecognizers.Add(tapActionAsset);
            AssetNumber.GestureRecognizers.Add(tapActionAsset);

            TapGestureRecognizer tapActionCC = new TapGestureRecognizer();
            tapActionCC.Tapped += async (s, e) =>
            {
                await CostCenterTapDialog(s, e);
            };
            CostCenterName.GestureRecognizers.Add(tapActionCC);
            CostCenterCode.GestureRecognizers.Add(tapActionCC);

            TapGestureRecognizer tapActionLoc = new TapGestureRecognizer();
            tapActionLoc.Tapped += async (s, e) =>
            {
                await LocationTapDialog(s, e);
            };
            LocationName.GestureRecognizers.Add(tapActionLoc);
            LocationCode.GestureRecognizers.Add(tapActionLoc);
        }

        /// <summary>
        /// Offers details, RFID pairing or clearing for the asset shown in the header. Details and
        /// pairing both use CurrentAsset.
        /// </summary>
        private async Task AssetTapDialog(object s, EventArgs e)
        {
            var actionButtons = new List<string> { AppResources.btnViewDetails, AppResources.optionPairRfidTag, AppResources.btnClear };
            string action = await DisplayActionSheet(AppResources.titleSelectDialogAction, AppResources.btnCancel, null, actionButtons.ToArray());
            if (action == AppResources.optionPairRfidTag)
            {
                await OpenPairingWindow(CurrentAsset);
            }
            else if (action == AppResources.btnClear)
            {
                ClearAsset(null, null);
            }
            else if (action == AppResources.btnViewDetails)
            {
                var org = GetOrganizationFromCache(CurrentAsset.Organization);
                AssetDetailsTabbed assetDetails = new AssetDetailsTabbed(CurrentAsset, org, AssetDetailsMode.Full, CurrentMode);
                await Navigation.PushAsync(assetDetails);
            }
        }

        /// <summary>
        /// Clearing the cost center also reloads the remaining assets. View details opens the cost
        /// center page only when one is set.
        /// </summary>
        private async Task CostCenterTapDialog(object s, EventArgs e)
        {
            var actionButtons = new List<string> { AppResources.btnViewDetails, AppResources.btnClear };
            string action = await DisplayActionSheet(AppResources.titleSelectDialogAction, AppResources.btnCancel, null, actionButtons.ToArray());
            if (action == AppResources.btnClear)
            {
                await ClearCostCenter(null, null);
            }
            else if (action == AppResources.btnViewDetails)
            {
                await OpenCostCenter();
            }
        }

        /// <summary>
        /// Two separate checks are used, but an action sheet returns one label, so at most one
        /// branch runs.
        /// </summary>
        private async Task LocationTapDialog(object s, EventArgs e)
        {
            var actionButtons = new List<string> { AppResources.btnViewDetails, AppResources.btnClear };
            string action = await DisplayActionSheet(AppResources.titleSelectDialogAction, AppResources.btnCancel, null, actionButtons.ToArray());
            if (action == AppResources.btnClear)
            {
                await ClearLocation(null, null);
            }
            if (action == AppResources.btnViewDetails)
            {
                await OpenLocation();
            }
        }

        /// <summary>
        /// Sets the location for a code. It returns true when a location is current afterwards,
        /// which can be an earlier location if this code was not found.
        /// </summary>
        private async Task<bool> ProcessLocation(string code)
        {
            bool locSet = false;
            InventoryLocation location = App.DataService.GetInventoryLocationForCode(code);
            if (location != null)
            {
                // Moving to another location resets everything scoped to the old one: the asset,
                // the tag cache and, if the setting asks for it, the cost center. Pending tags in
                // the cache need the user's confirmation first, and declining keeps the old
                // location.
                if (CurrentLocation != null && location.Code != CurrentLocation.Code)
                {
                    // Pending tags are assets read at this location that were not audited
                    // automatically. Switching location would drop them unprocessed.
                    int unprocessedTagsCount = TagCache.Where(x => x.Status == RfidTagStatus.Pending).Count();
                    if (unprocessedTagsCount > 0)
                    {
                        if (!await Application.Current.MainPage.DisplayAlert(AppResources.titleNotification, AppResources.msgUnprocessedCachedTags, AppResources.btnOk, AppResources.btnCancel))
                        {
                            return false;
                        }
                    }

                    if (App.DataService.IsClearCostCenterAfterLocationMove())
                    {
                        await ClearCostCenter(null, null);
                    }
                    ClearAsset(null, null);
                    await ClearTagCache(true);
                }
                // A reference comparison: any location object other than the one held now clears
                // the queue and cache, even when the codes are equal.
                if ((object)CurrentLocation != (object)location)
                {
                    TagQueue.Clear();
                    await ClearTagCache(true);
                }

                // Success feedback comes before the location is stored and shown.
                PlaySound(SoundType.Beep);
                await Vibrate(true);

                CurrentLocation = location;
                UpdateLocationText();
            } else
            {
                await Vibrate(false);
                PlaySound(SoundType.Error);
                // An unknown code may open the add-location page with a new, unsaved location. Yes
                // adds directly, Ask confirms first, and any other value only shows a message.
                Permission allowAddLoc = App.DataService.IsAllowAddLocation();
                if (allowAddLoc == Permission.Yes || allowAddLoc == Permission.Ask)
                {
                    bool add = true;
                    if (allowAddLoc == Permission.Ask)
                    {
                        add = false;
                        string action = await DisplayActionSheet(AppResources.titleAskAddLocation, null, null, AppResources.btnYes, AppResources.btnNo);
                        if (action == AppResources.btnYes)
                        {
                            add = true;
                        }
                    }

                    if (add)
                    {
                        InventoryLocation newLocation = new InventoryLocation()
                        {
                            Code = code,
                            Inventory = CurrentInventory.Id.Value,
                            IsNew = true,
                            HasChanged = true
                        };
                        // The new location is not stored here. The add page is pushed and this
                        // method goes on to refresh state.
                        await Navigation.PushAsync(new AddLocation(newLocation, false, CurrentMode));
                    }
                }
                else
                {
                    await DisplayAlert(AppResources.titleNotification, string.Format(AppResources.msgUnknownLocation, code), AppResources.btnOk);
                }
            }

            // Restarting the RFID subscription after a location is set drops tag handlers and
            // queue state from before the change.
            if (CurrentLocation != null)
            {
                UnsubscribeRFID();
                SubscribeRFID();
                locSet = true;
            }

            await SetRemainingAssets();
            return locSet;
        }

        /// <summary>
        /// Sets the cost center for a code, with the same feedback and add-permission flow as
        /// ProcessLocation. Afterwards the remaining assets are reloaded and the whole tag cache is
        /// cleared, so tags are judged again against the new cost center.
        /// </summary>
        private async Task ProcessCostCenter(string code)
        {
            InventoryCostCenter costCenter = App.DataService.GetInventoryCostCenterForCode(code);
            if (costCenter != null)
            {
                await Vibrate(true);
                PlaySound(SoundType.Beep);
                CurrentCostCenter = costCenter;
                UpdateCostCenterText();
            } else
            {
                await Vibrate(false);
                PlaySound(SoundType.Error);
                Permission allowAddCC = App.DataService.IsAllowAddCostCenter();
                if (allowAddCC == Permission.Yes || allowAddCC == Permission.Ask)
                {
                    bool add = true;
                    if (allowAddCC == Permission.Ask)
                    {
                        add = false;
                        string action = await DisplayActionSheet(AppResources.titleAskAddCostCenter, null, null, AppResources.btnYes, AppResources.btnNo);
                        if (action == AppResources.btnYes)
                        {
                            add = true;
                        }
                    }

                    if (add)
                    {
                        InventoryCostCenter newCostCenter = new InventoryCostCenter()
                        {
                            Code = code,
                            Inventory = CurrentInventory.Id.Value,
                            IsNew = true,
                            HasChanged = true
                        };
                        await Navigation.PushAsync(new AddCostCenter(newCostCenter, false, CurrentMode));
                    }
                }
                else
                {
                    await DisplayAlert(AppResources.titleNotification, string.Format(AppResources.msgUnknownCostCenter, code), AppResources.btnOk);
                }
            }

            await SetRemainingAssets();
            await ClearTagCache(true);
        }

        /// <summary>
        /// Audits a known asset through the rule engine, or offers to add an unknown code. The
        /// remaining list is reloaded only after a successful audit.
        /// </summary>
        private async Task<bool> ProcessAssetWithEngine(string code, AuditType auditType, string organizationCode)
        {
            InventoryAsset asset = App.DataService.GetInventoryAssetForCode(code, organizationCode);
            if (asset == null)
            {
                // Returns true once the add flow has run, whether or not the user added the asset.
                await AddAsset(code, auditType);
                return true;
            }
            
            var audited = await AuditAsset(asset, auditType, false);
            if(audited) { await SetRemainingAssets(); }
            return audited;
        }

        /// <summary>
        /// Runs the audit rules and, if they allow it, records the audit. When silent is true, the
        /// rule engine gets it through RuleParams. On success the asset becomes CurrentAsset. On
        /// rule errors or a failed audit the header asset is cleared and false is returned.
        /// </summary>
        private async Task<bool> AuditAsset(InventoryAsset asset, AuditType auditType, bool silent)
        {
            bool auditOnExpectedLocation = false;

            // The rules see the asset, current location and cost center, and how the audit was
            // made.
            AuditRuleEngine.UpdateParams(new RuleParams(asset, CurrentLocation, CurrentCostCenter, auditType, silent));
            RuleEngineResult ruleResult = await AuditRuleEngine.Run();
            if (ruleResult.HasErrors)
            {
                // Rule errors are allowed through only when the device setting is on and exactly
                // one breaking result exists, from the location-move rule. For example, two
                // breaking rules, or one from another rule, still reject the audit.
                if (AuditAssetWithoutLocChange)
                {
                    var breaking = ruleResult.Results.Where(x => x.BreakExecution);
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

            // In that one case the audit is recorded against the asset's expected location, so the
            // asset is not moved. In every other case the current location is used.
            var auditResult = App.DataService.AuditAsset(CurrentUser, auditOnExpectedLocation && AuditAssetWithoutLocChange ? App.DataService.GetInventoryLocationForCode(asset.ExpectedLocation) : CurrentLocation, CurrentCostCenter, asset, auditType);
            // AlreadyAudited counts as success, so scanning an audited asset again still selects
            // it and gives success feedback.
            if (auditResult == AuditStatus.Ok || auditResult == AuditStatus.AlreadyAudited)
            {
                CurrentAsset = asset;
                if (NotificationSettings.VibrateOnSuccess)
                {
                    App.Helper.Vibrate(VibrateType.Notification);
                }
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
        /// Builds a new unsaved asset for an unknown code and opens it in New mode. An RFID code
        /// becomes its tag, and any other code becomes its asset code. The current location, cost
        /// center and default organization are filled in when set.
        /// </summary>
        private async Task<bool> AddAsset(string code, AuditType auditType)
        {
            bool add = false;
            Permission allowAddAsset = App.DataService.IsAllowAddAsset();
            if (allowAddAsset == Permission.Yes)
            {
                add = true;
            }
            else if (allowAddAsset == Permission.Ask)
            {
                add = await DisplayAlert(AppResources.titleNotification, AppResources.titleAskAddAsset, AppResources.btnYes, AppResources.btnNo);
            }

            if (add)
            {
                InventoryAsset auditAsset = new InventoryAsset()
                {
                    IsNew = true,
                    AuditUser = CurrentUser.Id,
                    Inventory = CurrentInventory.Id.Value,
                    HasChanged = true,
                };
                if (auditType == AuditType.RFID)
                {
                    auditAsset.RfidTag = code;
                }
                else
                {
                    auditAsset.Code = code;
                }

                if (CurrentLocation != null)
                {
                    auditAsset.ActualLocation = CurrentLocation.Code;
                }

                if (CurrentCostCenter != null)
                {
                    auditAsset.ActualCostCenter = CurrentCostCenter.Code;
                }

                if (DefaultOrganization != null)
                {
                    auditAsset.Organization = DefaultOrganization.Id;
                }

                await Navigation.PushAsync(new AssetDetailsTabbed(auditAsset, null, AssetDetailsMode.New, CurrentMode));
                return true;
            }
            else
            {
                await DisplayAlert(AppResources.titleNotification, string.Format(AppResources.msgUnknownAsset, code), AppResources.btnOk);
                return false;
            }
        }

        /// <summary>
        /// Error feedback for a code that matched no type.
        /// </summary>
        private async Task ProcessUnknown(string code)
        {
            await Vibrate(false);
            PlaySound(SoundType.Error);
            await DisplayAlert(AppResources.titleNotification, string.Format(AppResources.msgUnknownCodeLength, code), AppResources.btnOk);
        }

        /// <summary>
        /// Clears the asset first, then the location, and the cost center only if the setting asks
        /// for it. The remaining list then shows the no-location hint.
        /// </summary>
        private async Task ClearLocation(object sender, EventArgs e)
        {
            ClearAsset(null, null);
            CurrentLocation = null;
            UpdateLocationText();
            if (App.DataService.IsClearCostCenterAfterLocationMove())
            {
                await ClearCostCenter(null, null);
            }
            await SetRemainingAssets();
        }

        /// <summary>
        /// Only the cost center is cleared. The location and tag cache stay as they are.
        /// </summary>
        private async Task ClearCostCenter(object sender, EventArgs e)
        {
            CurrentCostCenter = null;
            UpdateCostCenterText();
            await SetRemainingAssets();
        }

        /// <summary>
        /// Only the asset in the header is reset. The sender and event arguments are never used,
        /// and callers pass null.
        /// </summary>
        private void ClearAsset(object sender, EventArgs e)
        {
            CurrentAsset = null;
            UpdateAssetText();
        }

        /// <summary>
        /// A slash is shown when no location is set. The name and code come from the data service,
        /// not straight from the entity's fields.
        /// </summary>
        private void UpdateLocationText()
        {
            if (CurrentLocation != null)
            {
                LocationName.Text = App.DataService.GetNameValueForEntity(CurrentLocation);
                LocationCode.Text = App.DataService.GetCodeValueForEntity(CurrentLocation);
            }
            else
            {
                LocationCode.Text = "/";
                LocationName.Text = "/";
            }
        }

        private void UpdateCostCenterText()
        {
            if (CurrentCostCenter != null)
            {
                CostCenterName.Text = App.DataService.GetNameValueForEntity(CurrentCostCenter);
                CostCenterCode.Text = App.DataService.GetCodeValueForEntity(CurrentCostCenter);
            }
            else
            {
                CostCenterCode.Text = "/";
                CostCenterName.Text = "/";
            }
        }

        /// <summary>
        /// Marshalled to the main thread, because AuditAsset, which calls this, also runs from RFID
        /// queue processing.
        /// </summary>
        private void UpdateAssetText()
        {
            Device.BeginInvokeOnMainThread(() => {
                if (CurrentAsset != null)
                {
                    AssetName.Text = App.DataService.GetNameValueForEntity(CurrentAsset);
                    AssetNumber.Text = App.DataService.GetCodeValueForEntity(CurrentAsset);
                }
                else
                {
                    AssetName.Text = "/";
                    AssetNumber.Text = "/";
                }
            });
        }

        /// <summary>
        /// Vibrates only if a scan re-armed it and the setting for this outcome is enabled. The
        /// silence flag is set again only after a vibration actually ran, so a disabled success
        /// vibration leaves an error vibration possible later in the same scan.
        /// </summary>
        private async Task Vibrate(bool isSuccessfull)
        {
            if (!SilenceVibrate)
            {
                var vibrate = isSuccessfull ? EnableSuccessVibrate : EnableErrorVibrate;
                if (vibrate)
                {
                    var duration = isSuccessfull ? Constants.SuccessVibrateDuration : Constants.ErrorVibrateDuration;
                    var pulses = isSuccessfull ? Constants.SuccessVibratePulses : Constants.ErrorVibratePulses;
                    await Task.Run(() =>
                    {
                        App.Helper.Sound.Vibrate(duration, pulses);
                    });
                    SilenceVibrate = true;
                }
            }
        }

        /// <summary>
        /// Without a location the list is hidden behind a hint, because remaining assets are scoped
        /// to a location. Otherwise the assets are reloaded and the list rebuilt.
        /// </summary>
        private async Task SetRemainingAssets()
        {
            if (CurrentLocation == null)
            {
                RfidListHint.Text = AppResources.msgRfidNoLocation;
                RfidListHintWrapper.IsVisible = true;
                RemainingAndSelectionWrapper.IsVisible = false;
                RfidListView.IsVisible = false;
                return;
            }

            RfidListHintWrapper.IsVisible = false;
            RemainingAndSelectionWrapper.IsVisible = true;
            RfidListView.IsVisible = true;

            IEnumerable<InventoryAsset> assets = await App.DataService.GetRemainingAssets(CurrentInventory, CurrentLocation, CurrentCostCenter);
            RemainingAssets = new ObservableCollection<InventoryAsset>(assets);

            await RefreshRfidList();
        }

        /// <summary>
        /// clearAll false, used by the menu's clear-cache option, keeps Done entries and drops only
        /// Unknown and Pending ones. Location and cost center changes pass true.
        /// </summary>
        private async Task ClearTagCache(bool clearAll)
        {
            if (clearAll)
            {
                TagCache.Clear();
            }
            else
            {
                TagCache.RemoveAll(x => x.Status == RfidTagStatus.Unknown || x.Status == RfidTagStatus.Pending);
            }

            await RefreshRfidList();
        }

        /// <summary>
        /// Reads feedback and reader settings again on every appearance, so changes made on other
        /// pages take effect.
        /// </summary>
        private void SetConfiguration()
        {
            Setting beepVolumeSetting = App.DataService.GetSetting(SettingKeys.BeepIntensity);
            // Setting values are parsed as doubles and truncated, so a stored 75.6 gives 75. A
            // missing setting gives volume 0.
            BeepVolume = beepVolumeSetting != null ? (int)double.Parse(beepVolumeSetting.SettingValue) : 0;
            
            Setting successVibrateSetting = App.DataService.GetSetting(SettingKeys.SuccessVibrateEnabled);
            Setting errorVibrateSetting = App.DataService.GetSetting(SettingKeys.ErrorVibrateEnabled);

            EnableSuccessVibrate = successVibrateSetting != null && successVibrateSetting.SettingValue == "1";
            EnableErrorVibrate = errorVibrateSetting != null && errorVibrateSetting.SettingValue == "1";

            if (NotificationSettings == null)
            {
                NotificationSettings = new NotificationSettings();
            }
            // The same values are copied into NotificationSettings, which the rule engine and
            // AuditAsset read for their own feedback.
            NotificationSettings.SoundVolume = beepVolumeSetting != null ? (int)double.Parse(beepVolumeSetting.SettingValue) : 0;
            NotificationSettings.VibrateOnSuccess = successVibrateSetting != null && successVibrateSetting.SettingValue == "1";
            NotificationSettings.VibrateOnError = errorVibrateSetting != null && errorVibrateSetting.SettingValue == "1";

            AuditRuleEngine.UpdateSettings(NotificationSettings);

            Setting rfidPower = App.DataService.GetSetting(SettingKeys.RfidPower);
            // A stored setting wins over the reader's default power.
            CurrentAntennaPower = rfidPower != null ? (int)double.Parse(rfidPower.SettingValue) : App.RfidReader.DefaultPower;
        }

        /// <summary>
        /// Public entry point that reloads the remaining assets and rebuilds the list.
        /// </summary>
        public async Task Reopen()
        {
            await SetRemainingAssets();
        }

        /// <summary>
        /// Started without awaiting, so sound playback does not hold up scan or tag processing.
        /// </summary>
        private void PlaySound(SoundType type)
        {
            Task.Factory.StartNew(() =>
            {
                App.Helper.Sound.PlaySound(BeepVolume, type);
            });
        }

        /// <summary>
        /// The toolbar is rebuilt from scratch each time, so the reader icon follows
        /// IsReaderConnected and click handlers are not stacked.
        /// </summary>
        public void UpdateToolbarIcons()
        {
            ClearToolbarItems();
            AddSearchButton();
            AddReaderStatusIcon();
            AddMenuIcon();
        }

        public void ClearToolbarItems()
        {
            ToolbarItems.Clear();
        }

        public void AddSearchButton()
        {
            var searchButton = new ToolbarItem
            {
                IconImageSource = "searchIcon.png"
            };
            searchButton.Clicked += OnSearch;
            ToolbarItems.Add(searchButton);

        }

        public void AddReaderStatusIcon()
        {
            // The reader icon also works as the reconnect button.
            string icon = IsReaderConnected ? "rfidConnected.png" : "rfidDisconnected.png";
            var readerButton = new ToolbarItem
            {
                IconImageSource = icon
            };
            readerButton.Clicked += OnReconnect;
            ToolbarItems.Add(readerButton);
        }

        public void AddMenuIcon()
        {
            var menuButton = new ToolbarItem
            {
                IconImageSource = "menuIcon.png"
            };
            menuButton.Clicked += OnMenu;
            ToolbarItems.Add(menuButton);
        }

        /// <summary>
        /// Opens search as a modal. InManualEntry keeps the manual and OpenAssetDetails
        /// subscriptions alive while search is shown.
        /// </summary>
        private async void OnSearch(object sender, EventArgs e)
        {
            var user = App.DataService.CheckUserSession();
            if (user == null)
            {
                await Navigation.PopAsync();
            }
            else
            {
                InManualEntry = true;
                DisableButtons();
                await Navigation.PushModalAsync(new Search(CurrentMode));
            }
        }

        /// <summary>
        /// Both open pages check the session first and close this page when it has expired.
        /// </summary>
        private async Task OpenCostCenter()
        {
            var user = App.DataService.CheckUserSession();
            if (user == null)
            {
                await Navigation.PopAsync();
            }
            else if (CurrentCostCenter != null)
            {
                await Navigation.PushAsync(new AddCostCenter(CurrentCostCenter, true, CurrentMode));
            }
        }

        private async Task OpenLocation()
        {
            var user = App.DataService.CheckUserSession();
            if (user == null)
            {
                await Navigation.PopAsync();
            }
            else if (CurrentLocation != null)
            {
                await Navigation.PushAsync(new AddLocation(CurrentLocation, true, CurrentMode));
            }
        }

        /// <summary>
        /// Builds the action sheet from the tapped row's status. Pending rows can be audited or
        /// viewed. Unknown tags can be dropped or added as a new asset. Missing assets can be
        /// paired, audited by hand if permitted, or viewed. Done rows can be edited. A tag search
        /// is offered whenever the row shows a tag.
        /// </summary>
        private async void OnRfidListItemSelected(object s, SelectedItemChangedEventArgs e)
        {
            var item = e.SelectedItem as RfidAssetListItem;
            if (item == null) { return; }

            var actionButtons = new List<string>();
            if (item.ShowRfidTag)
            {
                actionButtons.Add(AppResources.optionFindTag);
            }

            if (item.Status == RfidTagStatus.Pending)
            {
                actionButtons.Add(AppResources.optionProcessRfidTag);
                actionButtons.Add(AppResources.optionAssetDetails);
            } else if (item.Status == RfidTagStatus.Unknown)
            {
                actionButtons.Add(AppResources.optionDeleteRfidFromCache);
                actionButtons.Add(AppResources.optionAddNewAsset);
            }
            else if(item.Status == RfidTagStatus.Missing)
            {
                actionButtons.Add(AppResources.optionPairRfidTag);
                // Manual audit of a Missing asset is offered only with plain Yes permission. Ask
                // counts as not allowed here.
                if (App.DataService.IsManualAuditAllowed() == Permission.Yes)
                {
                    actionButtons.Add(AppResources.optionProcessRfidTag);
                }
                actionButtons.Add(AppResources.optionAssetDetails);
            }
            else if(item.Status == RfidTagStatus.Done)
            {
                actionButtons.Add(AppResources.optionAssetEdit);
            }

            var actionCount = actionButtons.Count();
            if (actionCount == 0) { return; }

            // A status that adds no action, together with a row without a tag, returns before any
            // sheet is shown.
            string action = await DisplayActionSheet(AppResources.titleSelectDialogAction, AppResources.btnCancel, null, actionButtons.ToArray());

            if (action == AppResources.optionProcessRfidTag)
            {
                InventoryAsset asset = App.DataService.GetInventoryAssetForCode(item.AssetCode, item.OrganizationCode);
                // Missing rows were never read by RFID, so auditing them counts as manual. Pending
                // rows keep the RFID type.
                bool audited = await AuditAsset(asset, item.Status == RfidTagStatus.Missing ? AuditType.Manual : AuditType.RFID, false);
                if (audited)
                {
                    await SetRemainingAssets();
                    // A successful audit removes the row's cache entry. A Missing row has none, so
                    // nothing is removed for it.
                    await DeleteItemFromCache(item.RfidTag, item.AssetCode);
                }
            } else if (action == AppResources.optionDeleteRfidFromCache)
            {
                await DeleteItemFromCache(item.RfidTag, item.AssetCode);
            } else if (action == AppResources.optionFindTag)
            {
                // InHeatMapMode keeps the reader enabled after this page disappears.
                RfidHeatMap heatMap = new RfidHeatMap(item.RfidTag);
                InHeatMapMode = true;
                await Navigation.PushAsync(heatMap);
            } else if (action == AppResources.optionAddNewAsset)
            {
                // A new asset from an Unknown tag carries that tag and the current location and
                // cost center. Its organization is never set, so the org lookup gives null.
                InventoryAsset asset = new InventoryAsset()
                {
                    RfidTag = item.RfidTag,
                    IsNew = true,
                    AuditUser = CurrentUser.Id,
                    Inventory = CurrentInventory.Id.Value,
                    HasChanged = true,
                };

                if (CurrentLocation != null)
                {
                    asset.ActualLocation = CurrentLocation.Code;
                }

                if (CurrentCostCenter != null)
                {
                    asset.ActualCostCenter = CurrentCostCenter.Code;
                }

                Organization org = GetOrganizationFromCache(asset.Organization);
                await Navigation.PushAsync(new AssetDetailsTabbed(asset, org, AssetDetailsMode.New, CurrentMode));
            } else if (action == AppResources.optionAssetDetails || action == AppResources.optionAssetEdit)
            {
                var asset = App.DataService.GetInventoryAssetForCode(item.AssetCode, item.OrganizationCode);
                if (asset != null)
                {
                    AssetDetailsMode mode = action == AppResources.optionAssetEdit ? AssetDetailsMode.Full : AssetDetailsMode.DetailsOnly;
                    var org = GetOrganizationFromCache(asset.Organization);
                    AssetDetailsTabbed assetDetails = new AssetDetailsTabbed(asset, org, mode, CurrentMode);
                    await Navigation.PushAsync(assetDetails);
                }
            } else if (action == AppResources.optionPairRfidTag)
            {
                var asset = App.DataService.GetInventoryAssetForCode(item.AssetCode, item.OrganizationCode);
                if (asset == null)
                {
                    await DisplayAlert(AppResources.titleError, "", AppResources.btnCancel);
                    return;
                }

                await OpenPairingWindow(asset);
            }
            else if (action != AppResources.btnCancel && action != null)
            {
                // Any other label apart from cancel or a dismissed sheet is reported as an unknown
                // option.
                await DisplayAlert(AppResources.titleError, AppResources.msgUnknownOption, AppResources.btnOk);
            }

            // Clearing the selection lets the same row be tapped again. The selection event this
            // fires has a null item and returns early above.
            RfidListView.SelectedItem = null;
        }

        /// <summary>
        /// Opens the tag selector for an asset. The RFID_PAIRED subscription is made again after
        /// pushing, with one handler, and outlives this page's disappearance because InPairingMode
        /// is set.
        /// </summary>
        private async Task OpenPairingWindow(InventoryAsset asset)
        {
            RfidManualSelect selector = new RfidManualSelect(asset);
            InPairingMode = true;
            await Navigation.PushModalAsync(selector);
            MessagingCenter.Unsubscribe<App, FindRfidTag>(this, TopicEnum.RFID_PAIRED.ToString());
            MessagingCenter.Subscribe<App, FindRfidTag>(this, TopicEnum.RFID_PAIRED.ToString(), async (sender, tag) =>
            {
                await ProcessPairedTag(tag);
            });
        }

        /// <summary>
        /// Removes the first entry matching both tag and asset code. When nothing matches, the list
        /// is not rebuilt.
        /// </summary>
        private async Task DeleteItemFromCache(string tagId, string assetCode)
        {
            var tagItem = TagCache.FirstOrDefault(x => x.RfidTag == tagId && x.AssetCode == assetCode);
            if (tagItem != null)
            {
                TagCache.Remove(tagItem);
                await RefreshRfidList();
            }
        }

        /// <summary>
        /// Reuses an already connected reader. Otherwise it connects to the available reader whose
        /// description matches the last one used. Either success enables the reader and sends the
        /// antenna power. Failure shows an alert on the main thread. The toolbar icon is updated at
        /// the end either way.
        /// </summary>
        private async Task ReconnectRFID()
        {
            FindRfidReader rfidReader = await App.RfidReader.GetConnectedReader();
            bool bindRequired = false;
            if (rfidReader != null)
            {
                bindRequired = true;
            }
            else
            {
                var lastConnected = App.DataService.GetLastConnectedReader();
                if (lastConnected != null)
                {
                    // Readers are matched by description only, and the first match is used.
                    var availableRfidReader = (await App.RfidReader.GetAvailableReaders()).Where(x => x.Description == lastConnected).FirstOrDefault();
                    if (availableRfidReader != null)
                    {
                        try
                        {
                            // A null result or false status counts as not connected. An exception
                            // shows a connection alert and leaves bindRequired false, which then
                            // also shows the not-connected alert.
                            StatusResult result = await App.RfidReader.Connect(availableRfidReader);
                            if (result != null && result.Status)
                            {
                                bindRequired = true;
                            }
                            else
                            {
                                bindRequired = false;
                            }
                        }
                        catch (Exception)
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await DisplayAlert(AppResources.titleError, AppResources.msgRFIDReaderConnectionError, AppResources.btnOk);
                            });
                        }
                    }
                }
            }

            // Configuration is sent after enabling, and it uses the antenna power from
            // SetConfiguration, which OnAppearing runs before starting this.
            if (bindRequired) {
                App.RfidReader.EnableReader();
                RfidReaderConfiguration config = new RfidReaderConfiguration()
                {
                    AntennaPower = CurrentAntennaPower
                };
                App.RfidReader.UpdateConfiguration(config);

                IsReaderConnected = true;
            } else
            {
                IsReaderConnected = false;
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await DisplayAlert(AppResources.titleError, AppResources.msgRFIDReaderNotConnected, AppResources.btnOk);
                });
            }
            
            // This method runs off the main thread, so the toolbar rebuild is marshalled there.
            Device.BeginInvokeOnMainThread(() =>
            {
                UpdateToolbarIcons();
            });
        }

        /// <summary>
        /// The rebuild right after the outer await can come before the connection has finished,
        /// because the async lambda goes on in the background. ReconnectRFID updates the icons
        /// again when it ends.
        /// </summary>
        private async void OnReconnect(object sender, EventArgs e)
        {
            await Task.Factory.StartNew(async () => {
                await ReconnectRFID();
            });
            UpdateToolbarIcons();
        }

        /// <summary>
        /// Clear cache keeps Done entries. Select location opens the RFID location selector with
        /// InManualEntry set, so the reader and manual subscriptions stay active.
        /// </summary>
        private async void OnMenu(object sender, EventArgs e)
        {
            var actionButtons = new List<string> { AppResources.optionClearCache, AppResources.optionSelectRfidLocation };
            string action = await DisplayActionSheet(AppResources.titleSelectDialogAction, AppResources.btnCancel, null, actionButtons.ToArray());
            if (action == AppResources.optionClearCache)
            {
                await ClearTagCache(false);
            } else if (action == AppResources.optionSelectRfidLocation)
            {
                RfidManualSelect selector = new RfidManualSelect(ManualSelectType.Location);
                InManualEntry = true;
                await Navigation.PushModalAsync(selector);
            } else if (action != AppResources.btnCancel && action != null)
            {
                await DisplayAlert(AppResources.titleError, AppResources.msgUnknownOption, AppResources.btnOk);
            }
        }

        /// <summary>
        /// With no location set, a tag read is used only to find a location. The tag's EPC is
        /// decoded to a code, and a location with that code is offered to the user.
        /// </summary>
        private async Task ProcessTagForLocationOnly(FindRfidTag tag)
        {
            if (!string.IsNullOrEmpty(tag?.Id))
            {
                var code = App.Helper.DecodeEPC(tag.Id);
                if (code != null)
                {
                    // The queue is paused while looking up. If no location matches, it stays
                    // paused until TagQueueProcess resumes it.
                    TagQueue.Pause();
                    InventoryLocation location = App.DataService.GetInventoryLocationForCode(code);
                    if (location != null)
                    {
                        // Runs on the main thread because it shows a dialog. The RFID subscription
                        // and queue are torn down first, so further reads cannot raise more
                        // prompts while this one is open.
                        await Xamarin.Essentials.MainThread.InvokeOnMainThreadAsync(async () => {
                            UnsubscribeRFID();
                            TagQueue.Stop();
                            TagQueue.Clear();
                            bool locSelected = false;
                            if (await DisplayAlert(AppResources.titleNotification, string.Format(AppResources.msgLocationFound, location.Name + " | " + location.Code), AppResources.btnOk, AppResources.btnCancel))
                            {
                                locSelected = await ProcessLocation(location.Code);
                            }
                            // Declining, or a failed ProcessLocation, restarts tag intake. On
                            // success ProcessLocation has already subscribed again, and the queue
                            // is cleared of anything read meanwhile.
                            if (!locSelected)
                            {
                                SubscribeRFID();
                            } else
                            {
                                TagQueue.Clear();
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Sorts one tag read into the cache. Without a location it goes to the location-only path.
        /// A tag already cached only refreshes its LastSeen time. A new tag is matched to an asset
        /// by RFID, or by its decoded EPC code. Matched assets become Done, are audited silently,
        /// or stay Pending. Unmatched tags become Unknown.
        /// </summary>
        private async Task ProcessTag(FindRfidTag tag)
        {
            if (CurrentLocation == null)
            {
                await ProcessTagForLocationOnly(tag);
            }
            else
            {
                // Tag comparison ignores case, and entries with a blank tag, such as assets found
                // by EPC code, never match here.
                RfidAssetListItem existing = TagCache.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.RfidTag) && x.RfidTag.EqualsIgnoreCase(tag.Id));

                bool exists = existing != null;

                if (!exists)
                {
                    RfidAssetListItem newItem = new RfidAssetListItem()
                    {
                        RfidTag = tag.Id,
                        LastSeen = tag.ScannedDate
                    };

                    // The direct RFID link is tried first. The EPC code lookup is used only when
                    // no asset carries this tag.
                    InventoryAsset asset = App.DataService.GetInventoryAssetForRFID(tag.Id);

                    if (asset == null)
                    {
                        // When the EPC cannot be decoded, asset stays null and the tag is cached
                        // as Unknown.
                        string decodedEpc = App.Helper.DecodeEPC(tag.Id);
                        bool breakCurrent = false;
                        if (decodedEpc != null)
                        {
                            // The lookup may show a choice dialog, so it runs on the main thread.
                            await Xamarin.Essentials.MainThread.InvokeOnMainThreadAsync(async () =>
                            {
                                TagQueue.Pause();
                                var entity = await GetLocationOrAssetByCode(decodedEpc);
                                if (entity != null)
                                {
                                    if (entity is InventoryAsset)
                                    {
                                        asset = (InventoryAsset)entity;
                                        // An asset found by code, not by tag, gets a blank tag in
                                        // its entry. This keeps it from matching later reads by
                                        // tag.
                                        newItem.RfidTag = "";
                                    }
                                    else if (entity is InventoryLocation)
                                    {
                                        // A location tag read while a location is set switches to
                                        // that location, and this read is dropped.
                                        await ProcessLocation(entity.Code);
                                        breakCurrent = true;
                                    }
                                }
                                else
                                {
                                    // A decoded code that matches nothing, or a cancelled choice,
                                    // drops the read without caching it.
                                    breakCurrent = true;
                                }
                            });

                            if (breakCurrent)
                            {
                                return;
                            }
                        }
                    }

                    if (asset != null)
                    {
                        newItem.AssetCode = asset.Code;
                        newItem.AssetName = asset.Name;
                        // The organization is read from the cache loaded in RefreshObjects.
                        if (asset.Organization.HasValue)
                        {
                            var org = GetOrganizationFromCache(asset.Organization);
                            newItem.OrganizationCode = org.Code;
                            newItem.OrganizationName = org.Name;
                            newItem.OrganizationId = org.Id;
                        }

                        // An asset already cached under another tag, or by code, is not added
                        // twice. Entries are matched on asset code plus organization code.
                        existing = TagCache.FirstOrDefault(x => x.AssetCode == newItem.AssetCode && x.OrganizationCode == newItem.OrganizationCode);
                        if (existing != null)
                        {
                            exists = true;
                        }
                        else
                        {
                            newItem.AssetOwner = asset.AssetOwner;
                            // Done means the asset is already audited at this location, and at
                            // this cost center when one is set. Otherwise, if moves are allowed or
                            // this is the expected location, and the expected cost center fits, it
                            // is audited silently. For example, when moves are not allowed and the
                            // asset is expected elsewhere, it stays Pending.
                            if (asset.AuditTime != null && App.DataService.GetCodeValueForEntity(CurrentLocation) == asset.ActualLocation && (CurrentCostCenter == null || App.DataService.GetCodeValueForEntity(CurrentCostCenter) == asset.ActualCostCenter))
                            {
                                newItem.Status = RfidTagStatus.Done;
                            }
                            else if ((App.DataService.IsAllowAssetLocationMove() == Permission.Yes || App.DataService.GetCodeValueForEntity(CurrentLocation) == asset.ExpectedLocation) && (CurrentCostCenter == null || App.DataService.GetCodeValueForEntity(CurrentCostCenter) == asset.ExpectedCostCenter))
                            {
                                // A rejected silent audit leaves the entry Pending for a manual
                                // decision from the list.
                                bool audited = await AuditAsset(asset, AuditType.RFID, true);
                                newItem.Status = audited ? RfidTagStatus.Done : RfidTagStatus.Pending;
                            }
                            else
                            {
                                // The asset is outside the allowed location or cost center, so it
                                // waits for the user.
                                newItem.Status = RfidTagStatus.Pending;
                            }
                        }
                    }
                    else
                    {
                        // A tag with no asset stays in the cache as Unknown, so it can be deleted
                        // or turned into a new asset.
                        newItem.Status = RfidTagStatus.Unknown;
                    }

                    if (!exists)
                    {
                        // An entry is skipped only when it has no asset code and its tag was
                        // blanked, so every added row has a tag or an asset code.
                        if (!string.IsNullOrEmpty(newItem.AssetCode) || newItem.RfidTag != "")
                        {
                            // Only Pending entries give the beep and error vibration. Done entries
                            // from the silent audit give the feedback AuditAsset plays.
                            if (newItem.Status == RfidTagStatus.Pending)
                            {
                                PlaySound(SoundType.Beep);
                                await Vibrate(false);
                            }
                            TagCache.Add(newItem);
                            await RefreshRfidList();
                        }
                    }
                } 
                
                // Repeat reads of a known tag or asset only move LastSeen, which orders the list.
                if (exists)
                {
                    existing.LastSeen = tag.ScannedDate;
                }
            }
        }

        /// <summary>
        /// Finds the location or asset with the decoded code. With several matches it first tries
        /// the default organization, and then asks the user. It returns null when nothing matches
        /// or the user cancels.
        /// </summary>
        private async Task<InventoryEntity> GetLocationOrAssetByCode(string code)
        {
            List<(InventoryEntity, string)> results = new List<(InventoryEntity, string)>();
            InventoryLocation location = App.DataService.GetInventoryLocationForCode(code);
            if (location != null)
            {
                results.Add((location, AppResources.lblLocationShort + ": " + location.Name));
            }
            IEnumerable<InventoryAsset> assets = await App.DataService.GetInventoryAssetsForCode(code);
            if (assets != null)
            {
                foreach(var ast in assets)
                {
                    string orgText = string.Empty;
                    var org = await App.DataService.GetOrganization(ast.Organization);
                    if (org != null)
                    {
                        orgText = " | " + org.Name;
                    }
                    results.Add((ast, AppResources.lblAssetShort + ": " + ast.Name + orgText));
                }
            }

            // The organization shortcut is used only when no location shares the code. For
            // example, two assets with one in the default organization returns that asset without
            // a dialog.
            if (results.Count() > 1)
            {
                if (DefaultOrganization != null && location == null)
                {
                    var filteredByOrg = assets.Where(x => x.Organization == DefaultOrganization.Id);
                    if (filteredByOrg.Count() == 1)
                    {
                        return filteredByOrg.First();
                    }
                }

                // Tag intake is stopped while the choice sheet is open. Every path through the
                // try, including an exception, subscribes again.
                UnsubscribeRFID();
                TagQueue.Stop();
                TagQueue.Clear();
                var actionButtons = results.Select(x => x.Item2);
                try
                {
                    InventoryEntity current = null;
                    string action = await DisplayActionSheet(AppResources.titleSelectDialogAction, AppResources.btnCancel, null, actionButtons.ToArray());
                    var option = results.FirstOrDefault(x => x.Item2.Equals(action));
                    SubscribeRFID();
                    // A cancelled sheet matches no label and gives the default tuple, so null is
                    // returned.
                    if (!option.Equals(default((InventoryEntity, string))))
                    {
                        current = option.Item1;
                    }
                    if(current != null)
                    {
                        return current;
                    }
                }
                catch (Exception) {
                    SubscribeRFID();
                    await App.Logger.Debug(TAG, "Error displaying options for Asset/Location with code " + code);
                }
            }
            else if (results.Count() == 1)
            {
                // A single match is returned without a dialog, whether it is a location or an
                // asset.
                return results.FirstOrDefault().Item1;
            }

            return null;
        }

        /// <summary>
        /// Rebuilds the list view from either the remaining list or the audited list. Rows are
        /// sorted by the numeric order of RfidTagStatus and then by newest LastSeen. In remaining
        /// mode the counter excludes Done rows: for example, 3 Pending, 2 Done and 4 Missing show
        /// 7.
        /// </summary>
        private async Task RefreshRfidList()
        {
            List<RfidAssetListItem> listWrapper = null;
            if (SwitchListDisplay.IsChecked)
            {
                listWrapper = await CreateAuditedList();
            }
            else
            {
                listWrapper = await CreateRemainingList();
            }

            var ordered = listWrapper.OrderBy(x => x.Status);

            int numberOfItems = listWrapper.Count();
            if (!SwitchListDisplay.IsChecked)
            {
                ordered = ordered.ThenByDescending(x => x.LastSeen);
                numberOfItems = listWrapper.Count(x => x.Status != RfidTagStatus.Done);
            }

            if (SwitchListDisplay.IsChecked)
            {
                ordered = ordered.ThenByDescending(x => x.LastSeen);
            }

            // The ItemsSource is set to null before the new sequence. The ordered query is
            // deferred and is enumerated by the list view when bound.
            Device.BeginInvokeOnMainThread(() =>
            {
                RfidListView.ItemsSource = null;
                RfidListView.ItemsSource = ordered;
                LblRemainingCount.Text = SwitchListDisplay.IsChecked ? AppResources.lblAuditedItems : AppResources.lblRemainingItems;
                LblRemainingCountValue.Text = numberOfItems.ToString();
            });
        }

        /// <summary>
        /// Builds the remaining view on a worker task. Cached tags come first, filtered by the
        /// show-done and show-unknown settings. They are followed by every remaining asset that no
        /// cached entry accounts for, added as Missing.
        /// </summary>
        private async Task<List<RfidAssetListItem>> CreateRemainingList()
        {
            List<RfidAssetListItem> displayList = new List<RfidAssetListItem>();
            await Task.Factory.StartNew(() => 
            {
                // One copy of the cache serves the whole list, as tags may be added or cleared
                // meanwhile.
                var cachedTags = TagCache.ToList();
                var tmpList = cachedTags;
                // The filters affect only what is shown. The unfiltered copy is still used below
                // to find which remaining assets were read.
                if (!App.DataService.IsShowDoneTags())
                {
                    tmpList = tmpList.Where(x => x.Status != RfidTagStatus.Done).ToList();
                }

                if (!App.DataService.IsShowUnknownTags())
                {
                    tmpList = tmpList.Where(x => x.Status != RfidTagStatus.Unknown).ToList();
                }

                displayList.AddRange(tmpList);

                // A remaining asset counts as read when a cached entry has the same organization
                // and either the same tag ignoring case, a tag whose decoded EPC equals the
                // upper-cased asset code, or the same asset code ignoring case.
                var assetsWithoutTag = RemainingAssets.Where(x => !cachedTags.Any(y => ((y.RfidTag?.ToUpper() == App.DataService.GetRfidValueForEntity(x)?.ToUpper() && y.OrganizationId == x.Organization) || (App.Helper.DecodeEPC(y.RfidTag) == App.DataService.GetCodeValueForEntity(x)?.ToUpper() && y.OrganizationId == x.Organization)
                                                                                                 || (y.AssetCode?.ToUpper() == App.DataService.GetCodeValueForEntity(x)?.ToUpper() && y.OrganizationId == x.Organization))));
                // Missing rows carry the asset's expected cost center and its upper-cased tag, so
                // the tag actions in the row menu work on them.
                displayList.AddRange(assetsWithoutTag.Select(x => new RfidAssetListItem()
                {
                    AssetCode = App.DataService.GetCodeValueForEntity(x),
                    AssetName = App.DataService.GetNameValueForEntity(x),
                    OrganizationCode = GetOrganizationFromCache(x.Organization)?.Code,
                    OrganizationName = GetOrganizationFromCache(x.Organization)?.Name,
                    AssetCostCenter = x.ExpectedCostCenter,
                    AssetOwner = x.AssetOwner,
                    RfidTag = App.DataService.GetRfidValueForEntity(x)?.ToUpper(),
                    Status = RfidTagStatus.Missing
                }));
            });
            return displayList;
        }

        /// <summary>
        /// Lists the assets audited for the current inventory, location and cost center as Done
        /// rows. Their audit time serves as LastSeen for ordering.
        /// </summary>
        private async Task<List<RfidAssetListItem>> CreateAuditedList()
        {
            List<RfidAssetListItem> displayList = new List<RfidAssetListItem>();
            var auditedAssets = await App.DataService.GetAuditedAssets(CurrentInventory, CurrentLocation, CurrentCostCenter);
            displayList.AddRange(auditedAssets.Select(x => new RfidAssetListItem()
            {
                AssetCode = App.DataService.GetCodeValueForEntity(x),
                AssetName = App.DataService.GetNameValueForEntity(x),
                AssetCostCenter = x.ExpectedCostCenter,
                AssetOwner = x.AssetOwner,
                OrganizationCode = GetOrganizationFromCache(x.Organization)?.Code,
                OrganizationName = GetOrganizationFromCache(x.Organization)?.Name,
                RfidTag = App.DataService.GetRfidValueForEntity(x)?.ToUpper(),
                Status = RfidTagStatus.Done,
                LastSeen = x.AuditTime
            }));
            return displayList;
        }

        /// <summary>
        /// All three manual input handlers check the session and set InManualEntry, so the
        /// answering MANUAL_* message still reaches this page after it has disappeared.
        /// </summary>
        private async void OnManualLocation(object sender, EventArgs e)
        {
            var user = App.DataService.CheckUserSession();
            if (user == null)
            {
                await Navigation.PopAsync();
            }
            else
            {
                InManualEntry = true;
                DisableButtons();
                await Navigation.PushAsync(new BarcodeInput(BarcodeType.Location, CurrentMode));
            }
        }

        private async void OnManualCostCenter(object sender, EventArgs e)
        {
            var user = App.DataService.CheckUserSession();
            if (user == null)
            {
                await Navigation.PopAsync();
            }
            else
            {
                InManualEntry = true;
                DisableButtons();
                await Navigation.PushAsync(new BarcodeInput(BarcodeType.CostCenter, CurrentMode));
            }
        }

        private async void OnManualAsset(object sender, EventArgs e)
        {
            var user = App.DataService.CheckUserSession();
            if (user == null)
            {
                await Navigation.PopAsync();
            }
            else
            {
                InManualEntry = true;
                DisableButtons();
                // Manual asset audit needs Yes, or Yes in the Ask sheet. Refusal enables the
                // buttons again and shows a message instead of opening the input page.
                var allowManAudit = App.DataService.IsManualAuditAllowed();
                bool proceed = false;
                if (allowManAudit == Data.Enums.Permission.Yes)
                {
                    proceed = true;
                }
                else if (allowManAudit == Data.Enums.Permission.Ask)
                {
                    string action = await DisplayActionSheet(AppResources.titleAskManualAudit, null, null, AppResources.btnYes, AppResources.btnNo);
                    if (action == AppResources.btnYes)
                    {
                        proceed = true;
                    }
                }
                if (proceed)
                {
                    await Navigation.PushAsync(new BarcodeInput(BarcodeType.Asset, CurrentMode));
                }
                else
                {
                    EnableButtons();
                    await DisplayAlert(AppResources.titleNotification, AppResources.msgManualAuditNotAllowed, AppResources.btnOk);
                }
            }
        }

        /// <summary>
        /// Only the location and cost center buttons are toggled. OnAppearing enables them again.
        /// </summary>
        public void DisableButtons()
        {
            ManualLocationButton.IsEnabled = false;
            ManualCostCenterButton.IsEnabled = false;
        }

        public void EnableButtons()
        {
            ManualLocationButton.IsEnabled = true;
            ManualCostCenterButton.IsEnabled = true;
        }

        /// <summary>
        /// The cost center row is hidden when the data service reports no cost centers.
        /// </summary>
        private void ShowHideCostCenters()
        {
            int numberOfCostCenters = App.DataService.GetNumberOfCostCenters();
            CostCenterWrapper.IsVisible = numberOfCostCenters > 0;
        }

        /// <summary>
        /// Reloads state that other pages may have changed. A different current inventory clears
        /// the location, cost center and asset. Entities that remain are fetched again by code or
        /// id, and the organization cache is reloaded.
        /// </summary>
        private async Task RefreshObjects()
        {
            var curInventory = App.DataService.GetCurrentInventory();
            if(curInventory.Id != CurrentInventory.Id)
            {
                await ClearLocation(null, null);
                await ClearCostCenter(null, null);
                ClearAsset(null, null);
            }
            CurrentInventory = curInventory;
            if (CurrentLocation != null)
            {
                // Looked up again by code, so edits made on the details pages show, and a code
                // that no longer resolves leaves the location null.
                CurrentLocation = App.DataService.GetInventoryLocationForCode(CurrentLocation.Code);
                UpdateLocationText();
            }
            if (CurrentCostCenter != null)
            {
                CurrentCostCenter = App.DataService.GetInventoryCostCenterForCode(CurrentCostCenter.Code);
                UpdateCostCenterText();
            }
            if (CurrentAsset != null)
            {
                CurrentAsset = App.DataService.GetInventoryAsset(CurrentAsset.Id);
                UpdateAssetText();
            }
            AllOrganizations = await App.DataService.GetAllOrganizations();
        }

        /// <summary>
        /// Returns null for a missing id, or an id not in the cache loaded by RefreshObjects.
        /// </summary>
        private Organization GetOrganizationFromCache(Guid? id)
        {
            if (!id.HasValue) { return null; }
            return AllOrganizations.FirstOrDefault(x => x.Id == id);
        }

        private async Task SetDefaultOrganization()
        {
            DefaultOrganization = await App.DataService.GetDefaultDeviceOrganization();
        }

        /// <summary>
        /// AuditAssetWithoutLocChange is read only under Ask permission for location moves. Under
        /// Yes, AuditAsset does not need it, because moves are already allowed.
        /// </summary>
        private void InitDeviceSettings()
        {
            if (App.DataService.IsAllowAssetLocationMove() == Permission.Ask)
            {
                Setting s = App.DataService.GetSetting(SettingKeys.AuditAssetWithoutLocChange);
                AuditAssetWithoutLocChange = s != null && s.SettingValue == "1";
            }
        }
    }
}
