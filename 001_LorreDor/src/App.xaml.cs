/*
 * Starts the app by building the shared static services in a fixed order and choosing the first
 * page; other code later uses it to swap the main page, rebuild the server connection or replace
 * the RFID reader. Database has to exist before ResetActiveService and InitRFID run, since both
 * read device settings through DeviceValue, which asks Database. Each navigation method sets
 * MainPage to a new NavigationPage, so the back stack does not carry over. ResetActiveService and
 * InitRFID replace the static DataService and RfidReader, so callers must read those properties
 * again afterwards. ExecuteBackdoorCommand drives the same services from test commands.
 */
using LorreDor.AnalyticsTracking;
using LorreDor.CodeException;
using LorreDor.Communication;
using LorreDor.Data;
using LorreDor.Data.Enums;
using LorreDor.Lang.Resx;
using LorreDor.Logger;
using LorreDor.Model.RFID;
using LorreDor.RFID;
using LorreDor.Screens;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace LorreDor
{
    /// <summary>
    /// Holds the app-wide services and chooses the page shown: the help carousel until the first
    /// sync is done, the dashboard while a session lasts, else the login page.
    /// </summary>
    public partial class App : Application
    {
        private const string TAG = "App";

        /// <summary>
        /// Set in the constructor so code without a reference to the app can reach the navigation
        /// methods.
        /// </summary>
        public static App Instance { get; private set; }
        public static IDataService DataService { get; set; }
        public static FinrendaLinDatabase Database { get; set; }
        public static Helpers.Helper Helper { get; set; }
        public static XamarinLogger Logger { get; set; }
        public static IAnalyticsTracker Analytics { get; set; }
        public static IScriptEngine ScriptEngine { get; set; }
        public static BaseReader RfidReader { get; set; }

        public App()
        {
            InitializeComponent();
            // Assigned before the services are built, so Instance is set even when the try block
            // below fails.
            Instance = this;

            try
            {
                Helper = new Helpers.Helper();
                Logger = new FileLogger();
                Analytics = new AppCenterAnalytics();
                ScriptEngine = new FindScriptEngine();
                Database = new FinrendaLinDatabase();
                // This must run after Database is created, because the service reads SyncMethod,
                // ServerUrl, the tokens and DeviceId from device settings.
                ResetActiveService();
                // With no active database yet, the serial number check is skipped.
                if (Database.IsDatabaseActive())
                {
                    DataService.CheckSerialNumber();
                }
                Microsoft.AppCenter.AppCenter.Start("android=<app-secret>", typeof(Microsoft.AppCenter.Analytics.Analytics), typeof(Microsoft.AppCenter.Crashes.Crashes));
                // A missing setting, or no database, gives null, which is not "1", so both
                // analytics flags start off; the returned task is not awaited.
                _ = Analytics.UpdateAnalyticsEnabled(DeviceValue(SettingKeys.AnalyticsCrashEnable) == "1", DeviceValue(SettingKeys.AnalyticsUsageEnable) == "1");
                InitRFID();

                // Reached only if every step above succeeded; any exception shows the ErrorPage
                // with its message instead.
                MainPage = new NavigationPage(FirstPage());
            }
            catch (Exception e)
            {
                // Logger is null if the failure came before or during its creation, hence the
                // null-conditional call.
                _ = Logger?.Error(TAG, "The app could not start", e);
                MainPage = new NavigationPage(new ErrorPage(AppResources.titleError, e.Message));
            }
        }

        /// <summary>
        /// Without a database the login page shows, as it offers the storage permission.
        /// </summary>
        private static Page FirstPage()
        {
            if (!Database.IsDatabaseActive())
            {
                return new Login();
            }
            // The database check comes first because IsInitialSyncRequired and CheckUserSession
            // work on the data service's database.
            if (DataService.IsInitialSyncRequired())
            {
                return new Help();
            }
            var user = DataService.CheckUserSession();
            // No active session (null) falls back to the login page.
            return user != null ? new Dashboard(user.Username) : (Page)new Login();
        }

        /// <summary>
        /// Builds the server connection for the stored sync method: Web (0) the ServerUrl setting,
        /// Demo (1) and Cloud (2) their Constants addresses. The stored tokens are handed on.
        /// </summary>
        public static void ResetActiveService()
        {
            string method = DeviceValue(SettingKeys.SyncMethod);
            string url = method == "0" ? DeviceValue(SettingKeys.ServerUrl)?.TrimEnd('/') : method == "1" ? Constants.DemoServerUrl : Constants.CloudServerUrl;
            // When there is no DeviceId setting, it falls back to the platform's own device id.
            string clientId = DeviceValue(SettingKeys.DeviceId) ?? Helper.DeviceInfo.GetDeviceId();

            // A new DataService is made on every call, so code still holding the previous instance
            // keeps the old connection and tokens.
            DataService = new Data.DataService(Database, new RestService(url, DeviceValue(SettingKeys.JWT), DeviceValue(SettingKeys.RefreshToken), clientId));
        }

        /// <summary>
        /// Reader type 1 is Zebra, anything else CYNENIA (which initialises itself).
        /// </summary>
        public static void InitRFID()
        {
            try
            {
                // The previous reader, if any, is cleaned up before a new one replaces it; on
                // first start RfidReader is null.
                RfidReader?.Cleanup();
                // A missing setting reads as null here, which selects CYNENIA.
                if (DeviceValue(SettingKeys.RfidReaderType) == "1")
                {
                    RfidReader = new ZebraReader();
                    RfidReader.InitReader();
                }
                else
                {
                    RfidReader = new CYNENIAReader();
                }
            }
            catch (Exception e)
            {
                // Errors are only logged; if Cleanup threw, RfidReader still holds the previous
                // reader.
                _ = Logger.Error(TAG, "Error initializing the RFID reader", e);
            }
        }

        private static string DeviceValue(SettingKeys key)
        {
            // With no active database every key reads as null, the same result as a missing
            // setting.
            return Database.IsDatabaseActive() ? Database.GetDeviceSetting(key.Key)?.SettingValue : null;
        }

        public void NavigateToLogin()
        {
            MainPage = new NavigationPage(new Login());
        }

        public void NavigateToDashboard(string username)
        {
            MainPage = new NavigationPage(new Dashboard(username));
        }

        public void NavigateToInitialSync(bool demoMode)
        {
            MainPage = new NavigationPage(new SyncV2(null, false, true, demoMode));
        }

        /// <summary>
        /// Test hooks (the debug broadcast and tests). InsertDemoData starts the initial sync in
        /// demo mode, which downloads the demo server's data. Login takes a username as arg and logs in
        /// the synced user only through CheckLoggedinAccount; SettingYes/No/Ask take a profile
        /// setting key; ConnectReader takes a FindRfidReader or connects the first one found.
        /// </summary>
        public async Task ExecuteBackdoorCommand(TestCommand command, object arg)
        {
            await Logger.Debug(TAG, "Test command " + command.Key);

            // A key that matches no case does nothing.
            switch (command.Key)
            {
                case nameof(TestCommand.DropDatabase):
                    DataService.DropDatabase();
                    break;
                case nameof(TestCommand.InsertDemoData):
                    MainPage = new NavigationPage(new SyncV2(null, true, true, true));
                    break;
                case nameof(TestCommand.Login):
                    // An arg that is not a string reaches CheckLoggedinAccount as null.
                    var login = DataService.CheckLoggedinAccount(arg as string);
                    // Because && short-circuits, the session is created only after a successful
                    // check; a failed check or a failed session leads to the login page.
                    if (login.LoginStatus == LoginStatus.Successfull
                        && await DataService.CreateUserSession(login.User.Username, DataService.GetLanguage(login.User.SupportedLanguage)?.LanguageCulture, null))
                    {
                        NavigateToDashboard(login.User.Username);
                    }
                    else
                    {
                        NavigateToLogin();
                    }
                    break;
                case nameof(TestCommand.SettingYes):
                    DataService.UpdateSettingForTest(arg as string, Permission.Yes);
                    break;
                case nameof(TestCommand.SettingNo):
                    DataService.UpdateSettingForTest(arg as string, Permission.No);
                    break;
                case nameof(TestCommand.SettingAsk):
                    DataService.UpdateSettingForTest(arg as string, Permission.Ask);
                    break;
                case nameof(TestCommand.InitializeTestReader):
                    // The test reader is initialised here explicitly, as ZebraReader is in
                    // InitRFID.
                    RfidReader = new TestReader();
                    RfidReader.InitReader();
                    break;
                case nameof(TestCommand.ConnectReader):
                    // A null arg, or one that is not a FindRfidReader, connects the first
                    // available reader; if none is found, null is passed to Connect.
                    await RfidReader.Connect(arg as FindRfidReader ?? (await RfidReader.GetAvailableReaders()).FirstOrDefault());
                    break;
                case nameof(TestCommand.EnableReader):
                    RfidReader.EnableReader();
                    break;
                case nameof(TestCommand.DisableReader):
                    RfidReader.DisableReader();
                    break;
            }
        }
    }
}
