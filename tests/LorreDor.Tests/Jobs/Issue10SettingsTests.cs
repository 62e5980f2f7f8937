/*
 * Drives the settings screens, the database wipe and the backup through a TestPhone, checking the
 * rendered screens, the dialogs and the app's database and services. Most tests start from
 * Settings, which builds a phone licensed against a freshly started test server and taps Settings;
 * each using declaration disposes its phone. Backup sets the storage connection variable around
 * the backup tap, polls until a dialog shows and then restores the variable. Two tests call the
 * app's ISaveAndLoad directly on files under the phone's Documents folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Azure.Storage.Blobs;
using LorreDor.Communication.Interfaces;
using LorreDor.Data.Enums;
using LorreDor.RFID;
using LorreDor.Tests.Host;
using Xamarin.Forms;
using Xunit;

namespace LorreDor.Tests.Jobs
{
    /// <summary>Issue 10: the settings tabs, dropping the database and the backup (J39-J44).</summary>
    [Collection("Simulated hardware")]
    public class Issue10SettingsTests
    {
        /// <summary>
        /// Name of the environment variable that holds the backup's storage connection; Backup sets
        /// it only for the length of one tap.
        /// </summary>
        private const string Connection = "AZURE_STORAGE_CONNECTION_STRING";

        /// <summary>
        /// Each call starts its own server and phone and signs in the given user with the given
        /// licence modules; by default that is the admin user with the RFID module.
        /// </summary>
        private static TestPhone Settings(string modules = "FIND_RFID", string user = "admin", string password = "demo")
        {
            var phone = new TestPhone();
            phone.License(TestPhone.StartServer(), modules, user, password);
            phone.Run("tap Settings");
            return phone;
        }

        [Fact]
        public void J39_SettingsOpenOnTheDeviceTabWithTheRfidTab()
        {
            using var phone = Settings();
            // The asterisk marks Device as the current tab, and RFID is the fourth tab when the
            // module is licensed.
            Assert.StartsWith("[SettingsTabbed > SettingsDevice] \"Device\"\ntabs: *Device | Profile | Account | RFID\n", phone.Screen);
        }

        [Fact]
        public void J39_J43_WithoutRfidModuleAndAdminClaimTheirTabAndActionsStayHidden()
        {
            using var phone = Settings("", "viewer", "view1");
            // With no modules and the viewer user, the RFID tab, the reader type picker and the
            // delete action are all absent.
            Assert.Contains("tabs: *Device | Profile | Account\n", phone.Screen);
            Assert.DoesNotContain("RfidReaderType", phone.Screen);
            Assert.DoesNotContain("Delete all data", phone.Screen);
        }

        [Fact]
        public void J40_ProfileSettingsAreListed()
        {
            using var phone = Settings();
            // The Profile tab lists each setting as a key and value pair, here as synced from the
            // server.
            Assert.Contains("\"AssetLocationMove\" | \"2\"", phone.Run("tab Profile"));
        }

        [Fact]
        public void J41_AccountSettingsAreListed()
        {
            using var phone = Settings();
            Assert.Contains("\"AssetCodeLength\" | \"5\"", phone.Run("tab Account"));
        }

        [Fact]
        public void J42_ReaderTypeAndAnalyticsOptInTakeEffectOnSave()
        {
            using var phone = Settings();
            // Picking Zebra and saving replaces App.RfidReader and turns on App Center analytics
            // at once, then returns to the dashboard; reopening Settings shows the saved type.
            phone.Run("pick RfidReaderType Zebra");
            phone.Run("check CbAnalyticsUsage");
            Assert.StartsWith("[Dashboard]", phone.Run("tap Save"));
            Assert.IsType<ZebraReader>(App.RfidReader);
            Assert.True(phone.OnUiThread(Microsoft.AppCenter.Analytics.Analytics.IsEnabledAsync));
            Assert.Contains("RfidReaderType Picker \"Zebra\"", phone.Run("tap Settings"));
        }

        [Fact]
        public void DeviceSettingsAreShownAgainOnReturn()
        {
            using var phone = Settings();
            // Changes each listed device setting and saves them all; reopening must show every
            // value, and the usage box, left alone, stays unchecked.
            foreach (var command in new[] { "pick SyncMethod Cloud", "slide BeepSlider 80", "check EnableSuccessVibrate", "check EnableErrorVibrate",
                "check CbAnalyticsCrash", "check EnableAuditAssetWithoutLocChange", "pick DefaultOrgPicker ORG2 - Branch", "tap Save" })
            {
                phone.Run(command);
            }
            var screen = phone.Run("tap Settings");
            foreach (var shown in new[] { "SyncMethod Picker \"Cloud\"", "BeepSlider Slider 80 ", "EnableSuccessVibrate CheckBox [x]", "EnableErrorVibrate CheckBox [x]",
                "CbAnalyticsCrash CheckBox [x]", "CbAnalyticsUsage CheckBox [ ]", "EnableAuditAssetWithoutLocChange CheckBox [x]", "DefaultOrgPicker Picker \"ORG2 - Branch\"" })
            {
                Assert.Contains(shown, screen);
            }
        }

        [Fact]
        public void ASavedServerAddressServesTheNextSync()
        {
            using var phone = Settings();
            // Nobody listens at this address, so a sync after saving it fails without blaming the
            // licence, which shows that the saved address is the one used.
            phone.Run("type ServerUrlValue " + TestPhone.Nowhere());
            phone.Run("tap Save");
            phone.Run("tap Sync data");
            var screen = phone.Run("tap SyncButton");
            Assert.Contains("LblStatus Label \"Sync failed\"", screen);
            Assert.DoesNotContain("licence", screen);
        }

        [Fact]
        public void J43_DropTheDatabaseAfterTheUnsyncedAuditsWarning()
        {
            using var phone = Settings();
            // One asset marked as audited and changed but not synced makes the first wipe ask
            // again, with a count of 1.
            var asset = App.Database.GetAssets().First();
            asset.AuditTime = DateTime.Now;
            asset.HasChanged = true;
            App.Database.SaveOrUpdate(asset);
            phone.Run("tap Delete all data");
            phone.Run("answer Yes");
            Assert.Equal("alert \"Notice\": 1 audited assets are not synced yet. Continue? [Yes][No]", phone.Phone.Dialogs.Single());
            phone.Run("answer No");
            // Answering No to the second question keeps all 11 assets that the initial sync
            // pulled.
            Assert.Equal(11, App.Database.GetAssets().Count());
            phone.Run("tap Delete all data");
            // Two Yes answers, one to the first question and one to the unsynced-audits warning,
            // delete everything.
            phone.Run("answer Yes");
            phone.Run("answer Yes");
            Assert.Equal("alert \"Notice\": All data was deleted. [OK]", phone.Phone.Dialogs.Single());
            Assert.Empty(App.Database.GetAssets());
        }

        [Fact]
        public void J44_TheBackupOfDatabaseAndLogsReachesAzurite()
        {
            var azurite = Environment.GetEnvironmentVariable("AZURITE_CONNECTION_STRING");
            // Outside CI the test passes without Azurite; in CI a missing connection string fails
            // it.
            if (azurite == null)
            {
                Assert.True(Environment.GetEnvironmentVariable("CI") == null, "Azurite is missing: .ci/run installs and starts it and sets AZURITE_CONNECTION_STRING.");
                return;
            }
            using var phone = Settings();
            Backup(phone, azurite);
            Assert.Equal("alert \"Notice\": The data was sent. [OK]", phone.Phone.Dialogs.Single());
            var deviceId = App.DataService.GetSetting(SettingKeys.DeviceId).SettingValue;
            var blobs = new BlobContainerClient(azurite, "find-mobile-tech-dump");
            // The upload is named after the user and the device id; exactly one such blob must
            // exist, and its zip must hold the database file and at least one log.
            var blob = blobs.GetBlobs(prefix: "admin_" + deviceId + "_").Single();
            using var zip = new ZipArchive(blobs.GetBlobClient(blob.Name).DownloadContent().Value.Content.ToStream());
            Assert.Contains("finddb.sqlite", zip.Entries.Select(e => e.FullName));
            Assert.Contains(zip.Entries, e => e.FullName.EndsWith(".log"));
        }

        [Fact]
        public void J44_WithoutAzuriteTheBackupReportsItsFailure()
        {
            using var phone = Settings();
            // With no connection string the upload fails, and the failure alert shows.
            Backup(phone, null);
            Assert.Equal("alert \"Notice\": The data could not be sent. [OK]", phone.Phone.Dialogs.Single());
        }

        /// <summary>ISaveAndLoad.CreateFile, which no page calls yet: the file it creates is closed, so the app can write it.</summary>
        [Fact]
        public void AFileTheAppCreatesCanBeWrittenAtOnce()
        {
            using var phone = new TestPhone();
            var files = DependencyService.Get<ISaveAndLoad>();
            // The file is created before the write on the UI thread, and that write only succeeds
            // if CreateFile left the file closed.
            files.CreateFile("notes.txt", false);
            phone.OnUiThread(async () =>
            {
                await files.SaveTextAsync("notes.txt", "backup", false, true);
                return true;
            });
            Assert.Equal("backup", File.ReadAllText(Path.Combine(phone.Phone.DataDir, "Documents", "notes.txt")));
        }

        /// <summary>ISaveAndLoad.DeletePathRecursively, which no page calls yet.</summary>
        [Fact]
        public void AFolderIsDeletedWithItsSubfolders()
        {
            using var phone = new TestPhone();
            var folder = Path.Combine(phone.Phone.DataDir, "Documents", "export");
            Directory.CreateDirectory(Path.Combine(folder, "images"));
            File.WriteAllText(Path.Combine(folder, "images", "A0001.jpg"), "jpeg");
            // The path is taken relative to Documents, and the subfolder and its file are deleted
            // with it.
            Assert.True(DependencyService.Get<ISaveAndLoad>().DeletePathRecursively("export", false));
            Assert.False(Directory.Exists(folder));
        }

        /// <summary>Taps the backup button with the connection string set, until its answer shows; the local zip is gone by then.</summary>
        private static void Backup(TestPhone phone, string connection)
        {
            // The previous value is restored in finally, so a failing tap cannot leave the
            // variable set for later tests.
            var before = Environment.GetEnvironmentVariable(Connection);
            Environment.SetEnvironmentVariable(Connection, connection);
            try
            {
                phone.Run("tap Send backup");
                // The upload runs off the UI thread and may outlast the host's quiet time.
                for (int i = 0; i < 40 && phone.Phone.Dialogs.Count == 0; i++)
                {
                    // Up to 40 waits of 500 ms, about 20 seconds, stopping as soon as a dialog
                    // appears.
                    phone.Run("wait 500");
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable(Connection, before);
            }
            // Whether the upload succeeded or not, the local zip must be gone once the answer
            // shows.
            Assert.Empty(Directory.GetFiles(Path.Combine(phone.Phone.DataDir, "Documents"), "*.zip"));
        }
    }
}
