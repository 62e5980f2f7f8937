/*
 * Shows the account settings as key/value rows. On each appearance it records an open or resume
 * with analytics. It then either leaves the page when the user session is null or reloads the list
 * from GetFilteredAccountSettings.
 */
using LorreDor.Model.ListView;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LorreDor.Screens
{
    public partial class SettingsAccount : ContentPage
    {
        private bool IsFirstStart = true;

        public SettingsAccount()
        {
            InitializeComponent();
        }

        protected async override void OnAppearing()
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
            if (App.DataService.CheckUserSession() == null)
            {
                await Navigation.PopAsync();
            }
            else
            {
                DisplaySettings();
            }
        }

        public async void DisplaySettings()
        {
            // The list is built on a background task, one SettingListItem per setting key and
            // value, and is assigned when the task completes.
            settingsListView.ItemsSource = await Task.Run(async () =>
            {
                List<SettingListItem> items = new List<SettingListItem>();

                var settings = await App.DataService.GetFilteredAccountSettings();
                foreach (var setting in settings)
                {
                    items.Add(new SettingListItem(setting.Key, setting.SettingValue));
                }
                return items;
            });
        }

        /// <summary>
        /// Clearing the selection removes the row highlight, so the same row can be tapped again.
        /// </summary>
        private void OnSettingsItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            ((ListView)sender).SelectedItem = null;
        }

        /// <summary>
        /// Only pops the page; no setting values are written in this handler.
        /// </summary>
        public async void OnSaveSettings(Object o, EventArgs e)
        {
            await Navigation.PopAsync();
        }
    }
}
