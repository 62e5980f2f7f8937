/*
 * Shows a read-only detail view of one inventory asset. Each time the page appears it logs an open
 * or resume event, fills its labels from the asset and from data service lookups, hides rows whose
 * value is empty, and shows the optional text rows only when a caption setting exists. A back
 * press and a NAVIGATION_BACK message both lead to HandleExit. HandleExit checks the sibling
 * AssetDetailsEditable tab for unsaved changes before popping the page.
 */
using LorreDor.Data.Enums;
using LorreDor.Lang.Resx;
using LorreDor.Model.DB;
using LorreDor.Model.Enums;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LorreDor.Screens
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AssetDetailsOverview : ContentPage
    {
        /// <summary>
        /// Stays null when the parameterless constructor is used; UpdateAssetInfo then leaves every
        /// label as the XAML defines it.
        /// </summary>
        private InventoryAsset currentAsset = null;
        /// <summary>
        /// OnAppearing runs on every appearance, so this flag separates the first open from later
        /// resumes for analytics.
        /// </summary>
        private bool IsFirstStart = true;
        
        public AssetDetailsOverview()
        {
            InitializeComponent();
        }

        public AssetDetailsOverview(InventoryAsset asset)
        {
            this.currentAsset = asset;
            InitializeComponent();
        }

        /// <summary>
        /// async void, so exceptions from the awaited calls are not observed by the caller; the
        /// labels are rebuilt from currentAsset on each appearance.
        /// </summary>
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

            await UpdateAssetInfo();

            //Subscribe to messages
            MessagingCenter.Unsubscribe<string>(this, TopicEnum.NAVIGATION_BACK.ToString());
            // The Unsubscribe just before keeps a single registration across repeated appearances;
            // without it one message would run HandleExit twice and pop twice.
            MessagingCenter.Subscribe<string>(this, TopicEnum.NAVIGATION_BACK.ToString(), async (message) =>
            {
                await HandleExit();
            });
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Ends the subscription while the page is hidden, so back messages sent while another
            // page is showing do not reach this page.
            MessagingCenter.Unsubscribe<string>(this, TopicEnum.NAVIGATION_BACK.ToString());
        }

        /// <summary>
        /// Parent must be a TabbedPage, or the cast throws; the edit tab is looked up by exact type
        /// among its children.
        /// </summary>
        private async Task HandleExit()
        {
            var editPage = (from x in ((TabbedPage)this.Parent).Children where x.GetType() == typeof(AssetDetailsEditable) select x).FirstOrDefault();
            // With no edit tab, or no pending edits, the page pops at once; DisplayAlert returns
            // true only for the discard button.
            if ((editPage != null) && ((AssetDetailsEditable)editPage).HasUnsavedChanges())
            {
                var exitWithoutSaving = await DisplayAlert(AppResources.titleNotification, AppResources.msgUnsavedChanges, AppResources.btnDiscardChanges, AppResources.btnCancel);
                if (!exitWithoutSaving)
                {
                    return;
                }
            }
            await Navigation.PopAsync();
        }

        /// <summary>
        /// Returning true stops the default back navigation; the override cannot await, so the exit
        /// check is queued on the main thread instead.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await HandleExit();
            });
            return true;
        }

        /// <summary>
        /// Null strings become "" so HideViewWithNoContent can treat missing and empty values
        /// alike.
        /// </summary>
        public async Task UpdateAssetInfo()
        {
            if (currentAsset != null)
            {
                NameValue.Text = (currentAsset.Name ?? "");
                NewNameValue.Text = (currentAsset.NewName ?? "");
                CodeValue.Text = (currentAsset.Code ?? "");
                NewCodeValue.Text = (currentAsset.NewCode ?? "");
                DescriptionValue.Text = (currentAsset.Description ?? "");
                SerialNumberValue.Text = (currentAsset.SerialNumber ?? "");
                AssetCountValue.Text = (currentAsset.AssetCount.HasValue ? currentAsset.AssetCount.ToString() : "");
                InventoryValue.Text = currentAsset.Inventory != default(Guid) ? App.DataService.GetInventoryName(currentAsset.Inventory) : "";
    
                // A null owner name falls back to the owner code with a "*" prefix in red, e.g.
                // code A12 shows "*A12"; the alert is awaited, so the remaining labels fill only
                // after it is closed.
                var ownerText = App.DataService.GetCurrentAssetOwnerName(currentAsset);
                if (ownerText == null)
                {
                    ownerText = "*" + App.DataService.GetCurrentAssetOwnerCode(currentAsset);
                    this.AssetOwnerValue.TextColor = Color.FromHex("#F44336");
                    await DisplayAlert(AppResources.titleNotification, AppResources.msgUnknownAssetOwner, AppResources.btnOk);
                }
                AssetOwnerValue.Text = ownerText;

                ExpectedLocationValue.Text = (currentAsset.ExpectedLocation ?? "");
                ExpectedCostCenterValue.Text = (currentAsset.ExpectedCostCenter ?? "");
                // default(string) is null, so this matches the ?? "" pattern of the other fields.
                StatusCodeValue.Text = (currentAsset.StatusCode != default(string) ? currentAsset.StatusCode : "");
                StatusDescriptionValue.Text = (currentAsset.StatusDescription ?? "");
        
                if (currentAsset.AuditTime != null)
                {
                    // The offset between local time and UTC at the audit time is added, so
                    // AuditTime is assumed to be stored in UTC. For example, on a device at UTC+2,
                    // an audit stored at 08:00 shows as 10:00.
                    var localOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.SpecifyKind(currentAsset.AuditTime.Value, DateTimeKind.Utc));
                    var localAuditTime = currentAsset.AuditTime.Value.AddHours(localOffset.TotalHours);
                    AuditTimeValue.Text = localAuditTime.ToString();
                }
                else
                {
                    AuditTimeValue.Text = "";
                }
                // A null AuditUser leaves the label empty; otherwise the id is resolved to a user
                // name.
                AuditUserValue.Text = (currentAsset.AuditUser != default(Guid?) ? App.DataService.GetAccountUserName(currentAsset.AuditUser.Value) : "");
                ActualLocationValue.Text = (currentAsset.ActualLocation ?? "");
                ActualCostCenterValue.Text = (currentAsset.ActualCostCenter ?? "");
                // The stored int is cast to the enum; any number without a named case shows the
                // unknown-audit text.
                AuditTypeValue.Text = (currentAsset.AuditType != default(int?) ? UserFriendlyAuditType((Model.Enums.AuditType)currentAsset.AuditType.Value) : "");

                // A null IsNew sets no text, so the label keeps whatever it held before.
                if (currentAsset.IsNew != default(bool?))
                {
                    if (currentAsset.IsNew == true)
                    {
                        IsNewValue.Text = AppResources.btnYes;
                    }
                    else
                    {
                        IsNewValue.Text = AppResources.btnNo;
                    }
                }

                OptionalField1Value.Text = (currentAsset.OptionalText1 ?? "");
                OptionalField2Value.Text = (currentAsset.OptionalText2 ?? "");
                OptionalField3Value.Text = (currentAsset.OptionalText3 ?? "");
                OptionalField4Value.Text = (currentAsset.OptionalText4 ?? "");
                OptionalField5Value.Text = (currentAsset.OptionalText5 ?? "");

                // A null Organization leaves the label as it was; a lookup that returns null shows
                // "".
                if (currentAsset.Organization != null)
                {
                    var organization = await App.DataService.GetOrganization(currentAsset.Organization);
                    OrganizationValue.Text = (organization?.Name ?? "");
                }

                // Must run after the labels are filled because it reads their text; e.g. NewCode
                // null gives "" and hides NewCodeWrapper.
                HideViewWithNoContent(NewCodeValue, NewCodeWrapper);
                HideViewWithNoContent(NewNameValue, NewNameWrapper);
                HideViewWithNoContent(AssetOwnerValue, AssetOwnerWrapper);
                HideViewWithNoContent(ExpectedCostCenterValue, ExpectedCostCenterWrapper);
                HideViewWithNoContent(ActualCostCenterValue, ActualCostCenterWrapper);
                HideViewWithNoContent(AssetCountValue, AssetCountWrapper);
                HideViewWithNoContent(StatusCodeValue, StatusCodeWrapper);
                HideViewWithNoContent(StatusDescriptionValue, StatusDescriptionWrapper);
                HideViewWithNoContent(OrganizationValue, OrganizationWrapper);

                // Each row's caption comes from a setting; a row with a configured caption is
                // shown even when the asset's value is empty.
                ShowHideAdditionalField(OptionalField1Wrapper, OptionalField1, SettingKeys.AssetOptionalText1Label);
                ShowHideAdditionalField(OptionalField2Wrapper, OptionalField2, SettingKeys.AssetOptionalText2Label);
                ShowHideAdditionalField(OptionalField3Wrapper, OptionalField3, SettingKeys.AssetOptionalText3Label);
                ShowHideAdditionalField(OptionalField4Wrapper, OptionalField4, SettingKeys.AssetOptionalText4Label);
                ShowHideAdditionalField(OptionalField5Wrapper, OptionalField5, SettingKeys.AssetOptionalText5Label);
            }
        }

        /// <summary>
        /// Uses exact type checks, so a subclass of Label or Entry, or any other view, leaves the
        /// wrapper's visibility unchanged.
        /// </summary>
        private void HideViewWithNoContent(View view, StackLayout wrapper)
        {
            if (view.GetType() == typeof(Label))
            {
                var label = (Label)view;
                if (label.Text == null || label.Text.Length == 0)
                {
                    wrapper.IsVisible = false;
                }
                else
                {
                    wrapper.IsVisible = true;
                }
            }
            else if (view.GetType() == typeof(Entry))
            {
                var entry = (Entry)view;
                if (entry.Text == null || entry.Text.Length == 0)
                {
                    wrapper.IsVisible = false;
                }
                else
                {
                    wrapper.IsVisible = true;
                }
            }
        }

        /// <summary>
        /// A missing setting, or a null or empty value, hides the row; `?.Length &gt; 0` is false
        /// for a null value.
        /// </summary>
        private void ShowHideAdditionalField(View wrapper, Label fieldName, SettingKeys setting)
        {
            var optSetting = App.DataService.GetSetting(setting);
            if (optSetting != null)
            {
                if (optSetting.SettingValue?.Length > 0)
                {
                    fieldName.Text = optSetting.SettingValue;
                    wrapper.IsVisible = true;
                }
                else
                {
                    wrapper.IsVisible = false;
                }
            }
            else
            {
                wrapper.IsVisible = false;
            }
        }

        /// <summary>
        /// Maps the audit type to localized text; the default branch covers every value outside the
        /// three named cases.
        /// </summary>
        public string UserFriendlyAuditType(Model.Enums.AuditType type)
        {
            switch (type)
            {
                case Model.Enums.AuditType.Scanner:
                    return AppResources.lblScannerAudit;
                case Model.Enums.AuditType.Manual:
                    return AppResources.lblManualAudit;
                case Model.Enums.AuditType.RFID:
                    return AppResources.lblRFIDAudit;
                default:
                    return AppResources.lblUnknownAudit;
            }
        }
    }
}
