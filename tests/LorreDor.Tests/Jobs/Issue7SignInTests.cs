/*
 * Walks the app's sign-in flows on a simulated phone: help carousel, initial sync page, demo mode,
 * login errors, the unopenable-database permission path, dashboard reports, logout and session
 * expiry. Commands return a screen dump that is checked against resource strings. The device log
 * is read for started intents and error lines. Some tests change static state,
 * Constants.DemoServerUrl and Simulated.Phone.GrantWhenAsked, and the latter is set back in a
 * finally block. Expire forces session expiry by writing "0" to the session timestamp setting.
 */
using Android.Content;
using System.IO;
using System.Threading.Tasks;
using LorreDor.Data.Enums;
using LorreDor.Lang.Resx;
using LorreDor.Screens;
using LorreDor.Tests.Host;
using Xunit;

namespace LorreDor.Tests.Jobs
{
    /// <summary>Issue 7: help, initial sync and demo mode, log in, permissions, dashboard, reports, log out, session expiry.</summary>
    [Collection("Simulated hardware")]
    public class Issue7SignInTests
    {
        [Fact]
        public void TheHelpCarouselGoesBackAndForthOpensItsLinkAndEndsAtTheInitialSync()
        {
            using var phone = new TestPhone();
            // The carousel opens at page 1 of 3.
            Assert.Contains("carousel: 2/3", phone.Run("tap NEXT"));
            phone.Run("tap Web portal");
            // The link opens the cloud portal URL through a VIEW intent, seen only in the log.
            Assert.Contains("START android.intent.action.VIEW " + Constants.CloudServerUrl, phone.Logcat());
            Assert.Contains("carousel: 1/3", phone.Run("tap BACK"));
            // Tab indexes count from 0, so tab 2 is page 3/3.
            Assert.Contains("carousel: 3/3", phone.Run("tab 2"));
            // Finishing the help leads to the initial sync page.
            Assert.StartsWith("[SyncV2] \"Set up device\"", phone.Run("tap FINISH"));
        }

        [Fact]
        public void HelpOpenedFromTheLoginPageEndsAtTheLoginPageOnASyncedDevice()
        {
            using var phone = new TestPhone();
            // With no session the licensed device opens at the login page, which has its own help
            // icon.
            phone.License(TestPhone.StartServer(), session: false);
            Assert.StartsWith("[Help > ContentPage]", phone.Run("tap iconHelp"));
            Assert.StartsWith("[Login]", phone.Run("tap SKIP"));
        }

        /// <summary>Good credentials end with the licence message: Issue12SyncTests.AnInitialSyncEndsWithTheLicenceMessage.</summary>
        [Theory]
        [InlineData("admin", "wrong", true, nameof(AppResources.msgInvalidCredentials))]
        [InlineData("admin", "demo", false, nameof(AppResources.msgNoConnection))]
        public void TheInitialSyncShowsTheMessageOfTheLoginStatus(string user, string password, bool reachable, string message)
        {
            using var phone = new TestPhone();
            // Nowhere gives an address no server answers.
            var server = reachable ? TestPhone.StartServer() : TestPhone.Nowhere();
            foreach (var command in new[] { "tap SKIP", "pick SyncMethod Web", "type ServerUrlValue " + server, "type UsernameValue " + user, "type PasswordValue " + password })
            {
                phone.Run(command);
            }
            // The theory data holds resource names, and they are resolved here to the localized
            // text the screen shows.
            Assert.Contains("LblErrorMsg Label \"" + AppResources.ResourceManager.GetString(message) + "\"", phone.Run("tap SyncButton"));
        }

        [Fact]
        public void TheDeviceLogTellsWhyTheServerWasNotReached()
        {
            using var phone = new TestPhone();
            foreach (var command in new[] { "tap SKIP", "pick SyncMethod Web", "type ServerUrlValue " + TestPhone.Nowhere(), "type UsernameValue admin", "type PasswordValue demo", "tap SyncButton" })
            {
                phone.Run(command);
            }
            // The log keeps the exception type behind the no-connection message.
            Assert.Contains("E/RestService.CheckLogin: Application was unable to connect to the internet System.Net.Http.HttpRequestException: ", phone.Logcat());
        }

        [Fact]
        public void DemoModeSignsInWithTheDemoCredentials()
        {
            // Set before the phone is created, so demo mode targets the test server.
            Constants.DemoServerUrl = TestPhone.StartServer();
            using var phone = new TestPhone();
            phone.Run("tab 2");
            // TRY DEMO on the last help page selects the demo method and hides the credential
            // fields.
            Assert.Contains("SyncMethod Picker \"Demo\"", phone.Run("tap TRY DEMO"));
            Assert.DoesNotContain("UsernameValue", phone.Screen);
            Assert.Contains("LblErrorMsg Label \"" + AppResources.msgInvalidLicense + "\"", phone.Run("tap SyncButton"));
        }

        /// <summary>The debug receiver asks for a permission that the developer's adb shell holds and other apps don't.</summary>
        [Fact]
        public void TheDebugBroadcastRunsTheDemoSyncWhichStopsAtTheLicenceAndAnotherAppsIsRefused()
        {
            using var phone = new TestPhone();
            var server = TestPhone.StartServer();
            phone.License(server);
            Constants.DemoServerUrl = server;
            // Broadcast straight from the simulated phone lacks the receiver's permission. The app
            // stays on the dashboard and logs no test command.
            Simulated.Phone.Broadcast(new Intent("com.albelix.LorreDor.DEBUG"));
            Assert.StartsWith("[Dashboard]", phone.Run("show"));
            Assert.DoesNotContain("Test command", phone.Logcat());
            // Sent through the phone's command runner, the broadcast is accepted and runs the demo
            // sync.
            var screen = phone.Run("broadcast com.albelix.LorreDor.DEBUG");
            Assert.Contains("SyncMethod Picker \"Demo\"", screen);
            Assert.Contains("LblErrorMsg Label \"" + AppResources.msgInvalidLicense + "\"", screen);
            // After the demo sync, a restart opens at help instead of the dashboard.
            Assert.StartsWith("[Help", phone.Restart());
        }

        [Fact]
        public void LogInWithAnEmptyFieldAsksForBoth()
        {
            using var phone = new TestPhone();
            phone.License(TestPhone.StartServer(), session: false);
            Assert.Contains(AppResources.msgUsernamePasswordRequired, phone.Run("tap LoginButton"));
            // The app waits for the answer; a dialog left open would keep it busy past the test.
            phone.Run("answer OK");
        }

        [Theory]
        [InlineData("admin", "demo", true, nameof(AppResources.msgInvalidLicense))]
        [InlineData("admin", "wrong", true, nameof(AppResources.msgInvalidCredentials))]
        [InlineData("admin", "demo", false, nameof(AppResources.msgNoConnection))]
        public void LogInShowsTheMessageOfTheLoginStatus(string user, string password, bool reachable, string message)
        {
            using var phone = new TestPhone();
            phone.License(TestPhone.StartServer(), session: false);
            if (!reachable)
            {
                // Only the unreachable case moves the server URL, and the restart applies it.
                phone.Set(SettingKeys.ServerUrl, TestPhone.Nowhere());
                phone.Restart();
            }
            phone.Run("type Username " + user);
            phone.Run("type Password " + password);
            // Every case shows an "Error" alert with the resolved message and an OK button.
            Assert.Contains("alert \"Error\": " + AppResources.ResourceManager.GetString(message) + " [OK]", phone.Run("tap LoginButton"));
        }

        [Fact]
        public void AnUnopenableDatabaseOffersThePermissionThenTheAppSettings()
        {
            using var phone = new TestPhone(start: false);
            // A directory at the database file's path keeps the database from opening, so startup
            // shows the permissions button instead of the login.
            Directory.CreateDirectory(Path.Combine(phone.Phone.DataDir, "Documents", "finddb.sqlite"));
            Assert.Contains("PermissionsButton Button", phone.Start());
            Assert.DoesNotContain("LoginButton", phone.Screen);
            // The flag is static, so it is restored in finally for later tests.
            Simulated.Phone.GrantWhenAsked = false;
            try
            {
                // Android asks twice; the second refusal is "don't ask again".
                phone.Run("tap PermissionsButton");
                phone.Run("tap PermissionsButton");
                // After the second refusal no dialog remains open.
                Assert.Empty(phone.Phone.Dialogs);
                // The third tap shows the denial message with a way to the app settings.
                Assert.Contains(AppResources.msgPermissionRequestDenied, phone.Run("tap PermissionsButton"));
                // Answering with the settings button logs the start of the app details settings.
                phone.Run("answer " + AppResources.btnApplicationSettings);
                Assert.Contains("START android.settings.APPLICATION_DETAILS_SETTINGS", phone.Logcat());
            }
            finally
            {
                Simulated.Phone.GrantWhenAsked = true;
            }
        }

        [Fact]
        public void TheDashboardOpensTheEightReportsWithTheirFilterAndRowToggle()
        {
            using var phone = new TestPhone();
            var screen = phone.License(TestPhone.StartServer());
            // The licensed dashboard shows 11 assets and 4 locations, both tappable.
            Assert.Contains("TotalAssetsValue Label \"11\" tap", screen);
            Assert.Contains("TotalLocationsValue Label \"4\" tap", screen);
            Assert.StartsWith("[Dashboard]", phone.Run("back"));
            phone.OnUiThread(() =>
            {
                var location = App.DataService.GetInventoryLocationForCode("L001");
                location.NewCode = "L009";
                location.NewName = "Front desk";
                // Gives L001 a new code and name, which the location report's row toggle shows
                // later.
                return Task.FromResult(App.DataService.SaveNewLocation(location, false));
            });
            foreach (var (label, title) in new[] { ("TotalAssetsValue", AppResources.lblTotalAssets), ("AuditedAssetsValue", AppResources.lblAuditedAssets),
                ("VisitedLocationsValue", AppResources.lblVisitedLocations), ("RemainingLocationsValue", AppResources.lblRemainingLocations),
                ("AddedAssetsValue", AppResources.lblAddedAssets), ("MovedAssetsValue", AppResources.lblMovedAssets),
                ("WrittenOffAssetsValue", AppResources.lblWrittenOffAssets), ("TotalLocationsValue", AppResources.lblTotalLocations) })
            {
                // Each counter opens a report titled with its label. All but the last go back,
                // which leaves the locations report open for the checks below.
                Assert.StartsWith("[Report] \"" + title + "\"", phone.Run("tap " + label));
                if (label != "TotalLocationsValue")
                {
                    phone.Run("back");
                }
            }
            // The filter "Recep" leaves only the L001 Reception row.
            Assert.Contains("ReportListView ListView 1 rows\n     [0] \"L001 Reception", phone.Run("type Barcode Recep"));
            // Selecting the row switches it to the new code and name; selecting it again switches
            // back.
            Assert.Contains("[0] \"L009 Front desk", phone.Run("select ReportListView 0"));
            Assert.Contains("[0] \"L001 Reception", phone.Run("select ReportListView 0"));
        }

        [Fact]
        public void LogOutEndsTheSessionAndTheLoginPagePrefillsTheUsername()
        {
            using var phone = new TestPhone();
            phone.License(TestPhone.StartServer());
            // Logging out asks for confirmation first.
            Assert.Contains("alert \"Notice\": " + AppResources.titleConfirmLogout, phone.Run("tap " + AppResources.btnLogout));
            Assert.StartsWith("[Login]\n", phone.Run("answer " + AppResources.btnYes));
            // After a restart the username is still filled in.
            Assert.Contains("Username Entry \"admin\"", phone.Restart());
        }

        [Fact]
        public void AnExpiredSessionOnTheDashboardLogsOut()
        {
            using var phone = new TestPhone();
            phone.License(TestPhone.StartServer());
            phone.Run("tap TotalAssetsValue");
            // The session expires while a report is open; going back to the dashboard reports the
            // expiry.
            Expire(phone);
            Assert.Contains(AppResources.msgUserSessionExpired, phone.Run("back"));
            Assert.StartsWith("[Login]", phone.Run("answer OK"));
        }

        [Fact]
        public void AnExpiredSessionWhileCountingReturnsToTheDashboardWhichLogsOut()
        {
            using var phone = new TestPhone();
            phone.License(TestPhone.StartServer(), modules: "");
            Assert.StartsWith("[Inventory]", phone.Run("tap InventoryButton"));
            Expire(phone);
            // A scan after expiry leaves counting for the dashboard, which shows the expired
            // message.
            var screen = phone.Run("scan L001");
            Assert.StartsWith("[Dashboard]", screen);
            Assert.Contains(AppResources.msgUserSessionExpired, screen);
            Assert.StartsWith("[Login]", phone.Run("answer OK"));
        }

        [Fact]
        public void TheSearchOpenedWhenTheSessionHasExpiredClosesAndCountingReturnsToTheDashboard()
        {
            using var phone = new TestPhone();
            phone.License(TestPhone.StartServer(), modules: "");
            phone.Run("tap InventoryButton");
            Expire(phone);
            // As counting opens it, for a session that expired between the tap and the search's appearing.
            phone.OnUiThread(async () =>
            {
                // Opens the search the way counting does, after the session has already expired.
                await phone.Phone.Page.Navigation.PushModalAsync(new Search(AuditMode.FixedLength));
                return true;
            });
            var screen = phone.Run("show");
            Assert.StartsWith("[Dashboard]", screen);
            Assert.Contains(AppResources.msgUserSessionExpired, screen);
        }

        /// <summary>
        /// A timestamp of "0" makes the stored session count as expired.
        /// </summary>
        private static void Expire(TestPhone phone) => phone.Set(SettingKeys.UserSessionTimestamp, "0");
    }
}
