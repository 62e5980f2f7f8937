/*
 * Lets the user enter a new inventory location or edit an existing one, working on a single
 * InventoryLocation handed in through the constructor. Each time the page appears, it records an
 * analytics event and fills the form from that object. Fields are hidden or locked according to
 * add or edit mode, the rename permission and the location's IsNew flag. Saving dispatches to Add
 * or Edit, which copy form values back onto the same object, validate them and persist through
 * SaveNewLocation. On success the page is popped and the resulting location code is published on
 * the MANUAL_LOCATION topic.
 */
using LorreDor.Data.Enums;
using LorreDor.Lang.Resx;
using LorreDor.Model.DB;
using LorreDor.Model.Enums;
using LorreDor.Model.Messaging;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LorreDor.Screens
{
    public partial class AddLocation : ContentPage
    {
        /// <summary>
        /// Mutated in place by Add and Edit and passed to SaveNewLocation; null when the
        /// parameterless constructor was used.
        /// </summary>
        InventoryLocation currentLocation;
        bool editMode;
        AuditMode Mode;

        /// <summary>
        /// Distinguishes the first appearance, tracked as a page open, from later returns to the
        /// page, tracked as resumes.
        /// </summary>
        bool IsFirstStart = true;

        /// <summary>
        /// Leaves currentLocation null, so UpdateLocationInfo stops after the title step and the
        /// form stays empty.
        /// </summary>
        public AddLocation()
        {
            InitializeComponent();
        }

        public AddLocation(InventoryLocation location, bool edit, AuditMode mode)
        {
            InitializeComponent();

            currentLocation = location;
            editMode = edit;
            Mode = mode;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            if (IsFirstStart)
            {
                await App.Analytics.TrackPageOpen(this.GetType().Name);
                IsFirstStart = false;
            }
            else
            {
                await App.Analytics.TrackPageResume(this.GetType().Name);
            }

            // Runs on every appearance, so the form is refilled from currentLocation each time and
            // typed text that was never saved is replaced.
            UpdateLocationInfo();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        public void UpdateLocationInfo()
        {
            // Set before the null check so the edit title appears even without a location.
            if (editMode) Title = AppResources.titleEditLocation;

            if (currentLocation == null) return;

            LocationCodeValue.Text = currentLocation.Code;

            // In add mode only code, name and description apply, so every new-code and new-name
            // control is hidden.
            if (!editMode)
            {
                LocationNewCode.IsVisible = false;
                LocationNewCodeValue.IsVisible = false;
                LocationNewName.IsVisible = false;
                LocationNewNameValue.IsVisible = false;
            }
            else
            {
                // The current name is read-only when editing; the IsNew block at the end
                // re-enables it.
                LocationNameValue.IsEnabled = false;
                if (currentLocation.Name != null) LocationNameValue.Text = currentLocation.Name;

                Permission newCodePermission = App.DataService.IsAllowRenameLocation();
                switch (newCodePermission)
                {
                    case Data.Enums.Permission.Missing:
                    case Data.Enums.Permission.No:
                        LocationNewCodeWrapper.IsVisible = false;
                        break;
                    default:
                        if (currentLocation.NewCode != null) LocationNewCodeValue.Text = currentLocation.NewCode;
                        break;
                }

                // The same permission query drives the new-name field, which is disabled rather
                // than hidden when renaming is Missing or No.
                Permission newNamePermission = App.DataService.IsAllowRenameLocation();
                switch (newNamePermission)
                {
                    case Data.Enums.Permission.Missing:
                    case Data.Enums.Permission.No:
                        LocationNewNameValue.IsEnabled = false;
                        break;
                }

                if (currentLocation.NewName != null)
                {
                    LocationNewNameValue.Text = currentLocation.NewName;
                }
            }

            if (currentLocation.Description != null) LocationDescriptionValue.Text = currentLocation.Description;

            if (editMode)
            {
                // Runs after the permission switches, so for locations flagged IsNew it overrides
                // them: the name becomes editable and both rename wrappers are hidden.
                if (currentLocation.IsNew.GetValueOrDefault())
                {
                    LocationNameValue.IsEnabled = true;
                    LocationNewCodeWrapper.IsVisible = false;
                    LocationNewNameWrapper.IsVisible = false;
                }
            }
        }

        public async void OnSaveLocation(object o, EventArgs e)
        {
            if (!editMode)
            {
                await Add();
            }
            else
            {
                await Edit();
            }
        }

        private async Task Edit()
        {
            bool renameRequested = false;

            if (currentLocation.IsNew.GetValueOrDefault())
            {
                currentLocation.Name = LocationNameValue.Text;
            }

            // A rename counts as requested only when the text is non-empty and differs from the
            // stored NewName; with stored "Hall" and typed "Hall" no prompt occurs and saving goes
            // ahead.
            if (currentLocation.NewName != LocationNewNameValue.Text && 
                LocationNewNameValue.Text != null && 
                LocationNewNameValue.Text.Length > 0)
            {
                renameRequested = true;
            }

            // Description, and Name for IsNew locations, are already written to currentLocation
            // before any check below can return.
            currentLocation.Description = LocationDescriptionValue.Text;

            // The new code passes when the audit mode is DynamicLength or the field is empty;
            // otherwise its length must equal the configured code length, so with a length of 6
            // "A12345" passes and "A123" fails.
            bool valid = (Mode == AuditMode.DynamicLength);
            if (String.IsNullOrEmpty(LocationNewCodeValue.Text)) valid = true;

            if (!valid)
            {
                int length = App.DataService.GetLocationCodeLength();
                valid = (LocationNewCodeValue.Text.Length == length);
            }

            if (!valid)
            {
                await DisplayAlert(AppResources.titleNotification, AppResources.msgNewCodeInvalid, AppResources.btnOk);
                return;
            }

            currentLocation.NewCode = LocationNewCodeValue.Text;
            // An empty new code becomes null, which skips the uniqueness check and makes the
            // published message carry the original Code.
            if (currentLocation.NewCode != null && currentLocation.NewCode.Length == 0) currentLocation.NewCode = null;

            bool unique = true;
            if (currentLocation.NewCode != null) unique = App.DataService.IsNewLocationCodeUnique(currentLocation.NewCode, currentLocation.Id.Value);

            if (!unique)
            {
                await DisplayAlert(AppResources.titleNotification, AppResources.msgNewLocationCodeNotUnique, AppResources.btnOk);
                return;
            }

            bool renameAllowed = false;

            if (renameRequested)
            {
                Permission value = App.DataService.IsAllowRenameLocation();
                // A Missing or No permission leaves renameAllowed false, so Edit returns without
                // saving and without a message.
                switch (value)
                {
                    case Data.Enums.Permission.Ask:
                        renameAllowed = await DisplayAlert(AppResources.titleNotification, string.Format(AppResources.msgRenameLocation, currentLocation.Name,  App.Helper.SafeString(LocationNewNameValue.Text)), AppResources.btnOk, AppResources.btnCancel);
                        break;
                    case Data.Enums.Permission.Yes:
                        renameAllowed = true;
                        break;
                }
            }
            else
            {
                renameAllowed = true;
            }
           
            if (!renameAllowed)
            {
                return;
            }

            currentLocation.NewName = LocationNewNameValue.Text;
            SaveStatus status = App.DataService.SaveNewLocation(currentLocation, false);

            if (status == SaveStatus.Success)
            {
                await Navigation.PopAsync();

                // Published after the page is popped, carrying the new code when one was set and
                // the original code otherwise.
                ManualInputMessage message = new ManualInputMessage(currentLocation.NewCode != null ? currentLocation.NewCode : currentLocation.Code, null);
                MessagingCenter.Send(App.Instance, TopicEnum.MANUAL_LOCATION.ToString(), message);
            }
            else
            {
                await DisplayAlert(AppResources.titleError, AppResources.msgErrorSavingEntity, AppResources.btnCancel);
            }
        }

        /// <summary>
        /// The second argument to SaveNewLocation is true here and false in Edit, and only this
        /// path reports a duplicate separately.
        /// </summary>
        private async Task Add()
        {
            // A null or empty name is rejected.
            currentLocation.Name = LocationNameValue.Text;
            currentLocation.Description = LocationDescriptionValue.Text;

            if (String.IsNullOrEmpty(currentLocation.Name))
            {
                await DisplayAlert(AppResources.titleNotification, AppResources.msgLocationNameMustBeInserted, AppResources.btnOk);
                return;
            }

            SaveStatus status = App.DataService.SaveNewLocation(currentLocation, true);

            if (status == SaveStatus.Success)
            {
                await Navigation.PopAsync();

                ManualInputMessage message = new ManualInputMessage(currentLocation.Code, null);
                MessagingCenter.Send(App.Instance, TopicEnum.MANUAL_LOCATION.ToString(), message);
            }
            else if (status == SaveStatus.DuplicateFound)
            {
                await DisplayAlert(AppResources.titleError, AppResources.msgDuplicateFoundForNewEntity, AppResources.btnCancel);
            }
            else
            {
                await DisplayAlert(AppResources.titleError, AppResources.msgErrorSavingEntity, AppResources.btnCancel);
            }
        }
    }
}
