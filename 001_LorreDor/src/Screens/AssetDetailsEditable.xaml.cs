/*
 * Screen for editing an inventory asset, either one being added or an existing one being audited.
 * The constructor stores the asset and mode and wires the tap and text-change handlers.
 * OnAppearing subscribes to MessagingCenter topics for back navigation and for the owner and
 * organization pickers, fills the fields from the asset once, then hides fields for add or edit
 * mode. The pickers pushed by ChangeAssetOwner and ChangeOrganization send the chosen code back on
 * those topics, and IsInModal keeps the subscriptions alive while a picker covers the page.
 * OnSaveDetails checks each field against data-service rules and writes it into CurrentAsset. When
 * every check passes it saves, pops the page and broadcasts the result; otherwise it shows a
 * message and restores a JSON copy of the asset. The hardware back button and the NAVIGATION_BACK
 * topic both go through HandleExit, which asks before discarding unsaved changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorreDor.Data.Enums;
using LorreDor.Lang.Resx;
using LorreDor.Model.DB;
using LorreDor.Model.Enums;
using LorreDor.Model.Messaging;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace LorreDor.Screens
{
    public partial class AssetDetailsEditable : ContentPage
    {
        /// <summary>
        /// Passed to the logger as the source name when parsing the asset count fails in
        /// OnSaveDetails.
        /// </summary>
        public static string TAG = "AssetDetailsEditable";

        /// <summary>
        /// Separates the first appearance from later ones for analytics only; filling the fields is
        /// governed by FirstStart instead.
        /// </summary>
        private bool IsFirstStart = true;
        /// <summary>
        /// Receives each field's value as OnSaveDetails runs, and is replaced by the backup copy
        /// when a save attempt is rejected.
        /// </summary>
        private InventoryAsset CurrentAsset = null;
        /// <summary>
        /// True from the moment a picker is pushed until its result arrives, so the OnDisappearing
        /// caused by the push keeps the picker subscriptions.
        /// </summary>
        private bool IsInModal;
        /// <summary>
        /// True for an existing asset; it decides the owner text handler, which fields are hidden,
        /// whether the new asset code is checked, and whether AuditTime is stamped.
        /// </summary>
        private bool Edit;
        /// <summary>
        /// Set only by the asset constructor; while true, HasUnsavedChanges reports nothing changed
        /// and OnAppearing still has to fill the fields.
        /// </summary>
        private bool FirstStart;
        /// <summary>
        /// DynamicLength relaxes the length checks on a new asset's code, when that code is
        /// non-blank, and on the owner code.
        /// </summary>
        private AuditMode Mode;

        public AssetDetailsEditable()
        {
            InitializeComponent();
        }

        /**
         * @param asset to update
         * @param isNew should be true if the asset to be added is new
         */
        public AssetDetailsEditable(InventoryAsset asset, bool isNew, AuditMode mode)
        {
            InitializeComponent();

            // Make Name editable
            TapGestureRecognizer NameTapGestureRecognizer = new TapGestureRecognizer();
            // Tapping either the name label or its value copies the current name into the new-name
            // entry as a starting point for editing.
            NameTapGestureRecognizer.Tapped += (s, e) => {
                NewNameValue.Text = NameValue.Text;
            };
            Name.GestureRecognizers.Add(NameTapGestureRecognizer);
            NameValue.GestureRecognizers.Add(NameTapGestureRecognizer);

            CurrentAsset = asset;
            Mode = mode;
            Edit = !isNew;

            // The owner lookup is only wired in edit mode, so in add mode typing an owner code
            // never shows the resolved name.
            if (Edit)
            {
                // To handle AssetOwner
                NewAssetOwnerValue.TextChanged += (s, e) => {
                    UpdateAssetOwnerName();
                };
            }

            // To handle Organization
            NewOrganizationValue.TextChanged += async (s, e) => {
                await UpdateOrganizationName();
            };

            // Count on a string counts its characters, so an empty code is treated like a missing
            // one and the code entry is unlocked.
            if (isNew && 
                (asset.Code == null || asset.Code.Count() == 0))
            {
                CodeValue.IsEnabled = true;
            }

            FirstStart = true;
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

            // Add subscriber for navigation back
            MessagingCenter.Unsubscribe<string>(this, TopicEnum.NAVIGATION_BACK.ToString());
            MessagingCenter.Subscribe<string>(this, TopicEnum.NAVIGATION_BACK.ToString(), async (arg) =>
            {
                await HandleExit();
            });

            // Add subscriber for select asset owner dialog
            MessagingCenter.Unsubscribe<string>(this, TopicEnum.SELECT_ASSET_OWNER.ToString());
            // IsInModal is cleared here so the next OnDisappearing removes these subscriptions as
            // usual; setting the text fires the TextChanged handler that shows the resolved name.
            MessagingCenter.Subscribe<string>(this, TopicEnum.SELECT_ASSET_OWNER.ToString(), (arg) =>
            {
                IsInModal = false;
                NewAssetOwnerValue.Text = arg;
            });

            // Add subscriber for select organization dialog
            MessagingCenter.Unsubscribe<string>(this, TopicEnum.SELECT_ORGANIZATION.ToString());
            MessagingCenter.Subscribe<string>(this, TopicEnum.SELECT_ORGANIZATION.ToString(), (arg) =>
            {
                IsInModal = false;
                NewOrganizationValue.Text = arg;
            });

            // Fields are filled from the asset only on the first appearance, so coming back from a
            // selection dialog does not overwrite what the user has typed. The fields are hidden
            // after that, as filling them shows the owner and organization fields.
            if (FirstStart)
            {
                // Cleared before the await, so any HasUnsavedChanges call from here on compares
                // the fields with the asset.
                FirstStart = false;

                await UpdateAssetInfo();
            }

            // Runs on every appearance and after UpdateAssetInfo, so its hiding overrides the
            // owner and organization visibility that UpdateAssetInfo sets.
            if (Edit)
            {
                HideAndUpdateFieldsForEdit();
            }
            else
            {
                HideAndUpdateFieldsForAdd();
            }
        }

        /// <summary>
        /// Looks the typed code up among asset owners; a found owner shows its name under the
        /// entry, while an empty or unknown code hides that label.
        /// </summary>
        private void UpdateAssetOwnerName()
        {
            AssetOwner assetOwner = App.DataService.GetAssetOwner(NewAssetOwnerValue.Text);
            if (assetOwner != null)
            {
                NewAssetOwnerParsed.IsVisible = true;
                NewAssetOwnerParsed.Text = assetOwner.Name;
            }
            else
            {
                NewAssetOwnerParsed.IsVisible = false;
            }
        }

        /// <summary>
        /// Same as the owner lookup but asynchronous: the organization name is shown only when the
        /// typed code resolves.
        /// </summary>
        private async Task UpdateOrganizationName()
        {
            Organization org = await App.DataService.GetOrganizationForCode(NewOrganizationValue.Text);
            if (org != null)
            {
                NewOrganizationParsed.IsVisible = true;
                NewOrganizationParsed.Text = org.Name;
            }
            else
            {
                NewOrganizationParsed.IsVisible = false;
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // The back subscription is always dropped, so a NAVIGATION_BACK message sent while
            // another page is on top does not run this page's HandleExit.
            MessagingCenter.Unsubscribe<string>(this, TopicEnum.NAVIGATION_BACK.ToString());

            // Don't unsubscribe if open for select asset owner or organization dialog
            if (IsInModal == false)
            {
                MessagingCenter.Unsubscribe<string>(this, TopicEnum.SELECT_ASSET_OWNER.ToString());
                MessagingCenter.Unsubscribe<string>(this, TopicEnum.SELECT_ORGANIZATION.ToString());
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // The dialog in HandleExit has to be awaited, but this override must return at once,
            // so the work is queued on the main thread.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await HandleExit();
            });

            // Returning true stops the platform's own back navigation; HandleExit pops the page
            // itself when the user allows it.
            return true;
        }

        private async Task HandleExit()
        {
            if (HasUnsavedChanges())
            {
                // DisplayAlert returns true for the accept button, which here is the discard
                // choice; choosing cancel leaves the page open.
                if (!await DisplayAlert(AppResources.titleNotification, AppResources.msgUnsavedChanges, AppResources.btnDiscardChanges, AppResources.btnCancel))
                {
                    return;
                }
            }

            await Navigation.PopAsync();
        }

        /// <summary>
        /// Returns true at the first of eight fields whose text differs from the asset's stored
        /// value, checked in the order below. Example: a stored AssetCount of 5 becomes "5" and
        /// matches an entry holding "5", while a null count becomes null and matches an empty
        /// entry.
        /// </summary>
        public bool HasUnsavedChanges()
        {
            // A tab never shown was never filled from the asset, so nothing in it was changed
            if (FirstStart)
            {
                return false;
            }
            // Compare each field against previous data to decide if they have unsaved changes
            if (!DoStringsMatch(NewCodeValue.Text, CurrentAsset.NewCode))
            {
                return true;
            }
            if (!DoStringsMatch(NewNameValue.Text, CurrentAsset.NewName))
            {
                return true;
            }
            if (WriteOffValue.IsChecked != CurrentAsset.WriteOff)
            {
                return true;
            }
            if (!DoStringsMatch(AuditCommentValue.Text, CurrentAsset.AuditComment))
            {
                return true;
            }
            if (!DoStringsMatch(NewAssetOwnerValue.Text, CurrentAsset.NewAssetOwner))
            {
                return true;
            }
            if (!DoStringsMatch(DescriptionValue.Text, CurrentAsset.Description))
            {
                return true;
            }
            if (!DoStringsMatch(SerialNumberValue.Text, CurrentAsset.SerialNumber))
            {
                return true;
            }
            if (!DoStringsMatch(AssetCountValue.Text, CurrentAsset.AssetCount?.ToString()))
            {
                return true;
            }
            return false;
        }

        // Check null cases
        private bool DoStringsMatch(string a, string b)
        {
            if (a == null && b != null)
            {
                return b.Length == 0;
            }
            if (b == null && a != null)
            {
                return a.Length == 0;
            }
            return a == b;
        }

        /// <summary>
        /// Add mode hides the audit-only fields and relabels the new-name field as the plain asset
        /// name, since OnSaveDetails stores that entry in Name for a new asset without a name.
        /// </summary>
        public void HideAndUpdateFieldsForAdd()
        {
            SerialNumberWrapper.IsVisible = false;
            NameWrapper.IsVisible = false;
            NewCodeWrapper.IsVisible = false;
            AuditCommentWrapper.IsVisible = false;
            WriteOffWrapper.IsVisible = false;
            AssetCountWrapper.IsVisible = false;

            NewName.Text = AppResources.lblAssetName;
        }

        public void HideAndUpdateFieldsForEdit()
        {
            // Only an existing asset loses the organization field; a new asset keeps it even when
            // edited.
            if (CurrentAsset.IsNew == false)
            {
                NewOrganizationWrapper.IsVisible = false;
            }
        }

        public async Task UpdateAssetInfo()
        {
            if (CurrentAsset != null)
            {
                // Null values are shown as empty strings, which DoStringsMatch treats as unchanged
                // when HasUnsavedChanges compares them with the asset.
                CodeValue.Text = CurrentAsset.Code != null ? CurrentAsset.Code : "";
                NameValue.Text = CurrentAsset.Name != null ? CurrentAsset.Name : "";
                DescriptionValue.Text = CurrentAsset.Description != null ? CurrentAsset.Description : "";
                SerialNumberValue.Text = CurrentAsset.SerialNumber != null ? CurrentAsset.SerialNumber : "";

                NewAssetOwnerValue.Text = CurrentAsset.NewAssetOwner != null ? CurrentAsset.NewAssetOwner : "";
                NewNameValue.Text = CurrentAsset.NewName != null ? CurrentAsset.NewName : "";
                NewCodeValue.Text = CurrentAsset.NewCode != null ? CurrentAsset.NewCode : "";
                AuditCommentValue.Text = CurrentAsset.AuditComment != null ? CurrentAsset.AuditComment : "";
                WriteOffValue.IsChecked = CurrentAsset.WriteOff;
                AssetCountValue.Text = CurrentAsset.AssetCount.HasValue ? CurrentAsset.AssetCount.ToString() : "";

                // Each picker row is shown only when the database holds at least one owner or
                // organization.
                if (App.DataService.GetNumberOfAssetOwners() < 1)
                {
                    NewAssetOwnerWrapper.IsVisible = false;
                }
                else
                {
                    NewAssetOwnerWrapper.IsVisible = true;
                }

                if (App.DataService.GetNumberOfOrganizations() < 1)
                {
                    NewOrganizationWrapper.IsVisible = false;
                }
                else
                {
                    NewOrganizationWrapper.IsVisible = true;
                }

                Organization org = null;
                if (CurrentAsset.Organization.HasValue)
                {
                    org = await App.DataService.GetOrganization(CurrentAsset.Organization);
                }
                // Left null when the asset has no organization or the lookup finds none; a null
                // text is later skipped by the organization step of OnSaveDetails.
                NewOrganizationValue.Text = org?.Code;
            }

            // Checked even when no asset is set. A missing setting only shows an error and leaves
            // both entries enabled, while Permission.No locks both the new code and the new name.
            Permission newCodeAllowed = App.DataService.IsAllowChangeAssetCode();
            if (newCodeAllowed == Permission.Missing)
            {
                await DisplayAlert(AppResources.titleError, AppResources.msgMissingSetting, AppResources.btnOk);
            }
            if (newCodeAllowed == Permission.No)
            {
                NewCodeValue.IsEnabled = false;
                NewNameValue.IsEnabled = false;
            }
        }

        public async void ChangeAssetOwner(object o, EventArgs e)
        {
            // Set before the push so the OnDisappearing raised by that push keeps the owner
            // subscription that will receive the picker's answer.
            IsInModal = true;
            await Navigation.PushAsync(new EntitySelectDialog(TopicEnum.SELECT_ASSET_OWNER));
        }

        public async void ChangeOrganization(object o, EventArgs e)
        {
            // Same as for the owner picker, for the organization topic.
            IsInModal = true;
            await Navigation.PushAsync(new EntitySelectDialog(TopicEnum.SELECT_ORGANIZATION));
        }

        public async void OnSaveDetails(object o, EventArgs e)
        {
            // Every check runs even after an earlier one fails, and each failure overwrites
            // notification, so the message shown belongs to the last failing check that sets one.
            bool valid = true;

            // Make a backup of the current asset in case that the update fails
            InventoryAsset originalAsset = JsonConvert.DeserializeObject<InventoryAsset>(JsonConvert.SerializeObject(CurrentAsset));
            string notification = AppResources.msgAssetDetailsInvalid;
            string organizationCode = null;
            IEnumerable<InventoryAssetImage> images = null;

            if (DescriptionValue != null && DescriptionValue.Text != null)
            {
                CurrentAsset.Description = DescriptionValue.Text;
            }

            if (SerialNumberValue != null && SerialNumberValue.Text != null)
            {
                CurrentAsset.SerialNumber = SerialNumberValue.Text;
            }

            if (Edit == false)
            {
                // The length check is skipped only for DynamicLength mode with a non-blank code.
                // Example: with a required length of 8, "1234567" gives 7 and fails; a null entry
                // gives a null count, which never equals an int, so it fails too.
                if (!(Mode == AuditMode.DynamicLength && !string.IsNullOrEmpty(CodeValue.Text?.Trim())))
                {
                    int codeLength = App.DataService.GetAssetCodeLength();
                    int? currentCodeLength = CodeValue.Text?.Count();

                    if (codeLength != currentCodeLength)
                    {
                        notification = AppResources.msgAssetCodeLengthInvalid;
                        valid = false;
                    }
                }

                if (valid)
                {
                    // The code must not already exist under the organization code typed on this
                    // page; only after this check is it written to the asset.
                    if (App.DataService.GetInventoryAssetForCode(CodeValue.Text, NewOrganizationValue.Text) != null)
                    {
                        valid = false;
                        notification = AppResources.msgNewAssetCodeNotUnique;
                    }
                    else
                    {
                        CurrentAsset.Code = CodeValue.Text;
                    }
                }
            }

            // An empty entry clears the owner; otherwise, outside DynamicLength mode, the length
            // must match exactly, and the code must name a known owner.
            if (NewAssetOwnerValue != null && NewAssetOwnerValue.Text != null)
            {
                int assetOwnerCodeLength = App.DataService.GetAssetOwnerCodeLength();

                // If the value has been cleared
                if (NewAssetOwnerValue.Text.Length == 0)
                {
                    CurrentAsset.NewAssetOwner = null;
                }
                else if (Mode != AuditMode.DynamicLength && NewAssetOwnerValue.Text.Length != assetOwnerCodeLength)
                {
                    notification = string.Format(AppResources.msgInvalidAssetOwnerCodeLength, assetOwnerCodeLength.ToString());
                    valid = false;
                }
                else
                {
                    if (App.DataService.GetAssetOwner(NewAssetOwnerValue.Text) != null)
                    {
                        CurrentAsset.NewAssetOwner = NewAssetOwnerValue.Text;
                    }
                    else
                    {
                        notification = AppResources.msgUnknownAssetOwner;
                        valid = false;
                    }
                }
            }

            if (NewOrganizationValue != null && NewOrganizationValue.Text != null)
            {
                // An unknown organization code fails the save, while a null entry skips this step
                // and leaves the asset's organization as it was.
                Organization organization = await App.DataService.GetOrganizationForCode(NewOrganizationValue.Text);

                if (organization != null)
                {
                    // The images are found under the asset's organization before it changes; they
                    // take the new code once the asset is saved.
                    images = await App.DataService.GetImagesForAsset(CurrentAsset);

                    CurrentAsset.Organization = organization.Id;
                    organizationCode = organization.Code;
                }
                else
                {
                    notification = AppResources.msgUnknownOrganization;
                    valid = false;
                }
            }

            // Runs only when the entry differs from the stored NewCode; an empty entry is set to
            // null, so the permission block below is skipped for it.
            if (NewCodeValue != null && CurrentAsset.NewCode != NewCodeValue.Text)
            {
                // If the code is now empty, make sure it is null.
                if (string.IsNullOrEmpty(NewCodeValue.Text))
                {
                    NewCodeValue.Text = null;
                }

                // If the code has changed
                if (NewCodeValue.Text != null)
                {
                    Permission isNewCodeAllowed = App.DataService.IsAllowChangeAssetCode();
                    bool newCodeRequested = false;

                    // With Permission.Ask the user is prompted, and answering no fails the save
                    // without the extra alert; Permission.Yes goes straight to the checks, and any
                    // other value fails and shows the not-allowed alert.
                    if (isNewCodeAllowed == Permission.Ask)
                    {
                        if (await DisplayActionSheet(AppResources.titleAskChangeAssetCode, null, null, AppResources.btnYes, AppResources.btnNo) == AppResources.btnYes)
                        {
                            newCodeRequested = true;
                        }
                    }

                    if (newCodeRequested || isNewCodeAllowed == Permission.Yes)
                    {

                        // Make sure new code is unique
                        if (!App.DataService.IsNewAssetCodeUnique(NewCodeValue.Text, CurrentAsset.Id.Value, NewOrganizationValue.Text))
                        {
                            valid = false;
                            notification = AppResources.msgNewAssetCodeNotUnique;
                        }
                        else if (App.DataService.GetAssetCodeLength() != NewCodeValue.Text.Length)
                        {
                            valid = false;
                            notification = AppResources.msgNewCodeInvalid;
                        }
                        else
                        {
                            CurrentAsset.NewCode = NewCodeValue.Text;
                        }
                    }
                    else
                    {
                        valid = false;
                        if (isNewCodeAllowed != Permission.Ask)
                        {
                            await DisplayAlert(AppResources.titleNotification, AppResources.msgNewAssetCodeIsNowAllowed, AppResources.btnOk);
                        }
                    }
                }
            }

            // An empty new-name entry changes nothing, so a name can't be cleared from this
            // screen.
            if (!string.IsNullOrEmpty(NewNameValue.Text))
            {
                // If the asset is new and no name has been set then just save the Name.
                if (CurrentAsset.IsNew == true && CurrentAsset.Name == null)
                {
                    CurrentAsset.Name = NewNameValue.Text;
                }
                else
                {
                    CurrentAsset.NewName = NewNameValue.Text;
                }
            }

            if (AuditCommentValue != null && AuditCommentValue.Text != null)
            {
                CurrentAsset.AuditComment = AuditCommentValue.Text;
            }

            if (WriteOffValue != null)
            {
                CurrentAsset.WriteOff = WriteOffValue.IsChecked;
            }

            if (AssetCountValue != null && AssetCountValue.Text != null)
            {
                // An empty entry clears the count; text that int.Parse rejects, such as "12a",
                // fails the save and is logged under TAG without changing the notification.
                if (AssetCountValue.Text == "")
                {
                    CurrentAsset.AssetCount = null;
                }
                else
                {
                    try
                    {
                        CurrentAsset.AssetCount = int.Parse(AssetCountValue.Text);
                    }
                    catch (Exception ex)
                    {
                        valid = false;
                        await App.Logger.Error(TAG, "Exception occurred while parsing AssetCount.", ex);
                    }
                }
            }

            // New assets need to have at least a name.
            if (CurrentAsset.IsNew == true)
            {
                // A new asset's name may come from the new-name entry above, so this check runs
                // after it.
                if (CurrentAsset.Name == null || CurrentAsset.Name.Length == 0)
                {
                    valid = false;
                }
            }

            // Update/Save Asset Details if change was valid
            if (valid == true)
            {
                // Update audit time
                if (Edit)
                {
                    // Only edits of existing assets are stamped, with UTC time.
                    CurrentAsset.AuditTime = DateTime.UtcNow;
                }

                // Save to database
                if (App.DataService.SaveAssetDetails(CurrentAsset))
                {
                    // Update Image Organization Codes
                    if (images != null && images.Count() > 0)
                    {
                        foreach (InventoryAssetImage image in images)
                        {
                            image.OrganizationCode = organizationCode;
                            App.DataService.UpdateAssetImage(image);
                        }
                    }

                    await Navigation.PopAsync();

                    // The message carries NewCode when one is set and Code otherwise, together
                    // with the resolved organization code, or null if no organization was entered.
                    ManualInputMessage mim = new ManualInputMessage(string.IsNullOrEmpty(CurrentAsset.NewCode) ? CurrentAsset.Code : CurrentAsset.NewCode, organizationCode);
                    // A newly added asset is announced on MANUAL_ASSET; an edit, including of an
                    // asset flagged new, goes out on REFRESH_ASSET.
                    if (CurrentAsset.IsNew == true && Edit == false)
                    {
                        // Send back updated item
                        MessagingCenter.Send(App.Instance, TopicEnum.MANUAL_ASSET.ToString(), mim);
                    }
                    else
                    {
                        // Send back updated item
                        MessagingCenter.Send(App.Instance, TopicEnum.REFRESH_ASSET.ToString(), mim);
                    }
                }
                else
                {
                    await DisplayAlert(AppResources.titleNotification, AppResources.msgErrorSavingAssetDetails, AppResources.btnOk);
                }
            }
            else
            {
                // Shows the last failure's message; when only the name or count checks failed,
                // this is the generic invalid-details text set at the start.
                await DisplayAlert(AppResources.titleNotification, notification, AppResources.btnOk);

                // Save failed, so revert CurrentAsset in the event it has
                // partially changed when we updated various fields earlier.
                CurrentAsset = originalAsset;
            }
        }
    }
}
