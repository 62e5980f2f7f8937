/*
 * Settings page for an RFID reader: it lists the readers reported by App.RfidReader, lets the user
 * select one and connect to it, and edits antenna power and whether unknown tags are shown. Each
 * appearance records an analytics event, refreshes the title and toolbar, loads stored settings on
 * a background task and reloads the reader list once Bluetooth permission is confirmed. The
 * toolbar is rebuilt from scratch whenever the reader selection or the save state changes.
 * Connecting looks the selected reader up again by name and description, and on success stores the
 * description and closes the page.
 */
using LorreDor.Data.Enums;
using LorreDor.Lang.Resx;
using LorreDor.Model.Comm.Result;
using LorreDor.Model.DB;
using LorreDor.Model.RFID;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LorreDor.Screens
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsRfid : ContentPage
    {
        /// <summary>
        /// Separates the first appearance, tracked as a page open, from later ones, tracked as
        /// resumes.
        /// </summary>
        private bool IsFirstStart = true;
        /// <summary>
        /// Set only by the slider handler, so once set, the save button appears in every rebuilt
        /// toolbar.
        /// </summary>
        private bool IsSaveNeeded = false;

        public SettingsRfid()
        {
            InitializeComponent();

            ReaderList.Refreshing += async (s, e) =>
            {
                // IsRefreshing is cleared even when ReloadReaders returned early for missing
                // permission, so the pull-to-refresh spinner always stops.
                await ReloadReaders();
                ReaderList.IsRefreshing = false;
            };

            // Any slider change, including the programmatic one from loading settings, marks the
            // page as needing a save and shows the save button, beside the connect button while a
            // reader is selected.
            SliderAntennaPower.ValueChanged += (s, e) =>
            {
                IsSaveNeeded = true;
                UpdateToolbarIcons(ReaderList.SelectedItem != null);
            };
        }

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

            UpdateTitle();
            UpdateToolbarIcons();

            UpdateSettings();
            await ReloadReaders();
        }

        /// <summary>
        /// Returns true only when Bluetooth connect permission is granted; otherwise it offers the
        /// app settings if the permission was rejected, or requests it, and returns false so the
        /// caller stops. The list loads on the next appearance or refresh.
        /// </summary>
        private async Task<bool> CheckPermissions()
        {
            if (!App.Helper.DeviceInfo.IsBluetoothConnectPermissionGiven())
            {
                if (App.Helper.DeviceInfo.IsBluetoothConnectPermissionRejected())
                {
                    if (await DisplayAlert(AppResources.titleNotification, AppResources.msgPermissionRequestDenied, AppResources.btnApplicationSettings, AppResources.btnCancel))
                    {
                        App.Helper.DeviceInfo.OpenApplicationSettings();
                    }
                }
                else
                {
                    App.Helper.DeviceInfo.RequestBluetoothPermissions();
                }

                return false;
            }

            return true;
        }

        private void UpdateSettings()
        {
            // Stored settings are read off the UI thread, and each control is updated back on the
            // main thread.
            Task.Factory.StartNew(() =>
            {
                var power = App.DataService.GetSetting(SettingKeys.RfidPower);

                // With no stored power setting the slider keeps its current value.
                if (power != null)
                {
                    int powerValue = 0;

                    try
                    {
                        // The text is parsed as a double in the current culture and then converted
                        // with rounding, so "17.6" becomes 18; unparsable text falls to
                        // DefaultPower below.
                        powerValue = (int)Convert.ToInt64(Convert.ToDouble(power.SettingValue));
                    }
                    catch (Exception)
                    {
                        powerValue = App.RfidReader.DefaultPower;
                    }
                    finally
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            SliderAntennaPower.Value = powerValue;
                        });
                    }
                }

                // The unknown-tags checkbox is set whether or not a power setting exists.
                bool unknownTags = App.DataService.IsShowUnknownTags();
                Device.BeginInvokeOnMainThread(() =>
                {
                    EnableShowUnknownTags.IsChecked = unknownTags;
                });
            });
        }

        /// <summary>
        /// The connect button is shown only while a reader is selected.
        /// </summary>
        public void OnReaderSelected(object o, EventArgs e)
        {
            if (ReaderList.SelectedItem != null)
            {
                UpdateToolbarIcons(true);
            }
            else
            {
                UpdateToolbarIcons();
            }
        }

        public async Task ReloadReaders()
        {
            if (!await CheckPermissions())
            {
                return;
            }
            LoadingDialog.IsVisible = true;
            ReaderListWrapper.IsVisible = false;
            // Readers are reduced to view models holding just Name and Description;
            // OnConnectReader uses these two values to find the real reader again.
            var readerList = (await App.RfidReader.GetAvailableReaders())
                .Select(x => new ReaderViewModel()
                {
                    Name = x.Name,
                    Description = x.Description
                });
            ReaderList.ItemsSource = readerList;
            LoadingDialog.IsVisible = false;
            ReaderListWrapper.IsVisible = true;
        }

        public void UpdateTitle()
        {
            Title = AppResources.titleRfidSettings + " - " + App.RfidReader.DisplayName;
        }

        /// <summary>
        /// Items are added in a fixed order: connect, add, save. Called without an argument, the
        /// connect button is left out.
        /// </summary>
        public void UpdateToolbarIcons(bool showConnectButton = false)
        {
            ClearToolbarItems();

            if (showConnectButton)
            {
                var connectToolbar = new ToolbarItem();
                connectToolbar.IconImageSource = "connectIcon.png";
                connectToolbar.Clicked += OnConnectReader;
                ToolbarItems.Add(connectToolbar);
                connectToolbar.AutomationId = "xConnect";
            }

            // The add button depends only on the reader implementation's CanBeAdded flag.
            if (App.RfidReader.CanBeAdded)
            {
                var addToolbar = new ToolbarItem();
                addToolbar.IconImageSource = "addIcon.png";
                addToolbar.Clicked += OnAddReader;
                ToolbarItems.Add(addToolbar);
                addToolbar.AutomationId = "xAdd";
            }

            if (IsSaveNeeded)
            {
                var checkToolbar = new ToolbarItem();
                checkToolbar.IconImageSource = "checkIcon.png";
                checkToolbar.Clicked += OnSaveSettings;
                ToolbarItems.Add(checkToolbar);
                checkToolbar.AutomationId = "xCheck";
            }
        }

        public void ClearToolbarItems()
        {
            ToolbarItems.Clear();
        }

        public void OnAddReader(object o, EventArgs e)
        {
            App.RfidReader.AddReader();
        }

        public async void OnSaveSettings(object o, EventArgs e)
        {
            // The as cast yields null when the stored setting is not a ProfileSetting, in which
            // case a new one with the same key is created.
            var unknown = App.DataService.GetSetting(SettingKeys.ShowUnknownTags) as ProfileSetting;

            if (unknown == null)
            {
                // Unknown-tag display is stored as "1" or "0".
                unknown = new ProfileSetting() { Key = SettingKeys.ShowUnknownTags.Key, SettingValue = EnableShowUnknownTags.IsChecked ? "1" : "0" };
            }
            else
            {
                unknown.SettingValue = EnableShowUnknownTags.IsChecked ? "1" : "0";
            }

            bool unknownSettingsSave = App.DataService.SaveProfileSetting(unknown);

            var power = App.DataService.GetSetting(SettingKeys.RfidPower) as DeviceSetting;

            if (power == null)
            {
                // A missing power setting is created with only its key; its value is filled in
                // below.
                power = new DeviceSetting() { Key = SettingKeys.RfidPower.Key };
            }

            // The slider value is stored with ToString, for example 18 becomes "18", which
            // UpdateSettings parses back.
            power.SettingValue = SliderAntennaPower.Value.ToString();
            bool powerSettingsSave = App.DataService.SaveDeviceSetting(power);

            // The confirmation appears only if both saves succeed; a failed save shows no message.
            if (powerSettingsSave && unknownSettingsSave)
            {
                await DisplayAlert(AppResources.titleNotification, AppResources.msgRfidSettingsSaved, 
                    AppResources.btnOk);
            }
        }

        private void ShowProgress()
        {
            LoadingSpinner.IsRunning = true;
            LoadingDialog.IsVisible = true;
        }

        private void HideProgress()
        {
            LoadingSpinner.IsRunning = false;
            LoadingDialog.IsVisible = false;
        }

        public async void OnConnectReader(object o, EventArgs e)
        {
            ShowProgress();
            // The hard cast assumes ItemsSource holds ReaderViewModel items, as ReloadReaders sets
            // it.
            var selectedReader = (ReaderViewModel)ReaderList.SelectedItem;

            if (selectedReader == null)
            {
                await DisplayAlert(AppResources.titleError, AppResources.msgNoRFIDReaderSelected, 
                    AppResources.btnOk);
                HideProgress();
                return;
            }

            // Readers are queried again because the selection holds only a view model; the first
            // reader matching both name and description is used.
            var readers = await App.RfidReader.GetAvailableReaders();
            var reader = readers.Where(x => x.Name == selectedReader.Name && x.Description == selectedReader.Description).FirstOrDefault();

            if (reader == null)
            {
                // The selected reader is no longer available, so the list is reloaded for the user
                // to pick from current readers.
                await DisplayAlert(AppResources.titleError, AppResources.msgRFIDReaderNotAvailable, 
                    AppResources.btnOk);
                await ReloadReaders();
                return;
            }

            try
            {
                StatusResult connected = null;

                // Connect runs on a worker thread; Unwrap makes the await wait for the inner async
                // lambda to finish, so connected is assigned before it is checked.
                await Task.Factory.StartNew(async () =>
                {
                    connected = await App.RfidReader.Connect(reader);
                }).Unwrap();

                // A null result and a false Status are both treated as a failed connection.
                if (connected == null || !connected.Status)
                {
                    await DisplayAlert(AppResources.titleError, AppResources.msgRFIDReaderConnectionError, 
                        AppResources.btnOk);
                }
                else
                {
                    await DisplayAlert(AppResources.titleNotification, AppResources.msgRFIDReaderConnected, 
                        AppResources.btnOk);
                    // The reader description is stored only after a successful connection, before
                    // the page is popped.
                    App.DataService.StoreLastConnectedReader(reader.Description);
                    await Navigation.PopAsync();
                }
            }
            catch (Exception)
            {
                // Any exception from the lookup or connect path shows the same connection error as
                // a failed status.
                await DisplayAlert(AppResources.titleError, AppResources.msgRFIDReaderConnectionError, 
                    AppResources.btnOk);
            }

            LoadingDialog.IsVisible = false;
            HideProgress();
        }
    }
}
