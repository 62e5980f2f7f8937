/*
 * Lets the user pick an asset owner or an organization by code, either typed into the entry or
 * chosen from a list filtered as they type. On success it sends the code through MessagingCenter
 * and closes the page. The constructor binds the per-topic title, icon, lookup, filter query and
 * not-found message that the handlers use. Text changes restart a timer that calls FilterItems.
 * Selecting a list item copies its code into the entry, and OnEntered checks that code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorreDor.Helpers;
using LorreDor.Lang.Resx;
using LorreDor.Model.DB;
using LorreDor.Model.Enums;
using LorreDor.Model.ListView;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LorreDor.Screens
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EntitySelectDialog : ContentPage
    {
        /// <summary>
        /// Makes TrackEvent report a page open on its first call and a resume afterwards.
        /// </summary>
        public bool IsFirstStart = true;
        MyTimer Timer;
        string OldFilter;
        readonly TopicEnum ResultTopic;
        readonly Func<string, Task<string>> GetSelectedIdentifier;
        readonly Func<string, Task<IEnumerable<AccountEntity>>> CreateListForFilter;
        string NotFoundMsg;
        string ListIcon;

        public EntitySelectDialog(TopicEnum resultTopic)
        {
            InitializeComponent();
            ResultTopic = resultTopic;
            if (resultTopic == TopicEnum.SELECT_ASSET_OWNER)
            {
                Title = AppResources.titleSelectAssetOwner;
                ListIcon = "iconAssetOwnerB";
                // The asset owner lookup is synchronous, so Task.FromResult wraps it to fit the
                // async delegate; the null-conditional gives null for an unknown code, which
                // OnEntered treats as not found.
                GetSelectedIdentifier = code => Task.FromResult(App.DataService.GetAssetOwner(code)?.Code);
                NotFoundMsg = AppResources.msgAssetOwnerDoesNotExist;
                // Each owner is mapped to a new AccountEntity so that FilterItems handles both
                // topics as one type.
                CreateListForFilter = async filter =>
                    (await App.DataService.GetAssetOwnersForFilter(filter))
                    .Select(x => new AccountEntity { Code = x.Code, Name = x.Name });
            }
            else if (resultTopic == TopicEnum.SELECT_ORGANIZATION)
            {
                Title = AppResources.titleSelectOrganization;
                ListIcon = "iconOrganizationB";
                GetSelectedIdentifier = async code => (await App.DataService.GetOrganizationForCode(code))?.Code;
                NotFoundMsg = AppResources.msgOrganizationDoesNotExist;
                // Cast only converts, so each organization must already be an AccountEntity, or
                // enumeration throws InvalidCastException.
                CreateListForFilter = async filter =>
                    (await App.DataService.GetOrganizationsForFilter(filter)).Cast<AccountEntity>();
            }
            TrackEvent();
        }

        async void TrackEvent()
        {
            if (IsFirstStart)
            {
                await App.Analytics.TrackPageOpen(GetType().Name);
                IsFirstStart = false;
            }
            else
            {
                await App.Analytics.TrackPageResume(GetType().Name);
            }
        }

        private void OnListItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            var selectedItem = e.SelectedItem as SearchListItem;
            // A cleared selection changes nothing.
            if (selectedItem == null)
            {
                return;
            }
            Barcode.Text = selectedItem.Code;
        }

        public async void OnEntered(object o, EventArgs e)
        {
            // The result is the stored code for the typed text, or null when no entity matches.
            var result = await GetSelectedIdentifier(Barcode.Text);

            if (result != null)
            {
                // Subscribers listen on the enum member's name, for example "SELECT_ORGANIZATION",
                // and receive the code string.
                MessagingCenter.Send(result, ResultTopic.ToString());
                await Navigation.PopAsync();
            }
            else
            {
                // NotFoundMsg is a format string whose placeholder takes the typed text.
                await DisplayAlert(AppResources.titleError, string.Format(NotFoundMsg, Barcode.Text), AppResources.btnOk);
            }
        }

        public void OnTextChanged(object o, EventArgs e)
        {
            // The first keystroke creates and starts the timer; later ones stop and restart it, so
            // FilterItems waits until typing pauses for Constants.FilterTimeout milliseconds.
            if (Timer == null)
            {
                Timer = new MyTimer(TimeSpan.FromMilliseconds(Constants.FilterTimeout), FilterItems);
                Timer.Start();
                return;
            }
            Timer.Stop();
            Timer.Start();
        }

        private async void FilterItems()
        {
            // Skips the query when the text hasn't changed since the last filter.
            if (Barcode.Text != OldFilter)
            {
                // The text is recorded as filtered before the query runs, so text typed while it
                // runs is filtered on the next tick.
                OldFilter = Barcode.Text;
                ActivityIndicator.IsVisible = true;
                SearchListView.ItemsSource = null;

                // The query and item building run on a worker thread, and label updates go back to
                // the main thread.
                var returnValue = await Task.Run(async () =>
                {
                    var data = await CreateListForFilter(Barcode.Text);
                    var items = new List<SearchListItem>();
                    foreach (var entity in data)
                    {
                        try
                        {
                            items.Add(new SearchListItem(entity.Name, entity.Code, ListIcon));
                        }
                        catch (Exception)
                        {
                            // An entity whose item can't be built shows as a "#" row, so the list
                            // length still matches the count label.
                            items.Add(new SearchListItem("#", "#", ListIcon));
                        }
                    }

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ActivityIndicator.IsVisible = false;
                        // Count() enumerates the query result a second time.
                        FoundItemsCount.Text = data.Count().ToString();
                    });
                    return items;
                });
                SearchListView.ItemsSource = returnValue;
            }
        }

    }
}
