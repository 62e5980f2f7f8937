/*
 * Shows inventory counters read from App.DataService, opens a report when a counter is tapped, and
 * launches an inventory page from InventoryButton. Each time the page appears it records an
 * analytics event and checks the user session; if there is no session it logs out, otherwise it
 * reloads every counter through RefreshDashboard. The inventory page is kept in a field between
 * refreshes and is rebuilt only when the RFID setting no longer matches its type. Logging out
 * needs a device id, taken from the stored setting or, if that is absent, from the device.
 */
using System;
using System.Threading.Tasks;
using LorreDor.Data.Enums;
using LorreDor.Model.DB;
using LorreDor.Model.ListView;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using LorreDor.Helpers;


namespace LorreDor.Screens
{
    public partial class Dashboard
    {
        /// <summary>
        /// Set only by the constructor that takes a username; with the parameterless constructor it
        /// stays null and CurrentUserValue is never written.
        /// </summary>
        private string currentUsername;
        /// <summary>
        /// Cached across refreshes so the same instance is reopened; set to null when there is no
        /// current inventory.
        /// </summary>
        private ContentPage inventoryPage;
        /// <summary>
        /// Tells the first appearance (tracked as a page open) apart from later ones (tracked as a
        /// resume).
        /// </summary>
        private bool IsFirstStart = true;

        /// <summary>
        /// This constructor attaches no tap handlers, so the counters do not open reports.
        /// </summary>
        public Dashboard()
        {
            InitializeComponent();
        }

        public Dashboard(string username)
        {
            currentUsername = username;

            InitializeComponent();

            // Every counter label gets a tap command that pushes a Report for its ReportType; the
            // Task returned by OpenReport is not awaited inside the command.
            TotalAssetsValue.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { OpenReport(ReportType.AllAssets); })
            });

            AuditedAssetsValue.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { OpenReport(ReportType.AuditedAssets); })
            });

            TotalLocationsValue.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { OpenReport(ReportType.AllLocations); })
            });

            VisitedLocationsValue.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { OpenReport(ReportType.VisitedLocations); })
            });

            RemainingLocationsValue.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { OpenReport(ReportType.RemainingLocations); })
            });

            AddedAssetsValue.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { OpenReport(ReportType.AddedAssets); })
            });

            MovedAssetsValue.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { OpenReport(ReportType.MovedAssets); })
            });

            WrittenOffAssetsValue.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { OpenReport(ReportType.WriteOffAssets); })
            });
        }


        /// <summary>
        /// Returning true marks the back press as handled, so the page is not popped.
        /// </summary>
        protected override bool OnBackButtonPressed() => true;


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

            // The session is checked on every appearance; without one the user is alerted, logged
            // out, and the refresh is skipped by the return.
            if (App.DataService.CheckUserSession() == null)
            {
                await DisplayAlert(Lang.Resx.AppResources.titleNotification,
                    Lang.Resx.AppResources.msgUserSessionExpired, Lang.Resx.AppResources.btnOk);
                await LogOut();
                return;
            }

            RefreshDashboard();
        }

        /// <summary>
        /// The button is disabled first and enabled again only when a current inventory exists.
        /// Each counter is computed on a thread-pool task and awaited in turn, so the queries run
        /// one after another and the labels are set after each await.
        /// </summary>
        public async void RefreshDashboard()
        {
            InventoryButton.IsEnabled = false;

            TotalAssetsValue.Text = await Task.Run(() => App.DataService.GetNumberOfTotalAssets().ToString());
            AuditedAssetsValue.Text = await Task.Run(() => App.DataService.GetNumberOfAuditedAssets().ToString());
            TotalLocationsValue.Text = await Task.Run(() => App.DataService.GetNumberOfTotalLocations().ToString());
            VisitedLocationsValue.Text = await Task.Run(() => App.DataService.GetNumberOfVisitedLocations().ToString());
            RemainingLocationsValue.Text = await Task.Run(() => App.DataService.GetNumberOfRemainingLocations().ToString());
            AddedAssetsValue.Text = await Task.Run(() => App.DataService.GetNumberOfAddedAssets().ToString());
            MovedAssetsValue.Text = await Task.Run(() => App.DataService.GetNumberOfMovedAssets().ToString());
            WrittenOffAssetsValue.Text = await Task.Run(() => App.DataService.GetNumberOfWrittenOffAssets().ToString());

            // Unlike the counters, this lookup runs on the calling thread.
            var curInv = App.DataService.GetCurrentInventory();
            if (curInv == null)
            {
                InventoryButton.IsEnabled = false;
                inventoryPage = null;
            }
            else
            {
                InventoryButton.IsEnabled = true;

                // A null description is shown as an empty name.
                InventoryName.Text = curInv.Description != null ? curInv.Description : "";

                var useRfid = App.DataService.IsRFIDEnabled();
                // The page is built only when none is cached or its type no longer matches the
                // RFID setting. For example, a cached Inventory with RFID now enabled is replaced
                // by an InventoryRfid. When the type already matches, the cached page, with the
                // inventory it was built with, and the button text are kept.
                if (inventoryPage == null)
                {
                    if (useRfid)
                    {
                        inventoryPage = new InventoryRfid(curInv);
                        InventoryButton.Text = Lang.Resx.AppResources.btnStartRFIDInventory;
                    }
                    else
                    {
                        inventoryPage = new Inventory(curInv);
                        InventoryButton.Text = Lang.Resx.AppResources.btnStartInventory;
                    }
                }
                else if (useRfid && inventoryPage.GetType() != typeof(InventoryRfid))
                {
                    inventoryPage = new InventoryRfid(curInv);
                    InventoryButton.Text = Lang.Resx.AppResources.btnStartRFIDInventory;
                }
                else if (!useRfid && inventoryPage.GetType() != typeof(Inventory))
                {
                    inventoryPage = new Inventory(curInv);
                    InventoryButton.Text = Lang.Resx.AppResources.btnStartInventory;
                }
            }

            if (currentUsername != null)
                CurrentUserValue.Text = currentUsername;

            await ShowDefaultOrg();
        }

        /// <summary>
        /// Hides the whole organization row when no default organization is returned, and clears
        /// its text.
        /// </summary>
        private async Task ShowDefaultOrg()
        {
            Organization org = await App.DataService.GetDefaultDeviceOrganization();
            if (org != null)
            {
                DefaultOrganization.Text = new OrganizationListItem(org).DisplayText;
                DefaultOrgStack.IsVisible = true;
            }
            else
            {
                DefaultOrganization.Text = "";
                DefaultOrgStack.IsVisible = false;
            }
        }
        /// <summary>
        /// The button is disabled so repeated taps cannot push the page twice. It is enabled again
        /// by RefreshDashboard when the dashboard reappears and a current inventory exists. Reopen
        /// is called on whichever of the two page types is cached before it is pushed.
        /// </summary>
        public async void OnStartInventory(object o, EventArgs e)
        {
            if (inventoryPage != null)
            {
                InventoryButton.IsEnabled = false;

                if (inventoryPage is Inventory inv)
                    await inv.Reopen();

                if (inventoryPage is InventoryRfid invRfid)
                    await invRfid.Reopen();

                await Navigation.PushAsync(inventoryPage);
            }
            else
            {
                // Reached when the last refresh found no current inventory.
                await DisplayAlert(Lang.Resx.AppResources.titleError,
                    Lang.Resx.AppResources.msgNoInventory, Lang.Resx.AppResources.btnOk);
            }
        }

        public async void OnOpenSettings(object o, EventArgs e)
        {
            var settings = new SettingsTabbed();
            await Navigation.PushAsync(settings);
        }

        public async void OnLogout(object o, EventArgs e)
        {
            // Logout happens only when the user answers yes.
            if (await DisplayAlert(Lang.Resx.AppResources.titleNotification,
                Lang.Resx.AppResources.titleConfirmLogout,
                Lang.Resx.AppResources.btnYes, Lang.Resx.AppResources.btnNo))
                await LogOut();
        }

        public async Task LogOut()
        {
            // The stored setting is preferred; the device's own id is used when the setting is
            // missing or its value is null.
            var deviceId = App.DataService.GetSetting(SettingKeys.DeviceId)?.SettingValue;
            if (deviceId == null)
                deviceId = App.Helper.DeviceInfo.GetDeviceId();
            // The device logout is awaited before navigating to login.
            await App.DataService.LogoutDevice(deviceId);
            App.Instance.NavigateToLogin();
        }

        public async void OnSync(object o, EventArgs e)
        {
            var curInv = App.DataService.GetCurrentInventory();
            // The current inventory is passed as read here and may be null.
            await Navigation.PushAsync(new SyncV2(curInv, false, false, false));
        }

        public Task OpenReport(ReportType type)
        {
            // Returns the navigation task so callers may await the push.
            return Navigation.PushAsync(new Report(type));
        }
    }
}
