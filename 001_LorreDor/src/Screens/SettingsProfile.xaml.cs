/*
 * Shows the signed-in user's filtered profile settings as a key and value list and reports page
 * views to analytics. Each time the page appears, it first records an open or a resume. It then
 * checks the session: with no session it pops back, otherwise it reloads the list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LorreDor.Model.DB;
using LorreDor.Model.ListView;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LorreDor.Screens
{
    public partial class SettingsProfile : ContentPage
    {
        /// <summary>
        /// Starts true and is cleared on the first appearance, so that appearance counts as an open
        /// and each later one as a resume.
        /// </summary>
        private bool IsFirstStart = true;

        public SettingsProfile()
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

            // check if user is logged in
            if (App.DataService.CheckUserSession() == null)
            {
                // back to login page
                await Navigation.PopAsync();
            }
            else
            {
                DisplaySettings();
            }
        }

        public async void DisplaySettings()
        {
            // The settings are fetched and mapped inside Task.Run, and only the finished list is
            // assigned, replacing the previous items.
            settingsListView.ItemsSource = await Task.Run(async () =>
            {
                var array = new List<SettingListItem>();
                foreach (Setting setting in await App.DataService.GetFilteredProfileSettings())
                {
                    // Each setting becomes one row, kept in the order the data service returns
                    // them.
                    array.Add(new SettingListItem(setting.Key, setting.SettingValue));
                }

                return array;
            });
        }

        /// <summary>
        /// Event Handler to Deselect ListItems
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
        /// Only pops the page; no settings are written here.
        /// </summary>
        public async void OnSaveSettings(object o, EventArgs e)
        {
            // move back to profile
            await Navigation.PopAsync();
        }
    }
}
