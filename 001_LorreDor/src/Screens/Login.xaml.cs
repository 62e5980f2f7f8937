/*
 * Drives the sign-in screen: each time the page appears it records an analytics open or resume,
 * checks that the local database can be used, and either shows or hides the login controls.
 * OnLogin checks the credentials through App.DataService, syncs the current user and, if none are
 * stored, the supported languages, then checks the local account and maps each failure status to a
 * message. A valid login opens a user session in the user's language and pushes the Dashboard; any
 * other outcome is tracked and shown as an alert. Separate handlers start the initial sync screen
 * and request storage permission.
 */
using System;
using LorreDor.Data;
using LorreDor.Data.Enums;
using LorreDor.Lang.Resx;
using LorreDor.Model.Comm.Result;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LorreDor.Screens
{
    public partial class Login : ContentPage
    {
        /// <summary>
        /// Tells OnAppearing whether to report a first page open or a resume, and is cleared after
        /// the first appearance.
        /// </summary>
        private bool IsFirstStart = true;

        /// <summary>
        /// Tag passed to every App.Logger call on this page.
        /// </summary>
        private static string TAG = "Login";

        public Login()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            HelpButton.Clicked += async (s, e) =>
            {
                var help = new Help();
                await Navigation.PushAsync(help);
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

            // OnInitial disables this button before pushing the sync screen, so it is enabled
            // again whenever the page reappears.
            InitalSyncButton.IsEnabled = true;

            // ReloadDatabase is only tried when the database is not active; login is hidden only
            // if both checks fail.
            if (await App.DataService.IsDatabaseActive() == false && !App.DataService.ReloadDatabase())
            {
                DisableLogin();
                return;
            }

            EnableLogin();

            // The password is cleared on every appearance, including a return from the Dashboard,
            // while the last username is kept.
            Password.Text = string.Empty;
            AppVersion.Text = "v" + App.Helper.DeviceInfo.GetAppVersion().VersionName;

            // Check for last username
            var lastUsername = App.DataService.GetLastUsername();
            if (lastUsername != null)
            {
                Username.Text = lastUsername;
            }
        }

        /// <summary>
        /// The result is built in stages: a server credential check, then user and language syncs,
        /// then a local account check; loginMessage keeps the latest failure text and is shown only
        /// when loginValid stays false.
        /// </summary>
        public async void OnLogin(object o, EventArgs e)
        {
            bool loginValid = false;
            LoginResult credentialsResult = null;
            LoginResult loginResult = null;
            // Stays the default message when no later step gives a more specific one.
            string loginMessage = AppResources.msgUnknownLoginError;
            string deviceId = null;

            // Only null fields are rejected here; empty strings go on to the credential check.
            if (Username.Text == null || Password.Text == null)
            {
                await DisplayAlert(AppResources.titleNotification, AppResources.msgUsernamePasswordRequired, AppResources.btnOk);
            }
            else
            {
                LoginButton.IsEnabled = false;

                // A device id stored in settings wins over the one read from the device.
                deviceId = App.DataService.GetSetting(SettingKeys.DeviceId)?.SettingValue;

                if (deviceId == null)
                {
                    deviceId =  App.Helper.DeviceInfo.GetDeviceId();
                }

                // Passes an empty string when neither source gives a device id.
                credentialsResult = await App.DataService.CheckLogin(Username.Text, Password.Text, deviceId ?? "");

                if (credentialsResult == null || !credentialsResult.Status)
                {
                    await App.Logger.Debug(TAG, $"Error signing in user: {Username.Text}.");

                    // A null result falls to the unknown-error message, because both
                    // null-conditional comparisons are false.
                    if (credentialsResult?.LoginStatus == LoginStatus.ConnectionError)
                    {
                        loginMessage = AppResources.msgNoConnection;
                    }
                    else if (credentialsResult?.LoginStatus == LoginStatus.IncorrectLogin)
                    {
                        loginMessage = AppResources.msgInvalidCredentials;
                    }
                    else
                    {
                        loginMessage = AppResources.msgUnknownLoginError;
                    }
                }
                else
                {
                    // Get user.data from server
                    CurrentUserResult currentUserResult = await App.DataService.SyncCurrentUser();

                    // When a sync fails, its Description replaces loginMessage. Since that
                    // message is only displayed if the login later fails, a sync result never
                    // stops the login by itself.
                    if (!currentUserResult.Status)
                    {
                        loginMessage = currentUserResult.Description;
                    }
                    else
                    {
                        await App.Logger.Debug(TAG, "Detailed user & account information synced.");
                    }

                    // Languages are synced only when none are stored yet, so a later login skips
                    // this call.
                    var languagesFound = await App.DataService.AnySupportedLanguages();

                    if (!languagesFound)
                    {
                        var languagesResult = await App.DataService.SyncLanguages();

                        if (!languagesResult.Status)
                        {
                            loginMessage = languagesResult.Description;
                        }
                        else
                        {
                            await App.Logger.Debug(TAG, "Synced supported languages synced.");
                        }
                    }


                    // The local account is looked up by the username the server returned, not by
                    // the text typed in the field.
                    loginResult = App.DataService.CheckLoggedinAccount(credentialsResult.UserDTO.Username);

                    if (loginResult.LoginStatus == LoginStatus.Successfull)
                    {
                        await App.Logger.Debug(TAG, "User account for given username and password was found.");
                        loginValid = true;
                    }
                    else if (loginResult.LoginStatus == LoginStatus.MultipleAccountFound)
                    {
                        loginMessage = AppResources.msgMultipleAccountsFound;
                    }
                    else if (loginResult.LoginStatus == LoginStatus.IncorrectLogin)
                    {
                        loginMessage = AppResources.msgInvalidCredentials;
                    }
                    else if (loginResult.LoginStatus == LoginStatus.AccountNotFound)
                    {
                        loginMessage = AppResources.msgAccountNotFound;
                    }
                    else if (loginResult.LoginStatus == LoginStatus.InvalidAccount)
                    {
                        loginMessage = AppResources.msgInvalidAccount;
                    }
                    else if (loginResult.LoginStatus == LoginStatus.InvalidLicense)
                    {
                        loginMessage = AppResources.msgInvalidLicense;
                    }
                    else if (loginResult.LoginStatus == LoginStatus.TamperedLicense)
                    {
                        loginMessage = AppResources.msgTamperedLicense;
                    }
                    else if (loginResult.LoginStatus == LoginStatus.UserNotActive)
                    {
                        loginMessage = AppResources.msgUserNotActive;
                    }
                    else if (loginResult.LoginStatus == LoginStatus.UserNotFound)
                    {
                        loginMessage = AppResources.msgUserNotFound;
                    }
                }
            }

            if (loginValid)
            {
                var createSessionStatus = false;
                var sessionUsername = Username.Text;

                // If the account check gave no user, createSessionStatus stays false and the
                // session-error path runs.
                if (loginResult != null && loginResult.User != null)
                {
                    var userLanguage = App.DataService.GetLanguage(loginResult.User.SupportedLanguage);

                    // A missing language is reported, but a session is still created with a null
                    // culture.
                    if (userLanguage == null)
                    {
                        await DisplayAlert(AppResources.titleError, AppResources.msgMissingLanguage, AppResources.btnOk);
                    }

                    createSessionStatus = await App.DataService.CreateUserSession(loginResult.User.Username, userLanguage?.LanguageCulture, null);
                    // The Dashboard is opened with the account's username, which may differ from
                    // the typed one.
                    sessionUsername = loginResult.User.Username;
                }

                if (createSessionStatus)
                {
                    await App.Analytics.TrackLoginSuccess();

                    if (App.DataService.IsDemoMode())
                    {
                        await App.Analytics.TrackLoginDemoData(true);
                    }

                    await Navigation.PushAsync(new Dashboard(sessionUsername));
                }
                else
                {
                    if (App.DataService.IsDemoMode())
                    {
                        await App.Analytics.TrackLoginDemoData(false);
                    }

                    await App.Analytics.TrackLoginFail(loginResult.LoginStatus.ToString());
                    await DisplayAlert(AppResources.titleError, AppResources.msgErrorCreatingSession, AppResources.btnOk);
                }
            }
            else
            {
                if (App.DataService.IsDemoMode())
                {
                    await App.Analytics.TrackLoginDemoData(false);
                }

                // Reports the account status if the account check ran, otherwise the credential
                // status, otherwise an empty string.
                await App.Analytics.TrackLoginFail(loginResult?.LoginStatus.ToString() ?? credentialsResult?.LoginStatus.ToString() ?? string.Empty);

                Device.BeginInvokeOnMainThread(() =>
                {
                    DisplayAlert(AppResources.titleError, loginMessage, AppResources.btnOk);
                });
            }

            // Runs on every path, including the early alert for missing fields, so the button is
            // never left disabled.
            LoginButton.IsEnabled = true;
        }

        /// <summary>
        /// Shows only the error area, used when the database could not be activated or reloaded.
        /// </summary>
        public void DisableLogin()
        {
            LoginBtnWrapper.IsVisible = false;
            UsernameWrapper.IsVisible = false;
            PasswordWrapper.IsVisible = false;
            InitalSyncButton.IsVisible = false;
            ErrorWrapper.IsVisible = true;
            HintWrapper.IsVisible = false;
        }

        public void EnableLogin()
        {
            bool isDemo = App.DataService.IsDemoMode();

            // The hint area is visible only in demo mode.
            HintWrapper.IsVisible = isDemo;
            LoginBtnWrapper.IsVisible = true;
            UsernameWrapper.IsVisible = true;
            PasswordWrapper.IsVisible = true;
            InitalSyncButton.IsVisible = true;
            ErrorWrapper.IsVisible = false;
        }

        /// <summary>
        /// Disabled here and enabled again in OnAppearing after the sync screen is closed.
        /// </summary>
        public async void OnInitial(object o, EventArgs e)
        {
            InitalSyncButton.IsEnabled = false;
            // The sync screen is opened with no argument in its first parameter and false, true,
            // false for the three flags.
            await Navigation.PushAsync(new SyncV2(null, false, true, false));
        }

        public async void OnRequestPermissions(object o, EventArgs e)
        {
            // Once storage permission has been rejected, the user is offered the app settings page
            // instead of a new request.
            if (App.Helper.DeviceInfo.IsStoragePermissionRejected())
            {
                if (await DisplayAlert(AppResources.titleNotification, AppResources.msgPermissionRequestDenied, AppResources.btnApplicationSettings, AppResources.btnCancel))
                {
                    App.Helper.DeviceInfo.OpenApplicationSettings();
                }
            }
            else
            {
                App.Helper.DeviceInfo.RequestStoragePermissions();
            }
        }
    }
}
