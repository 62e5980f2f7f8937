/*
 * Runs a page that either creates a cost center or edits one, chosen by the edit flag given to the
 * constructor. Each time the page appears it reports an open or a resume to analytics and fills
 * the fields from the cost center it holds. Saving goes to Add or Edit, which copy field values
 * into that same entity, validate, and hand it to the data service. On success the page is popped
 * first and the resulting code is then published on the MANUAL_COST_CENTER topic; on any failure
 * an alert is shown and the page stays open.
 */
using LorreDor.Data.Enums;
using LorreDor.Lang.Resx;
using LorreDor.Model.DB;
using LorreDor.Model.Enums;
using LorreDor.Model.Messaging;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace LorreDor.Screens
{
    /// <summary>
    /// The twin of AddLocation for cost centers. No permission governs renaming a cost center, so
    /// its new code and new name are always editable and saved without asking.
    /// </summary>
    public partial class AddCostCenter : ContentPage
    {
        /// <summary>
        /// The entity passed in is written to directly by Add and Edit, before validation, so a
        /// rejected save still leaves the typed values on it.
        /// </summary>
        InventoryCostCenter currentCostCenter;
        bool editMode;
        AuditMode Mode;

        /// <summary>
        /// Tells the first appearance, tracked as a page open, from later ones such as returning
        /// from another page, tracked as a resume.
        /// </summary>
        bool IsFirstStart = true;

        public AddCostCenter(InventoryCostCenter costCenter, bool edit, AuditMode mode)
        {
            InitializeComponent();

            currentCostCenter = costCenter;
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

            // Runs on every appearance, so the fields are filled again from the entity each time
            // the page comes back into view.
            UpdateCostCenterInfo();
        }

        public void UpdateCostCenterInfo()
        {
            if (editMode) Title = AppResources.titleEditCostCenter;

            // With no cost center only the title changes and the fields keep what the page
            // defines.
            if (currentCostCenter == null) return;

            CostCenterCodeValue.Text = currentCostCenter.Code;

            if (!editMode)
            {
                CostCenterNewCode.IsVisible = false;
                CostCenterNewCodeValue.IsVisible = false;
                CostCenterNewName.IsVisible = false;
                CostCenterNewNameValue.IsVisible = false;
            }
            else
            {
                // The current name is locked in edit mode; a rename goes through the new-name
                // field instead.
                CostCenterNameValue.IsEnabled = false;
                if (currentCostCenter.Name != null) CostCenterNameValue.Text = currentCostCenter.Name;
                if (currentCostCenter.NewCode != null) CostCenterNewCodeValue.Text = currentCostCenter.NewCode;
                if (currentCostCenter.NewName != null) CostCenterNewNameValue.Text = currentCostCenter.NewName;
            }

            if (currentCostCenter.Description != null) CostCenterDescriptionValue.Text = currentCostCenter.Description;

            // A cost center that is itself new keeps its name editable and has no rename fields.
            if (editMode)
            {
                // A null IsNew counts as false here, so only an entity explicitly marked new gets
                // its name unlocked.
                if (currentCostCenter.IsNew.GetValueOrDefault())
                {
                    CostCenterNameValue.IsEnabled = true;
                    CostCenterNewCodeWrapper.IsVisible = false;
                    CostCenterNewNameWrapper.IsVisible = false;
                }
            }
        }

        /// <summary>
        /// Add or Edit is chosen by the mode fixed at construction, not by anything entered on the
        /// page.
        /// </summary>
        public async void OnSaveCostCenter(object o, EventArgs e)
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
            // The name is copied back only for a new cost center, matching the only case in which
            // its field is enabled.
            if (currentCostCenter.IsNew.GetValueOrDefault())
            {
                currentCostCenter.Name = CostCenterNameValue.Text;
            }

            currentCostCenter.Description = CostCenterDescriptionValue.Text;

            // In DynamicLength mode any length is accepted; an empty new code means no new code.
            bool valid = (Mode == AuditMode.DynamicLength);
            // Example: not in DynamicLength mode and a configured length of 6 gives "ABC123" valid
            // and "ABC12" rejected. An empty or null field passes here, so the Length call below
            // never sees null.
            if (String.IsNullOrEmpty(CostCenterNewCodeValue.Text)) valid = true;

            if (!valid)
            {
                int length = App.DataService.GetCostCenterCodeLength();
                valid = (CostCenterNewCodeValue.Text.Length == length);
            }

            if (!valid)
            {
                await DisplayAlert(AppResources.titleNotification, AppResources.msgNewCodeInvalid, AppResources.btnOk);
                return;
            }

            currentCostCenter.NewCode = CostCenterNewCodeValue.Text;
            // An empty string is stored as null, so "no new code" is always null, and the
            // uniqueness check below is skipped.
            if (currentCostCenter.NewCode != null && currentCostCenter.NewCode.Length == 0) currentCostCenter.NewCode = null;

            bool unique = true;
            // Id.Value throws when the entity has no Id, so any new code can only be checked for
            // an entity that has one.
            if (currentCostCenter.NewCode != null) unique = App.DataService.IsNewCostCenterCodeUnique(currentCostCenter.NewCode, currentCostCenter.Id.Value);

            if (!unique)
            {
                await DisplayAlert(AppResources.titleNotification, AppResources.msgNewCostCenterCodeNotUnique, AppResources.btnOk);
                return;
            }

            currentCostCenter.NewName = CostCenterNewNameValue.Text;
            SaveStatus status = App.DataService.SaveNewCostCenter(currentCostCenter, false);

            if (status == SaveStatus.Success)
            {
                // Example: Code "100" with NewCode "200" publishes "200"; with no new code it
                // publishes "100".
                await Navigation.PopAsync();

                ManualInputMessage message = new ManualInputMessage(currentCostCenter.NewCode != null ? currentCostCenter.NewCode : currentCostCenter.Code, null);
                MessagingCenter.Send(App.Instance, TopicEnum.MANUAL_COST_CENTER.ToString(), message);
            }
            else
            {
                await DisplayAlert(AppResources.titleError, AppResources.msgErrorSavingEntity, AppResources.btnCancel);
            }
        }

        private async Task Add()
        {
            // Only the name is required; the description may be empty.
            currentCostCenter.Name = CostCenterNameValue.Text;
            currentCostCenter.Description = CostCenterDescriptionValue.Text;

            if (String.IsNullOrEmpty(currentCostCenter.Name))
            {
                await DisplayAlert(AppResources.titleNotification, AppResources.msgCostCenterNameMustBeInserted, AppResources.btnOk);
                return;
            }

            SaveStatus status = App.DataService.SaveNewCostCenter(currentCostCenter, true);

            if (status == SaveStatus.Success)
            {
                await Navigation.PopAsync();

                ManualInputMessage message = new ManualInputMessage(currentCostCenter.Code, null);
                MessagingCenter.Send(App.Instance, TopicEnum.MANUAL_COST_CENTER.ToString(), message);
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
