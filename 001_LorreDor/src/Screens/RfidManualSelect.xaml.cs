/*
 * Lets the user pick a nearby RFID tag, either to pair with an inventory asset or to select an
 * inventory location, depending on the ManualSelectType chosen at construction. When the page
 * appears it connects the RFID reader and subscribes to SCAN_RFID tag batches sent by App. Each
 * batch is merged into TagCache by ProcessScan, stale rows are dropped, the rest are sorted by
 * strength, and a copy is shown in the ListView. Tapping a row asks for confirmation. A location
 * selection is then broadcast as MANUAL_LOCATION; a pairing saves the asset and broadcasts
 * RFID_PAIRED. The modal page then closes.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using LorreDor.Lang.Resx;
using LorreDor.Model.DB;
using LorreDor.Model.Enums;
using LorreDor.Model.ListView;
using LorreDor.Model.Messaging;
using LorreDor.Model.RFID;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LorreDor.Screens
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RfidManualSelect : ContentPage
    {
        /// <summary>
        /// Decides whether OnAppearing reports a page open, the first time only, or a page resume
        /// on every later appearance.
        /// </summary>
        private bool IsFirstStart = true;
        private InventoryAsset CurrentAsset;

        private ManualSelectType SelectType;

        /// <summary>
        /// Rows currently shown, one per tag, matched by RfidTag. Entries are changed in place when
        /// seen again and dropped once they go stale, so the list only holds recently seen tags.
        /// </summary>
        private System.Collections.Generic.List<RfidAssetListItem> TagCache = new System.Collections.Generic.List<RfidAssetListItem>();

        /// <summary>
        /// Pairing entry point; this is the only constructor that sets CurrentAsset, which
        /// PreparePairData and the pairing branch of selection read.
        /// </summary>
        public RfidManualSelect(InventoryAsset asset)
        {
            CurrentAsset = asset;
            SelectType = ManualSelectType.Pair;
            InitializeComponent();
        }

        /// <summary>
        /// Leaves CurrentAsset null, so the Pair paths, which read it, expect the asset constructor
        /// instead.
        /// </summary>
        public RfidManualSelect(ManualSelectType selectType)
        {
            SelectType = selectType;
            InitializeComponent();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // Analytics keys combine page and mode, for example "RfidManualSelect/Location".
            if (IsFirstStart)
            {
                await App.Analytics.TrackPageOpen($"{GetType().Name}/{SelectType}");
                IsFirstStart = false;
            }
            else
            {
                await App.Analytics.TrackPageResume($"{GetType().Name}/{SelectType}");
            }

            SetTitle();
            PrepareData();

            // Try to reconnect RFID
            await Task.Factory.StartNew(async () => { await ReconnectRFID(); });

            // Subscribes to rfid tags
            Xamarin.Forms.MessagingCenter.Unsubscribe<App, System.Collections.Generic.List<FindRfidTag>>(this, TopicEnum.SCAN_RFID.ToString());
            // Unsubscribing just before this keeps a single handler even when the page appears
            // several times without disappearing in between.
            Xamarin.Forms.MessagingCenter.Subscribe<App, System.Collections.Generic.List<FindRfidTag>>(this, TopicEnum.SCAN_RFID.ToString(), (sender, items) =>
            {
                ProcessScan(items);

                // Remove all tags from cache whose LastSeen is more than 10 seconds
                TagCache.RemoveAll(x => x.SeenAgoSeconds > 10);

                // Reorder list by RSSI
                TagCache = TagCache.OrderByDescending(x => x.Strength).ToList();
                // After stale rows are removed, sorting puts the strongest first: strengths 30,
                // 80, 55 display as 80, 55, 30.
                var rows = TagCache.ToList();

                // The handler runs on the sender's thread, so the ListView is updated on the main
                // thread. It gets a copy of the cache, which the next batch changes on the
                // sender's thread, and assigning that new reference makes the ListView rebind.
                Device.BeginInvokeOnMainThread(() =>
                {
                    RfidListView.ItemsSource = rows;
                });
            });
        }

        /// <summary>
        /// Stops scan batches from touching TagCache or the ListView while the page is hidden;
        /// OnAppearing subscribes again.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Unsubscribe
            Xamarin.Forms.MessagingCenter.Unsubscribe<App, System.Collections.Generic.List<FindRfidTag>>(this, TopicEnum.SCAN_RFID.ToString());
        }

        /// <summary>
        /// Location mode shows a localized title, Pair mode shows the asset code and name instead;
        /// each branch hides the other wrapper.
        /// </summary>
        private void SetTitle()
        {
            if (SelectType == ManualSelectType.Location)
            {
                LblTitle.Text = AppResources.msgSelectLocationRFID;
                TitleWrapper.IsVisible = true;
                AssetWrapper.IsVisible = false;
            }
            else if (SelectType == ManualSelectType.Pair)
            {
                AssetWrapper.IsVisible = true;
                TitleWrapper.IsVisible = false;
            }
        }

        private void PrepareData()
        {
            if (SelectType == ManualSelectType.Pair)
            {
                PreparePairData();
            }
            else if (SelectType == ManualSelectType.Location)
            {
                PrepareLocationData();
            }
        }

        private void PreparePairData()
        {
            // Fills the header from CurrentAsset, so this fails if the page was built without an
            // asset.
            AssetNumber.Text = App.DataService.GetCodeValueForEntity(CurrentAsset);
            AssetName.Text = App.DataService.GetNameValueForEntity(CurrentAsset);
        }

        private void PrepareLocationData()
        {
        }

        /// <summary>
        /// Both branches only mutate TagCache; pruning, sorting and the UI update happen afterwards
        /// in the subscription handler.
        /// </summary>
        private void ProcessScan(System.Collections.Generic.List<FindRfidTag> items)
        {
            if (SelectType == ManualSelectType.Pair)
            {
                ProcessPairing(items);
            }
            else if (SelectType == ManualSelectType.Location)
            {
                ProcessLocation(items);
            }
        }

        private void ProcessPairing(System.Collections.Generic.List<FindRfidTag> items)
        {
            foreach (var item in items)
            {
                // Pairing rows are keyed by the raw tag id, which is also what gets saved as
                // NewRfidTag.
                var element = TagCache.FirstOrDefault(x => x.RfidTag == item.Id);
                if (element != null)
                {
                    // Stay there, update LastSeen value
                    element.Strength = item.Strength;
                    element.LastSeen = item.ScannedDate;
                }
                else
                {
                    // We should check a database first. If the tag exists in the database, we don't need to show it to the user because the tag was already paired
                    var inventoryAsset = App.DataService.GetInventoryAssetForRFID(item.Id);
                    // Tags already linked to an asset never enter the cache, so each batch queries
                    // the database for them again.
                    if (inventoryAsset is null)
                    {
                        // It's a new TAG
                        TagCache.Add(new RfidAssetListItem
                        {
                            RfidTag = item.Id,
                            Strength = item.Strength,
                            LastSeen = item.ScannedDate,
                            Status = RfidTagStatus.Unknown
                        });
                    }
                }
            }
        }

        private void ProcessLocation(System.Collections.Generic.List<FindRfidTag> items)
        {
            foreach (var item in items)
            {
                // Existing rows are matched on the decoded EPC, while new rows store the location
                // code as RfidTag.
                var decoded = App.Helper.DecodeEPC(item.Id);
                var element = TagCache.FirstOrDefault(x => x.RfidTag == decoded);
                if (element != null)
                {
                    // Stay there, update LastSeen value
                    element.Strength = item.Strength;
                    element.LastSeen = item.ScannedDate;
                }
                else
                {
                    // Only tags that resolve to a known location are listed; unknown tags are
                    // ignored and looked up again in later batches.
                    var inventoryLocation = App.DataService.GetInventoryLocationForEncodedRFID(item.Id);
                    if (inventoryLocation != null)
                    {
                        // It's a new TAG
                        TagCache.Add(new RfidAssetListItem
                        {
                            RfidTag = inventoryLocation.Code,
                            AssetCode = inventoryLocation.Code,
                            AssetName = inventoryLocation.Name,
                            Strength = item.Strength,
                            LastSeen = item.ScannedDate,
                            Status = RfidTagStatus.Unknown
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Tries to reconnect RFID reader 
        /// </summary>
        private async Task ReconnectRFID()
        {
            // Uses the reader that is already connected. Otherwise it tries the reader last stored
            // by the data service. Any success ends with binding; every other path ends with the
            // not-connected alert.
            var reader = await App.RfidReader.GetConnectedReader();
            bool bindRequired = false;

            // When not connected, try to reconnect
            if (reader is null)
            {
                var lastConnected = App.DataService.GetLastConnectedReader();
                if (lastConnected != null)
                {
                    // Try to find reader
                    var availableReaders = await App.RfidReader.GetAvailableReaders();
                    // Readers are matched on Description against the stored value, and the first
                    // match wins.
                    var readerToConnect = availableReaders.Where(x => x.Description == lastConnected).FirstOrDefault();
                    if (readerToConnect != null)
                    {
                        try
                        {
                            // Connect to reader
                            await App.RfidReader.Connect(readerToConnect);
                            bindRequired = true;
                        }
                        catch (Exception)
                        {
                            // A failed connect leaves bindRequired false, so the not-connected
                            // alert below is shown after this one.
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await DisplayAlert(AppResources.titleError, AppResources.msgRFIDReaderConnectionError, AppResources.btnOk);
                            });
                        }
                    }
                }
            }
            else
            {
                bindRequired = true;
            }

            if (bindRequired)
            {
                // Enables scanning and applies the reader's pairing antenna power. Only that field
                // of the configuration is set here.
                App.RfidReader.EnableReader();

                // Set Power for pairing mode
                var readerSettings = new RfidReaderConfiguration
                {
                    AntennaPower = App.RfidReader.PairingModePower,
                };
                App.RfidReader.UpdateConfiguration(readerSettings);

                // This method runs off the main thread, so the spinner is hidden and the header
                // revealed through the dispatcher.
                Device.BeginInvokeOnMainThread(() =>
                {
                    ProgressWrapper.IsVisible = false;
                    LoadingSpinner.IsRunning = false;
                    HeaderWrapper.IsVisible = true;
                });

                return;
            }

            // We WILL NOT reach here when RFID will be connected sucesfully.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await DisplayAlert(AppResources.titleError, AppResources.msgRFIDReaderNotConnected, AppResources.btnOk);
            });
        }

        private async void OnRfidListItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing the selection below raises this event again with a null item, which this
            // check ignores.
            var item = (e.SelectedItem as RfidAssetListItem);
            if (item is null)
            {
                return;
            }

            // Deselecting lets the same row be tapped again later to reopen the confirmation.
            RfidListView.SelectedItem = null;

            var message = "";
            if (SelectType == ManualSelectType.Pair)
            {
                message = AppResources.msgDoYouWantToPairRFID;
            }
            else if (SelectType == ManualSelectType.Location)
            {
                message = AppResources.msgDoYouWantToSelectLocationRFID;
            }

            // Declining leaves the page open and the row still listed.
            var result = await DisplayAlert(AppResources.titleNotification, message, AppResources.btnYes, AppResources.btnNo);
            if (!result)
            {
                return;
            }

            // Location mode sends the location code with no second value and does not touch the
            // database.
            if (SelectType == ManualSelectType.Location)
            {
                // Send message
                MessagingCenter.Send<App, ManualInputMessage>(App.Instance, TopicEnum.MANUAL_LOCATION.ToString(), new ManualInputMessage(item.AssetCode, null));
            }
            else if (SelectType == ManualSelectType.Pair)
            {
                // The chosen tag is stored as NewRfidTag on the asset, then persisted and
                // announced.
                CurrentAsset.NewRfidTag = item.RfidTag;

                // Save to database
                var saved = App.DataService.SaveAssetDetails(CurrentAsset);
                // On a save failure the page stays open and RFID_PAIRED is not sent, so listeners
                // see no pairing.
                if (!saved)
                {
                    await DisplayAlert(AppResources.titleError, AppResources.msgErrorSavingAssetDetails, AppResources.btnCancel);
                    return;
                }

                // Send message
                MessagingCenter.Send<App, FindRfidTag>(App.Instance, TopicEnum.RFID_PAIRED.ToString(), new FindRfidTag { Id = item.RfidTag });
            }

            // Close a modal screen
            await Navigation.PopModalAsync();
        }
    }
}
