/*
 * Provides a page where the user types a location, cost-center or asset code by hand. On submit it
 * validates the code, closes itself and publishes the value through MessagingCenter under a topic
 * picked by the code type. While the user types, a restarted timer defers FilterItems, which
 * reloads a suggestion list from the data service on a worker thread. Tapping a suggestion fills
 * the entry and organization fields. Organization fields appear only for asset input when at least
 * one organization exists, and that choice is made once, on the first appearance.
 */
using LorreDor.Data.Enums;
using LorreDor.Helpers;
using LorreDor.Lang.Resx;
using LorreDor.Model.DB;
using LorreDor.Model.Enums;
using LorreDor.Model.ListView;
using LorreDor.Model.Messaging;
using LorreDor.Model.Scan;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LorreDor.Screens
{
    public partial class BarcodeInput : ContentPage
    {
        public static String TAG = "BarcodeInput";
        /// <summary>
        /// Set by the constructor; selects the length check, the message topic and the list loader
        /// used throughout the page.
        /// </summary>
        public BarcodeType CodeType;
        /// <summary>
        /// True until the first OnAppearing, which uses it to report a page open rather than a
        /// resume and to run the organization check only once.
        /// </summary>
        private bool IsFirstStart = true;
        public AuditMode Mode;
        /// <summary>
        /// Created on the first text change and then reused; it is stopped and started again on
        /// each later change, so FilterItems runs once typing pauses for Constants.FilterTimeout
        /// milliseconds.
        /// </summary>
        private MyTimer Timer;
        /// <summary>
        /// Text that FilterItems last saw; it starts null, so the first timer tick always reloads
        /// the list.
        /// </summary>
        private string OldFilter;
        /// <summary>
        /// True only for asset input when GetNumberOfOrganizations is above zero; it also controls
        /// whether OnEntered sends an organization.
        /// </summary>
        private bool ShowOrganization;

        public BarcodeInput(BarcodeType inputType, AuditMode auditMode)
        {
            CodeType = inputType;
            Mode = auditMode;
            InitializeComponent();
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();
            // The organization count is queried only here, so organizations added later are not
            // picked up while this page instance lives.
            if (IsFirstStart)
            {
                if (CodeType == BarcodeType.Asset && App.DataService.GetNumberOfOrganizations() > 0)
                {
                    ShowOrganization = true;
                }

                await App.Analytics.TrackPageOpen(this.GetType().Name);
                IsFirstStart = false;
            }
            else
            {
                await App.Analytics.TrackPageResume(this.GetType().Name);
            }

            // Visibility is applied again on every appearance, including resumes.
            if (ShowOrganization)
            {
                OrganizationWrapper.IsVisible = true;
            }
            else
            {
                OrganizationWrapper.IsVisible = false;
            }

            // Focus and the unfiltered list load run on every appearance, so the list is rebuilt
            // each time the page returns.
            Barcode.Focus();
            LoadManualEntryOptions();
        }

        public async void OnEntered(object o, EventArgs e)
        {
            // The session is checked before the input is read; on expiry the page is popped first
            // and then SessionExpired is sent.
            if (App.DataService.CheckUserSession() == null)
            {
                await Navigation.PopAsync();
                MessagingCenter.Send("1", "SessionExpired");
                return;
            }

            // Only null is rejected here; an empty string goes on to the length checks, which
            // DynamicLength mode always passes.
            if (Barcode.Text != null)
            {
                bool valid = false;
                String topic = null;
                String organization = null;

                switch (CodeType)
                {
                    case BarcodeType.Location:
                        {
                            // DynamicLength accepts any length; otherwise the length must match
                            // exactly, e.g. with a configured length of 8, "1234567" raises the
                            // alert and "12345678" is accepted.
                            if (Mode == AuditMode.DynamicLength || Barcode.Text.Length == App.DataService.GetLocationCodeLength())
                            {
                                valid = true;
                                topic = TopicEnum.MANUAL_LOCATION.ToString();
                            }
                            else
                            {
                                await DisplayAlert(AppResources.titleNotification, AppResources.msgLocationCodeLengthInvalid, AppResources.btnOk);
                            }

                            break;
                        }
                    case BarcodeType.CostCenter:
                        {
                            if (Mode == AuditMode.DynamicLength || Barcode.Text.Length == App.DataService.GetCostCenterCodeLength())
                            {
                                valid = true;
                                topic = TopicEnum.MANUAL_COST_CENTER.ToString();
                            }
                            else
                            {
                                await DisplayAlert(AppResources.titleNotification, AppResources.msgCostCenterCodeLengthInvalid, AppResources.btnOk);
                            }

                            break;
                        }
                    case BarcodeType.Asset:
                        {
                            if (Mode == AuditMode.DynamicLength || Barcode.Text.Length == App.DataService.GetAssetCodeLength())
                            {
                                valid = true;
                                topic = TopicEnum.MANUAL_ASSET.ToString();

                                // When the organization fields are hidden, the message carries a
                                // null organization.
                                if (ShowOrganization)
                                {
                                    organization = OrganizationCode.Text;
                                }
                            }
                            else
                            {
                                await DisplayAlert(AppResources.titleNotification, AppResources.msgAssetCodeLengthInvalid, AppResources.btnOk);
                            }

                            break;
                        }
                }

                // An invalid code has already produced an alert, so nothing is sent and the page
                // stays open.
                if (valid)
                {
                    // The page is popped before the message goes out; receivers get the code and
                    // organization with App.Instance as sender.
                    await Navigation.PopAsync();
                    ManualInputMessage messageData = new ManualInputMessage(Barcode.Text, organization);
                    MessagingCenter.Send(App.Instance, topic, messageData);
                }
            }
            else
            {
                await DisplayAlert(AppResources.titleNotification, AppResources.msgBarcodeMustBeInserted, AppResources.btnOk);
            }
        }

        /// <summary>
        /// Passing null requests the full list; assets have no case here, so their list stays empty
        /// until text is typed.
        /// </summary>
        public void LoadManualEntryOptions()
        {
            switch (CodeType)
            {
                case BarcodeType.Location:
                    LoadLocationsList(null);
                    break;
                case BarcodeType.CostCenter:
                    LoadCostCentersList(null);
                    break;
            }
        }

        /// <summary>
        /// Clears the list first so stale rows vanish while loading, then queries and maps on a
        /// worker thread and sets ItemsSource after the await. A row whose mapping throws is
        /// replaced by a "#" entry, so one bad record does not drop the whole list.
        /// </summary>
        public async void LoadLocationsList(String filter)
        {
            ManualEntryListView.ItemsSource = null;
            ManualEntryListView.ItemsSource = await Task.Run(async () =>
            {
                IEnumerable<InventoryLocation> locations = null;

                // Null means no filter; FilterItems passes the typed text, even when it is empty.
                if (filter == null)
                {
                    locations = await App.DataService.GetAllLocations();
                }
                else
                {
                    locations = await App.DataService.GetLocationsForFilter(filter);
                }

                List<ManualEntryListItem> locationItems = new List<ManualEntryListItem>();
                foreach (InventoryLocation location in locations)
                {
                    try
                    {
                        locationItems.Add(new ManualEntryListItem(App.Helper.TrimStringExtraLong(location.Name), location.Code));
                    }
                    catch (System.Exception)
                    {
                        locationItems.Add(new ManualEntryListItem(App.Helper.TrimString("#"), "#"));
                    }
                }

                return locationItems;
            });
        }

        /// <summary>
        /// Same pattern as LoadLocationsList, applied to cost centers.
        /// </summary>
        public async void LoadCostCentersList(String filter)
        {
            ManualEntryListView.ItemsSource = null;
            ManualEntryListView.ItemsSource = await Task.Run(async () =>
            {
                IEnumerable<InventoryCostCenter> costCenters = null;

                if (filter == null)
                {
                    costCenters = await App.DataService.GetAllCostCenters();
                }
                else
                {
                    costCenters = await App.DataService.GetCostCentersForFilter(filter);
                }

                List<ManualEntryListItem> costCenterItems = new List<ManualEntryListItem>();
                foreach (InventoryCostCenter costCenter in costCenters)
                {
                    try
                    {
                        costCenterItems.Add(new ManualEntryListItem(App.Helper.TrimStringExtraLong(costCenter.Name), costCenter.Code));
                    }
                    catch (System.Exception)
                    {
                        costCenterItems.Add(new ManualEntryListItem(App.Helper.TrimString("#"), "#"));
                    }
                }

                return costCenterItems;
            });
        }

        /// <summary>
        /// Like the other loaders, but each asset with an organization reference also triggers its
        /// own organization lookup, so N such assets cost N extra queries.
        /// </summary>
        public async void LoadAssetsList(String filter)
        {
            ManualEntryListView.ItemsSource = null;
            ManualEntryListView.ItemsSource = await Task.Run(async () =>
            {
                IEnumerable<InventoryAsset> assets = null;

                if (filter == null)
                {
                    assets = await App.DataService.GetAllAssets();
                }
                else
                {
                    assets = await App.DataService.GetAssetsForFilter(filter);
                }

                List<ManualEntryListItem> assetItems = new List<ManualEntryListItem>();
                foreach (InventoryAsset asset in assets)
                {
                    try
                    {
                        string orgCode = null;
                        string orgName = null;

                        if (asset.Organization != null)
                        {
                            Organization org = await App.DataService.GetOrganization(asset.Organization);
                            // An unknown organization yields null code and name, and the row still
                            // shows the asset.
                            orgCode = org?.Code;
                            orgName = org?.Name;
                        }

                        assetItems.Add(new ManualEntryListItem(App.Helper.TrimStringExtraLong(asset.Name), asset.Code, orgCode, orgName));
                    }
                    catch (System.Exception)
                    {
                        assetItems.Add(new ManualEntryListItem(App.Helper.TrimString("#"), "#"));
                    }
                }

                return assetItems;
            });
        }

        void OnListItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // The cast assumes the list only holds ManualEntryListItem objects.
            var item = (ManualEntryListItem)e.SelectedItem;
            // A cleared selection changes nothing.
            if (item == null)
            {
                return;
            }

            // The code is set before the organization fields; OnTextChanged empties those fields
            // on a text change, so reversing the order would lose them if it is hooked to this
            // entry.
            Barcode.Text = item.Code;
            OrganizationCode.Text = item.OrganizationCode;
            OrganizationName.Text = item.OrganizationName;
        }

        public void OnTextChanged(object o, TextChangedEventArgs e)
        {
            // A real edit drops any organization taken from a previously selected suggestion,
            // since it no longer matches the text.
            if (e.NewTextValue != e.OldTextValue)
            {
                OrganizationCode.Text = String.Empty;
                OrganizationName.Text = String.Empty;
            }

            // The first change creates and starts the timer; later changes restart it.
            if (Timer == null)
            {
                Timer = new MyTimer(TimeSpan.FromMilliseconds(Constants.FilterTimeout), FilterItems);
                Timer.Start();
            }
            else
            {
                Timer.Stop();
                Timer.Start();
            }
        }

        public void ClearList()
        {
            ManualEntryListView.ItemsSource = null;
        }

        /// <summary>
        /// Runs when the timer fires and reloads only if the text changed since the last run. For
        /// example, "a" then "ab" then back to "a" before the timeout leaves the text equal to
        /// OldFilter, so no reload happens. For assets, empty text clears the list rather than
        /// loading every asset.
        /// </summary>
        private void FilterItems()
        {
            if (Barcode.Text != OldFilter)
            {
                if (CodeType == BarcodeType.Asset)
                {
                    if (Barcode.Text.Length > 0)
                    {
                        LoadAssetsList(Barcode.Text);
                    }
                    else
                    {
                        ClearList();
                    }
                }
                else if (CodeType == BarcodeType.Location)
                {
                    LoadLocationsList(Barcode.Text);
                }
                else if (CodeType == BarcodeType.CostCenter)
                {
                    LoadCostCentersList(Barcode.Text);
                }
            }

            // Updated even when no reload happened, so the next tick compares against the latest
            // text.
            OldFilter = Barcode.Text;
        }
    }
}
