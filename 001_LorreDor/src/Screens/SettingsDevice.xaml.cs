using LorreDor.Communication.Interfaces;
using LorreDor.Data.Enums;
using LorreDor.Lang.Resx;
using LorreDor.Model.ListView;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LorreDor.Screens
{	
	/// <summary>
	/// The screen for common settings
	/// </summary>
	public partial class SettingsDevice : ContentPage
	{
		// Azure Storage implementation declaration
		public IAzureStorage AzureStorage;

		// Save And Load implementation declaration
		public ISaveAndLoad SaveAndLoad;

		// If this screen is loaded for the very first time (not return from another page)
		bool IsFirstStart = true;

		/// <summary>
		/// Creates the settings screen
		/// </summary>
		public SettingsDevice()
		{
			InitializeComponent ();
		}

		/// <summary>
		/// Triggered when all visual components are loaded
		/// </summary>
		protected async override void OnAppearing()
		{
			base.OnAppearing();

			// The first appearance counts as a page open. Later ones, on return from another page,
			// count as a resume.
			if (IsFirstStart)
				await App.Analytics.TrackPageOpen(this.GetType().Name);
			else
				await App.Analytics.TrackPageResume(this.GetType().Name);
			
			// Instantiate the Azure Storage implementation
			AzureStorage = DependencyService.Get<IAzureStorage>();

			// Instantiate the Save And Load implementation
			SaveAndLoad = DependencyService.Get<ISaveAndLoad>();

			// Display the common settings
			await DisplaySettings();
			
			// Reset the first start flag
			if (IsFirstStart)
				IsFirstStart = false;
		}

		/// <summary>
		/// Display all settings to respective elements
		/// </summary>
		public async Task DisplaySettings()
		{
			// This runs on every appearance, so both pickers are cleared first. Otherwise the
			// items would be added again each time the user returns to the screen.
			RfidReaderType.Items.Clear();
			SyncMethod.Items.Clear();

			// Get setting item for Sync Method and init the select with items
			var setSyncMethod = App.DataService.GetSetting(SettingKeys.SyncMethod);
			// The stored value is the picker index, so the items added below must stay in this
			// order: 0 web, 1 demo, 2 cloud. A missing setting gives -1, which leaves the picker
			// empty. A non-numeric stored value makes int.Parse throw.
			int indexSyncMethod = setSyncMethod != null ? int.Parse(setSyncMethod.SettingValue) : -1;
			SyncMethod.Items.Add(AppResources.lblSyncMethodWeb);
			SyncMethod.Items.Add(AppResources.lblSyncMethodDemo);
			SyncMethod.Items.Add(AppResources.lblSyncMethodCloud);
			SyncMethod.SelectedIndex = indexSyncMethod;

			// "0" is the web method (the first item), the only one that uses a server address, so
			// the URL field is shown just for it.
			if (setSyncMethod != null && setSyncMethod.SettingValue == "0")
			{
				ServerUrlWrapper.IsVisible = true;
			}
			else
			{
				ServerUrlWrapper.IsVisible = false;
			}

			if (App.DataService.IsAllowAssetLocationMove() == Permission.Ask)
			{
				AuditAssetWithoutLocChangeWrapper.IsVisible = true;

				// Get setting item for Allow asset move without location change
				var setAuditAssetWithoutLocChange = App.DataService.GetSetting(SettingKeys.AuditAssetWithoutLocChange);
				// Flags are stored as "1" or "0". A missing setting reads as unchecked.
				EnableAuditAssetWithoutLocChange.IsChecked = setAuditAssetWithoutLocChange != null && setAuditAssetWithoutLocChange.SettingValue == "1";
			}
			else
			{
				AuditAssetWithoutLocChangeWrapper.IsVisible = false;
			}

			// Get setting item for device ID and display it as label
			var setDeviceId = App.DataService.GetSetting(SettingKeys.DeviceId);
			DeviceIdValue.Text = setDeviceId != null ? setDeviceId.SettingValue : "";

			// Get setting item for server URL, display the value inside input
			var setServerUrl = App.DataService.GetSetting(SettingKeys.ServerUrl);
			ServerUrlValue.Text = setServerUrl != null ? setServerUrl.SettingValue : "";

			// Get setting item for beep sound intensity, display the value inside slider
			var setBeepIntensity = App.DataService.GetSetting(SettingKeys.BeepIntensity);
			// double.Parse and the later ToString both use the current culture, so the saved value
			// reads back only under the same culture. A missing setting gives 0.
			BeepSlider.Value = setBeepIntensity != null ? double.Parse(setBeepIntensity.SettingValue) : 0;

			// Get setting item for success vibration and display it inside checkbox
			var setVibrateOnSuccess = App.DataService.GetSetting(SettingKeys.SuccessVibrateEnabled);
			EnableSuccessVibrate.IsChecked = setVibrateOnSuccess != null && setVibrateOnSuccess.SettingValue == "1";

			// Get setting item for error vibration and display it inside checkbox
			var setVibrateOnError = App.DataService.GetSetting(SettingKeys.ErrorVibrateEnabled);
			EnableErrorVibrate.IsChecked = setVibrateOnError != null && setVibrateOnError.SettingValue == "1";

			// Get setting item for anonymous crash analytics
			var setAnalyticsCrash = App.DataService.GetSetting(SettingKeys.AnalyticsCrashEnable);
			CbAnalyticsCrash.IsChecked = setAnalyticsCrash != null && setAnalyticsCrash.SettingValue == "1";

			// Get setting item for anonymous usage analytics
			var setAnalyticsUsage = App.DataService.GetSetting(SettingKeys.AnalyticsUsageEnable);
			CbAnalyticsUsage.IsChecked = setAnalyticsUsage != null && setAnalyticsUsage.SettingValue == "1";

			// Check if RFID is enabled
			if (App.DataService.IsRFIDEnabled())
			{
				RfidWrapper.IsVisible = true;

				// Get setting item for RFID reader type and init the select with items
				var setRfidReaderType = App.DataService.GetSetting(SettingKeys.RfidReaderType);
				RfidReaderType.Items.Add(AppResources.optionRfidCYNENIA);
				RfidReaderType.Items.Add(AppResources.optionRfidZebra);
				// The stored index follows the item order above: 0 CYNENIA, 1 Zebra. A missing setting
				// gives -1, no selection.
				RfidReaderType.SelectedIndex = setRfidReaderType != null ? int.Parse(setRfidReaderType.SettingValue) : -1;
			}
			else
			{
				RfidWrapper.IsVisible = false;
			}

			// The admin actions, including the database drop, are shown only to users holding the
			// inventory delete claim.
			if (App.DataService.UserHasClaim("Permissions.Inventory.Delete"))
			{
				AdminActionsWrapper.IsVisible = true;
			}
			else
			{
				AdminActionsWrapper.IsVisible = false;
			}

			AppVersionValue.Text = App.Helper.DeviceInfo.GetAppVersion().VersionName;

			// The organization list is built and preselected only on first load. On return from
			// another page the user's unsaved picker choice is kept.
			if (IsFirstStart)
			{
				await LoadOrganizationsPicker();
				await PreselectDefaultOrg();
			}
		}

		/// <summary>
		/// Load list of organizations into the picker
		/// </summary>
		private async Task LoadOrganizationsPicker()
		{
			var organizations = await App.DataService.GetAllOrganizations();
			var list = new List<OrganizationListItem>();

			if (organizations != null && organizations.Count() > 0)
			{
				list = organizations.Select(x => new OrganizationListItem(x)).ToList();
			}

			// The root option has a null Id and always sits at index 0. PreselectDefaultOrg falls
			// back to it, and saving it stores a null default organization.
			list.Insert(0, new OrganizationListItem() { DisplayText = "/" });

			DefaultOrgPicker.ItemsSource = list;
		}

		/// <summary>
		/// Preselect organization selected in the past
		/// </summary>
		private async Task PreselectDefaultOrg()
		{
			var itemSource = DefaultOrgPicker.ItemsSource as List<OrganizationListItem>;
			var savedOrganization = await App.DataService.GetDefaultDeviceOrganization();

			if (savedOrganization != null)
			{
				// A saved organization that is no longer in the list falls through to the root
				// option.
				var preselected = itemSource.FirstOrDefault(x => x.Id == savedOrganization.Id);

				if (preselected != null)
				{
					DefaultOrgPicker.SelectedItem = preselected;
					return;
				}
			}

			// In case no organization matches, try to select root option
			DefaultOrgPicker.SelectedItem = itemSource.FirstOrDefault(x => x.Id == null);
		}
		
		/// <summary>
		/// Triggered when user clicks on Save Settings button
		/// </summary>
		public async void OnSaveSettings(object o, EventArgs e)
		{
			// Check if user is logged in
			if (App.DataService.CheckUserSession() != null)
			{
				// Get all setting objects
				var setAuditAssetWithoutLocChange = App.DataService.GetSetting(SettingKeys.AuditAssetWithoutLocChange) as Model.DB.DeviceSetting;
				// These are read before any save so that existing rows are updated in place rather
				// than new ones created.
				var setDefaultOrg = App.DataService.GetSetting(SettingKeys.DefaultOrganization) as Model.DB.DeviceSetting;
				var setSyncMethod = App.DataService.GetSetting(SettingKeys.SyncMethod) as Model.DB.DeviceSetting;
				var setServerUrl = App.DataService.GetSetting(SettingKeys.ServerUrl) as Model.DB.DeviceSetting;
				var setBeepIntensity = App.DataService.GetSetting(SettingKeys.BeepIntensity) as Model.DB.DeviceSetting;
				var setVibrateOnSuccess = App.DataService.GetSetting(SettingKeys.SuccessVibrateEnabled) as Model.DB.DeviceSetting;
				var setVibrateOnError = App.DataService.GetSetting(SettingKeys.ErrorVibrateEnabled) as Model.DB.DeviceSetting;
				var setAnalyticsCrash = App.DataService.GetSetting(SettingKeys.AnalyticsCrashEnable) as Model.DB.DeviceSetting;
				var setAnalyticsUsage = App.DataService.GetSetting(SettingKeys.AnalyticsUsageEnable) as Model.DB.DeviceSetting;
				var setRfidReaderType = App.DataService.GetSetting(SettingKeys.RfidReaderType) as Model.DB.DeviceSetting;

				// Save sync method setting
				if (setSyncMethod == null)
				{
					setSyncMethod = new Model.DB.DeviceSetting
					{
						Key = SettingKeys.SyncMethod.Key,
						SettingValue = SyncMethod.SelectedIndex.ToString()
					};
				}
				else
				{
					setSyncMethod.SettingValue = SyncMethod.SelectedIndex.ToString();
				}
				App.DataService.SaveDeviceSetting(setSyncMethod);

				// Save server URL setting
				if (setServerUrl == null)
				{
					setServerUrl = new Model.DB.DeviceSetting
					{
						Key = SettingKeys.ServerUrl.Key,
						SettingValue = ServerUrlValue.Text != null ? ServerUrlValue.Text : "",
					};
				}
				else
				{
					setServerUrl.SettingValue = ServerUrlValue.Text != null ? ServerUrlValue.Text : "";
				}
				App.DataService.SaveDeviceSetting(setServerUrl);
				App.ResetActiveService();

				// Save beep intensity
				if (setBeepIntensity == null)
				{
					setBeepIntensity = new Model.DB.DeviceSetting
					{
						Key = SettingKeys.BeepIntensity.Key,
						SettingValue = BeepSlider.Value.ToString(),
					};
				}
				else
				{
					setBeepIntensity.SettingValue = BeepSlider.Value.ToString();
				}
				App.DataService.SaveDeviceSetting(setBeepIntensity);

				// Save vibrate on success
				if (setVibrateOnSuccess == null)
				{
					setVibrateOnSuccess = new Model.DB.DeviceSetting
					{
						Key = SettingKeys.SuccessVibrateEnabled.Key,
					};
				}
				// The flag is written after the null check so that new and existing rows both get
				// the current checkbox state.
				setVibrateOnSuccess.SettingValue = EnableSuccessVibrate.IsChecked ? "1" : "0";
				App.DataService.SaveDeviceSetting(setVibrateOnSuccess);

				// Save vibrate on error
				if (setVibrateOnError == null)
				{
					setVibrateOnError = new Model.DB.DeviceSetting
					{
						Key = SettingKeys.ErrorVibrateEnabled.Key,
					};
				}
				setVibrateOnError.SettingValue = EnableErrorVibrate.IsChecked ? "1" : "0";
				App.DataService.SaveDeviceSetting(setVibrateOnError);

				// Save analytics crash enable
				if (setAnalyticsCrash == null)
				{
					setAnalyticsCrash = new Model.DB.DeviceSetting
					{
						Key = SettingKeys.AnalyticsCrashEnable.Key,
					};
				}
				setAnalyticsCrash.SettingValue = CbAnalyticsCrash.IsChecked ? "1" : "0";
				App.DataService.SaveDeviceSetting(setAnalyticsCrash);

				// Save analytics usage enable
				if (setAnalyticsUsage == null)
				{
					setAnalyticsUsage = new Model.DB.DeviceSetting
					{
						Key = SettingKeys.AnalyticsUsageEnable.Key,
					};
				}
				setAnalyticsUsage.SettingValue = CbAnalyticsUsage.IsChecked ? "1" : "0";
				App.DataService.SaveDeviceSetting(setAnalyticsUsage);

				// Update Analytics settings
				await App.Analytics.UpdateAnalyticsEnabled(CbAnalyticsCrash.IsChecked, CbAnalyticsUsage.IsChecked);

				// Check if RFID is enabled
				if (App.DataService.IsRFIDEnabled())
				{
					// Save RFID Reader Type
					if (setRfidReaderType == null)
					{
						setRfidReaderType = new Model.DB.DeviceSetting
						{
							Key = SettingKeys.RfidReaderType.Key,
						};
					}
					// For a newly created setting the old value is null, so it always differs from
					// the new index and the reader is initialised on the first save.
					string oldValue = setRfidReaderType.SettingValue;
					setRfidReaderType.SettingValue = RfidReaderType.SelectedIndex.ToString();
					App.DataService.SaveDeviceSetting(setRfidReaderType);

					// The reader is re-initialised only when the type actually changed, not on
					// every save.
					if (oldValue != setRfidReaderType.SettingValue)
					{
						App.InitRFID();
					}
				}

				var selectedOrg = DefaultOrgPicker.SelectedItem as OrganizationListItem;

				if (setDefaultOrg == null)
				{
					setDefaultOrg = new Model.DB.DeviceSetting
					{
						Key = SettingKeys.DefaultOrganization.Key,
						SettingValue = null,
					};
				}

				// The root option (null Id) and an empty Guid are both stored as null, meaning no
				// default organization.
				if (selectedOrg != null && selectedOrg.Id != null && selectedOrg.Id.Value != Guid.Empty)
				{
					setDefaultOrg.SettingValue = selectedOrg.Id.ToString();
				}
				else
				{
					setDefaultOrg.SettingValue = null;
				}

				App.DataService.SaveDeviceSetting(setDefaultOrg);

				// Check if Allow assset move without location change switch is visible
				if (AuditAssetWithoutLocChangeWrapper.IsVisible)
				{
					if (setAuditAssetWithoutLocChange == null)
					{
						setAuditAssetWithoutLocChange = new Model.DB.DeviceSetting
						{
							Key = SettingKeys.AuditAssetWithoutLocChange.Key,
						};
					}
					setAuditAssetWithoutLocChange.SettingValue = EnableAuditAssetWithoutLocChange.IsChecked ? "1" : "0";
					App.DataService.SaveDeviceSetting(setAuditAssetWithoutLocChange);
				}
			}

			// Go back to start
			await Navigation.PopAsync();
		}

		/// <summary>
		/// Triggered when user clicks on Drop database button
		/// </summary>
		public async void OnDropDatabase(object o, EventArgs e)
		{
			// Ask for confirmation
			string action = await DisplayActionSheet(AppResources.titleDropDatabase, null, null, AppResources.btnYes, AppResources.btnNo);

			// The click is tracked whatever the user answered.
			await App.Analytics.TrackDropDatabaseClick();

			// Check if confirmation was positive
			if (action == AppResources.btnYes)
			{
				// Check if there are unsynced items and warn the user
				var unsynced = App.DataService.GetUnsyncedAuditedAssetsCount();
				// A second confirmation is needed only when audited assets are still unsynced.
				// Answering no aborts the drop.
				if (unsynced > 0)
				{
					if (!await DisplayAlert(AppResources.titleNotification, String.Format(AppResources.msgUnsyncedAssets, unsynced), AppResources.btnYes, AppResources.btnNo))
					{
						return;
					}
				}

				// DropDatabase reports failure through its return value. The page closes only on
				// success.
				if (App.DataService.DropDatabase())
				{
					// Display message to the user
					await DisplayAlert(AppResources.titleNotification, AppResources.msgDatabaseDropped, AppResources.btnOk);

					// Go back to start
					await Navigation.PopAsync();
				}
				else
				{
					// Display message to the user
					await DisplayAlert(AppResources.titleError, AppResources.msgDatabaseNotDropped, AppResources.btnOk);
				}
			}
		}

		/// <summary>
		/// Triggered when user clicks on send data to Azure button
		/// </summary>
		public async void SaveFilesToAzure(object o, EventArgs e)
		{
			// Start loading
			ShowLoading();

			// Get username
			string username = App.DataService.CheckUserSession().Username;
			// This assumes a logged-in session and a stored device ID. Either one missing throws
			// here, before the overlay is hidden.
			string deviceId = App.DataService.GetSetting(SettingKeys.DeviceId).SettingValue;
			// The name is user, device ID and local time to the second, joined by underscores,
			// with dashes in the time so it is valid as a file name.
			string zipFileName = String.Format("{0}_{1}_{2:dd-MM-yyyyTHH-mm-ss}.zip", username, deviceId, DateTime.Now);

			// Delete backup archive if exists
			await SaveAndLoad.DeleteZipIfExists(zipFileName, false);

			// Upload a new backup archive
			bool res = await Task.Run(() => AzureStorage.CreateBackupZip(zipFileName, false));

			// Delete backup archive
			await SaveAndLoad.DeleteZipIfExists(zipFileName, false);

			// Stop loading
			HideLoading();

			// Display message to the user
			if (res)
			{
				await DisplayAlert(AppResources.titleNotification, AppResources.msgSendingDataSuccess, AppResources.btnOk);
			}
			else
			{
				await DisplayAlert(AppResources.titleNotification, AppResources.msgErrorSendingData, AppResources.btnOk);
			}
		}

		/// <summary>
		/// Show loading overlay
		/// </summary>
		public void ShowLoading()
		{
			// The frame covers the screen while the spinner runs. HideLoading must reverse all
			// three properties.
			LoadingFrame.IsVisible = true;
			LoadingSpinner.IsVisible = true;
			LoadingSpinner.IsRunning = true;
		}

		/// <summary>
		/// Hide loading overlay
		/// </summary>
		public void HideLoading()
		{
			LoadingFrame.IsVisible = false;
			LoadingSpinner.IsVisible = false;
			LoadingSpinner.IsRunning = false;
		}
	}
}
