/*
 * Lets the user search assets, locations, cost centers and asset owners by typed text, and hands a
 * chosen code back to other screens through MessagingCenter. Text changes go through a timer that
 * calls FilterItems, and each checkbox change calls FilterItems at once. FilterItems queries the
 * data service once per checked category on a background task and rebuilds the list. Tapping a
 * result opens an action sheet for that result's type. Selecting an item checks the code length
 * (skipped in AuditMode.DynamicLength), sends a message naming the kind of code, and closes this
 * modal page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using LorreDor.Data.Enums;
using LorreDor.Helpers;
using LorreDor.Lang.Resx;
using LorreDor.Model.DB;
using LorreDor.Model.ListView;
using LorreDor.Model.Messaging;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LorreDor.Screens
{
    public partial class Search : ContentPage
    {
        public static string TAG = nameof(Search);

        /// <summary>
        /// Created on the first text change and reused after that, so text changes share one timer.
        /// </summary>
        private MyTimer timer;
        /// <summary>
        /// Last text that FilterItems queried; a query runs only when the text differs from it or a
        /// checkbox changed.
        /// </summary>
        private string oldFilter;
        /// <summary>
        /// Forces a query even when the text is unchanged, because the set of searched categories
        /// differs; reset after the query finishes.
        /// </summary>
        private bool checkboxChanged;
        private bool IsFirstStart = true;
        /// <summary>
        /// When this is AuditMode.DynamicLength, codes of any length can be selected; otherwise
        /// they must match the configured length.
        /// </summary>
        private AuditMode Mode;

        public Search(AuditMode auditMode)
        {
            InitializeComponent();

            // The boxes are checked before the handlers below are attached, so setting them here
            // does not start a query during construction.
            AssetSearchCB.IsChecked = true;
            LocationSearchCB.IsChecked = true;
            CostCenterSearchCB.IsChecked = true;
            AssetOwnerSearchCB.IsChecked = true;

            AssetSearchCB.CheckedChanged += (s, e) => CheckboxChanged();
            LocationSearchCB.CheckedChanged += (s, e) => CheckboxChanged();
            CostCenterSearchCB.CheckedChanged += (s, e) => CheckboxChanged();
            AssetOwnerSearchCB.CheckedChanged += (s, e) => CheckboxChanged();

            Mode = auditMode;
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();

            // The first appearance is tracked as a page open and every later one as a resume.
            if (IsFirstStart)
            {
                await App.Analytics.TrackPageOpen(GetType().Name);
                IsFirstStart = false;
            }
            else
            {
                await App.Analytics.TrackPageResume(GetType().Name);
            }

            // Close when session is expired
            if (App.DataService.CheckUserSession() == null)
            {
                // The modal page is popped first, then "SessionExpired" is broadcast with an
                // empty-string sender.
                await Navigation.PopModalAsync();
                MessagingCenter.Send<string>("", "SessionExpired");
            }
        }


        private async void OnListItemSelected(object sender, ItemTappedEventArgs e)
        {
            SearchListItem item = (SearchListItem)e.Item;

            // Assets always offer View Details and offer Select only when manual audit permission
            // is Yes or Ask; with any other permission, only View Details and Cancel are shown.
            if (item.Type == SearchItemType.Asset)
            {
                var Actions = new List<string>
                {
                    AppResources.btnViewDetails
                };

                var permission = App.DataService.IsManualAuditAllowed();

                if (permission == Permission.Yes || permission == Permission.Ask)
                {
                    Actions.Add(AppResources.btnSelectItem);
                }

                var action = await DisplayActionSheet(AppResources.titleSelectDialogAction, AppResources.btnCancel, null, Actions.ToArray());

                if (action == AppResources.btnViewDetails)
                {
                    // If no asset matches the code and organization, nothing is sent and the page
                    // stays open; the message carries the stored asset's code rather than the list
                    // item's code.
                    InventoryAsset asset = App.DataService.GetInventoryAssetForCode(item.Code, item.OrganizationCode);
                    if (asset != null)
                    {
                        ManualInputMessage msg = new ManualInputMessage(asset.Code, item.OrganizationCode);
                        MessagingCenter.Send(App.Instance, "OpenAssetDetails", msg);
                        await Navigation.PopModalAsync();
                    }
                }
                else if (action == AppResources.btnSelectItem)
                {
                    // Example: with a configured asset code length of 6, the code "12345" is
                    // rejected with an alert unless the mode is DynamicLength.
                    if (Mode == AuditMode.DynamicLength || item.Code.Length == App.DataService.GetAssetCodeLength())
                    {
                        ManualInputMessage msg = new ManualInputMessage(item.Code, item.OrganizationCode);
                        MessagingCenter.Send(App.Instance, "ManualAsset", msg);
                        await Navigation.PopModalAsync();
                    }
                    else
                    {
                        await DisplayAlert(AppResources.titleNotification, AppResources.msgAssetCodeLengthInvalid, AppResources.btnOk);
                    }
                }
            }
            else if (item.Type == SearchItemType.Location)
            {
                var Actions = new List<string>
                {
                    AppResources.btnSelectItem
                };

                var action = await DisplayActionSheet(AppResources.titleSelectDialogAction, AppResources.btnCancel, null, Actions.ToArray());

                if (action == AppResources.btnSelectItem)
                {
                    if (Mode == AuditMode.DynamicLength || item.Code.Length == App.DataService.GetLocationCodeLength())
                    {
                        ManualInputMessage msg = new ManualInputMessage(item.Code, item.OrganizationCode);
                        MessagingCenter.Send(App.Instance, "ManualLocation", msg);
                        await Navigation.PopModalAsync();
                    }
                    else
                    {
                        await DisplayAlert(AppResources.titleNotification, AppResources.msgLocationCodeLengthInvalid, AppResources.btnOk);
                    }
                }
            }
            else if (item.Type == SearchItemType.CostCenter)
            {
                var Actions = new List<string>
                {
                    AppResources.btnSelectItem
                };

                var action = await DisplayActionSheet(AppResources.titleSelectDialogAction, AppResources.btnCancel, null, Actions.ToArray());

                if (action == AppResources.btnSelectItem)
                {
                    if (Mode == AuditMode.DynamicLength || item.Code.Length == App.DataService.GetCostCenterCodeLength())
                    {
                        ManualInputMessage msg = new ManualInputMessage(item.Code, item.OrganizationCode);
                        MessagingCenter.Send(App.Instance, "ManualCostCenter", msg);
                        await Navigation.PopModalAsync();
                    }
                    else
                    {
                        await DisplayAlert(AppResources.titleNotification, AppResources.msgCostCenterCodeLengthInvalid, AppResources.btnOk);
                    }
                }
            }
            else
            {
                await DisplayAlert(AppResources.titleNotification, AppResources.msgNoActionAvailable, AppResources.btnOk);
            }

        }

        public void CheckboxChanged()
        {
            checkboxChanged = true;
            FilterItems();
        }

        public void OnTextChanged(object o, EventArgs e)
        {
            // Each text change stops and restarts the existing timer, which has FilterItems as its
            // callback and Constants.FilterTimeout as its interval.
            if (timer == null)
            {
                timer = new MyTimer(TimeSpan.FromMilliseconds(Constants.FilterTimeout), new Action(FilterItems));
                timer.Start();
            }
            else
            {
                timer.Stop();
                timer.Start();
            }
        }

        public void ClearList()
        {
            SearchListView.ItemsSource = null;
        }

        private async void FilterItems()
        {
            // Example: typing "ab", then "abc", then deleting back to "ab" before the timer fires
            // leaves the text equal to oldFilter, so no new query runs.
            if (Barcode.Text != oldFilter || checkboxChanged)
            {
                // The text is recorded as filtered before the query runs, so text typed while it
                // runs is filtered on the next call.
                oldFilter = Barcode.Text;
                ActivityIndicator.IsVisible = true;

                // The old results are cleared before the await, so they are not shown while the
                // new query runs.
                SearchListView.ItemsSource = null;
                SearchListView.ItemsSource = await Task.Run(async () =>
                {
                    List<SearchListItem> items = new List<SearchListItem>();

                    // Empty or null text skips all queries and yields an empty list, so the count
                    // shows "0".
                    if (Barcode.Text != null && Barcode.Text.Length > 0)
                    {
                        if (AssetSearchCB.IsChecked)
                        {
                            IEnumerable<InventoryEntity> assets = await App.DataService.GetAssetsForFilter(Barcode.Text);

                            foreach (var asset in assets)
                            {
                                // The asset is cast to InventoryAsset to look up its organization.
                                // If the cast or the lookup throws, a "#" placeholder of type
                                // Unknown is added instead. A missing organization leaves
                                // OrganizationCode null.
                                try
                                {
                                    items.Add(new SearchListItem(asset.Name, asset.Code, "iconAssetB", SearchItemType.Asset) { OrganizationCode = (await App.DataService.GetOrganization(((InventoryAsset)asset).Organization))?.Code });
                                }
                                catch (Exception)
                                {
                                    items.Add(new SearchListItem("#", "#", "iconAssetB", SearchItemType.Unknown));
                                }
                            }
                        }

                        if (LocationSearchCB.IsChecked)
                        {
                            IEnumerable<InventoryEntity> locations = await App.DataService.GetLocationsForFilter(Barcode.Text);

                            foreach (var location in locations)
                            {
                                try
                                {
                                    items.Add(new SearchListItem(location.Name, location.Code, "iconLocationB", SearchItemType.Location));
                                }
                                catch (Exception)
                                {
                                    items.Add(new SearchListItem("#", "#", "iconLocationB", SearchItemType.Unknown));
                                }
                            }
                        }

                        if (CostCenterSearchCB.IsChecked)
                        {
                            IEnumerable<InventoryEntity> costCenters = await App.DataService.GetCostCentersForFilter(Barcode.Text);

                            foreach (var costCenter in costCenters)
                            {
                                try
                                {
                                    items.Add(new SearchListItem(costCenter.Name, costCenter.Code, "iconCostCenterB", SearchItemType.CostCenter));
                                }
                                catch (Exception)
                                {
                                    items.Add(new SearchListItem("#", "#", "iconCostCenterB", SearchItemType.Unknown));
                                }
                            }

                        }

                        if (AssetOwnerSearchCB.IsChecked)
                        {
                            IEnumerable<InventoryEntity> assetOwners = await App.DataService.GetAssetOwnersForFilter(Barcode.Text);

                            foreach (var assetOwner in assetOwners)
                            {
                                try
                                {
                                    items.Add(new SearchListItem(assetOwner.Name, assetOwner.Code, "iconAssetOwnerB", SearchItemType.AssetOwner));
                                }
                                catch (Exception)
                                {
                                    items.Add(new SearchListItem("#", "#", "iconAssetOwnerB", SearchItemType.Unknown));
                                }
                            }
                        }
                    }

                    // The indicator and count are updated through the main thread because this
                    // code runs inside Task.Run.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ActivityIndicator.IsVisible = false;
                        FoundItemsCount.Text = items.Count().ToString();
                    });

                    // Cleared only after all checked categories have been queried; until then, a
                    // text-unchanged call still counts as a checkbox change.
                    checkboxChanged = false;
                    return items;
                });
            }
        }
    }
}
