/*
 * Drives the app's synchronization on a simulated phone, either by tapping through the UI and
 * reading the rendered screen and device log, or by calling App.DataService directly inside
 * phone.OnUiThread. The Sync helper replays a regular sync in order: push changes, mark the
 * synchronization transferred, clear local data, upload images, then page through five pulls. It
 * returns counts for the tests to assert on. Seed writes a server data file holding open
 * synchronizations for the phone's own terminal id, and Sync later uses one of those ids. Audit
 * makes the local change that a push carries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LorreDor.Data.Enums;
using LorreDor.Lang.Resx;
using LorreDor.Model.Comm;
using LorreDor.Model.Comm.Result;
using LorreDor.Model.DB;
using LorreDor.Tests.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorreDor.Tests.Jobs
{
    /// <summary>
    /// J2 and J9, the synchronization. By use a sync ends with the licence message, as the server stand-in holds no licence.
    /// Behind the check the tests write the licensed state and run SyncV2ViewModel's steps through the DataService against a
    /// server seeded with open synchronizations of the phone's terminal: the state a licensed start leaves on the server.
    /// </summary>
    [Collection("Simulated hardware")]
    public class Issue12SyncTests
    {
        [Fact]
        public void AnInitialSyncEndsWithTheLicenceMessage()
        {
            using var phone = new TestPhone();
            var server = TestPhone.StartServer();
            // Skips the help, chooses web sync and enters the URL and the admin/demo credentials
            // on the initial sync page.
            foreach (var command in new[] { "tap SKIP", "pick SyncMethod Web", "type ServerUrlValue " + server, "type UsernameValue admin", "type PasswordValue demo" })
            {
                phone.Run(command);
            }
            AssertLicenceMessage(phone.Run("tap SyncButton"));
            // The refused sync records no history, so the last sync still reads NoData.
            Assert.Equal(SyncStatusCode.NoData, phone.OnUiThread(() => Task.FromResult(App.DataService.GetLastSync().Status)));
        }

        [Fact]
        public void TheDeviceLogTellsWhyTheSyncFailed()
        {
            using var phone = new TestPhone();
            // License returns the screen it ends on, so the prefix shows the licensed device
            // reached the dashboard.
            Assert.StartsWith("[Dashboard]", phone.License(TestPhone.StartServer()));
            phone.Run("tap Sync data");
            phone.Run("tap SyncButton");
            // The refusal is logged as an error line carrying the licence message as its
            // description.
            Assert.Contains("E/SyncV2ViewModel: StatusResultFailed Unexpected error: Description = " + AppResources.msgInvalidLicense + ";", phone.Logcat());
        }

        [Fact]
        public void ASyncFromTheDashboardEndsWithTheLicenceMessage()
        {
            using var phone = new TestPhone();
            Assert.StartsWith("[Dashboard]", phone.License(TestPhone.StartServer()));
            Assert.StartsWith("[SyncV2] \"Sync\"", phone.Run("tap Sync data"));
            AssertLicenceMessage(phone.Run("tap SyncButton"));
            // No pulled-asset count is rendered, because the sync stopped before any pull.
            Assert.DoesNotContain("PulledAssetsValue", phone.Screen);
        }

        [Fact]
        public void AServerThatForgotTheSessionSendsTheUserToTheLogin()
        {
            using var phone = new TestPhone();
            phone.License(TestPhone.StartServer());
            // The second server is started fresh and knows nothing of the session made on the
            // first, and the restart makes the app use the new URL.
            phone.Set(SettingKeys.ServerUrl, TestPhone.StartServer());
            phone.Restart();
            phone.Run("tap Sync data");
            Assert.Contains(AppResources.msgUserSessionExpired, phone.Run("tap SyncButton"));
            Assert.StartsWith("[Login]", phone.Run("answer " + AppResources.btnOk));
            // After the user returns to the login page, no user session is left on the device.
            Assert.Null(phone.OnUiThread(() => Task.FromResult(App.DataService.CheckUserSession())));
        }

        [Fact]
        public void AChangeReachesTheServerAndComesBackAndTheNextPullBringsOnlyWhatChanged()
        {
            using var phone = new TestPhone();
            Guid first = Guid.NewGuid(), second = Guid.NewGuid();
            // Two open synchronizations are seeded, one for each Sync call below. The 120 extra
            // assets on top of the 11 seeded ones give the 131 asserted later.
            phone.License(TestPhone.StartServer("--data", Seed(phone, 120, first, second)));
            var asset = phone.OnUiThread(() =>
            {
                // The device still holds last year's inventory, with an audit made on it.
                var audited = Audit("A0003", "L004");
                App.Database.ClearTable<Inventory>();
                // The device's inventory is replaced by one with a fixed id. In Sync this
                // inventory is compared with the server's active one, and unequal ids take the
                // branch that clears local entities and pulls with no since date.
                Assert.Equal(SaveStatus.Success, App.DataService.SaveInventory(new Inventory { Id = new Guid("e0000000-0000-0000-0000-000000000002") }, false));
                return Task.FromResult(audited);
            });

            var synced = Sync(phone, first);
            // The first sync pushes the one audited asset, has no images to send ("0/0"), and
            // receives the 131 assets over two pages.
            Assert.Equal((1, "0/0", 2), (synced.Pushed, synced.Images, synced.AssetPages));
            // The order is owners, organizations, assets, locations, cost centers: 11 + 120 = 131
            // assets.
            Assert.Equal(new[] { 3, 2, 131, 4, 3 }, synced.Pulled);
            var (back, total) = phone.OnUiThread(() => Task.FromResult((App.DataService.GetInventoryAsset(asset.Id), App.DataService.GetNumberOfTotalAssets())));
            // The audit survives the round trip, and the pulled copy is no longer flagged as
            // changed.
            Assert.Equal(("L004", asset.AuditUser, false, 131), (back.ActualLocation, back.AuditUser, back.HasChanged, total));

            phone.OnUiThread(() => Task.FromResult(App.DataService.SaveNewAssetImage(new InventoryAssetImage
            {
                InventoryAssetId = asset.Id.Value, AssetCode = "A0003", Image = "/9j/", Thumbnail = "/9j/", CapturedDate = DateTime.UtcNow
            })));
            // The first Sync saved a history with id first, so this one finds it and pulls only
            // what changed since then.
            synced = Sync(phone, second);
            // Nothing is flagged as changed, so nothing is pushed. The saved image is sent
            // ("1/1"), and one asset page suffices.
            Assert.Equal((0, "1/1", 1), (synced.Pushed, synced.Images, synced.AssetPages));
            Assert.Equal(new[] { 0, 0, 1, 0, 0 }, synced.Pulled);
            Assert.Equal(2, phone.OnUiThread(async () => (await App.DataService.GetOnlineImagesForAsset(asset)).Data.Data.Count));
        }

        [Fact]
        public void AnExpiredBearerIsRefreshedDuringTheSync()
        {
            using var phone = new TestPhone();
            var id = Guid.NewGuid();
            // A token lifetime of 1 is given to the server, and the 1100 ms pause inside Sync lets
            // the bearer expire before the transfer call, which must still succeed.
            phone.License(TestPhone.StartServer("--data", Seed(phone, 0, id), "--token-lifetime", "1"));
            phone.OnUiThread(() => Task.FromResult(Audit("A0001", "L002")));
            Assert.Equal(1, Sync(phone, id, TimeSpan.FromMilliseconds(1100)).Pushed);
        }

        [Fact]
        public void ARefusedPushEndsTheSyncAndKeepsTheChangeForTheNextOne()
        {
            using var phone = new TestPhone();
            var id = Guid.NewGuid();
            phone.License(TestPhone.StartServer("--data", Seed(phone, 0, id)));
            phone.OnUiThread(async () =>
            {
                var asset = Audit("A0002", "L003");
                var data = App.DataService;
                // A synchronization the server does not know: the push answers 404 and the view model stops there.
                var push = await data.SyncPostInventoryAssets(Guid.NewGuid(), await data.GetChangedAssets(null));
                Assert.Equal((false, false, AppResources.msgSyncError + " (NotFound)"), (push.Status, push.HasSessionExpired, push.Description));
                // The refused push leaves the asset flagged, so it is still offered as a change.
                Assert.Equal(new[] { asset.Id }, (await data.GetChangedAssets(null)).Select(x => x.Id));
                return true;
            });
            // With the seeded id the same change is pushed.
            Assert.Equal(1, Sync(phone, id).Pushed);
        }

        /// <summary>What a sync pushed and pulled: Pulled holds owners, organizations, assets, locations and cost centers.</summary>
        private record Synced(int Pushed, int AssetPages, int[] Pulled, string Images);

        /// <summary>
        /// The steps of SyncV2ViewModel.PerformSync for a regular sync, in its order, where syncId stands for the synchronization
        /// the refused start would have opened; a pause before marking it transferred lets the bearer expire.
        /// </summary>
        private static Synced Sync(TestPhone phone, Guid syncId, TimeSpan pause = default)
        {
            return phone.OnUiThread(async () =>
            {
                var data = App.DataService;
                // Requires a logged-in session; its username is checked as an account first.
                var user = data.CheckUserSession();
                Assert.True(data.CheckLoggedinAccount(user.Username).Status);
                var device = data.GetCurrentInventory();
                var inventory = ((InventoryResult)await data.GetServersActiveInventory()).Data;
                var terminal = data.GetSetting(SettingKeys.DeviceId).SettingValue;
                var last = (await data.GetLastSuccessfulSync(terminal)).Synchronization;
                // A since date is used only when the server's last successful sync is also known
                // locally; otherwise since stays null and every change is pushed and everything is
                // pulled.
                DateTime? since = last != null && data.GetSyncById(last.SynchronizationId) != null ? last.CreatedDate : null;
                // The start is refused. From here on, the steps use the syncId passed in, which
                // the seeded server holds open.
                Assert.Equal(AppResources.msgInvalidLicense, (await data.StartNewSynchronization(terminal)).Description);

                var assets = (await data.GetChangedAssets(since)).ToList();
                // Posts go in chunks of Constants.ReceiveItemsBatchSize. An empty change list
                // makes no post at all.
                foreach (var batch in Batches(assets))
                {
                    Assert.True((await data.SyncPostInventoryAssets(syncId, batch)).Status);
                }
                foreach (var batch in Batches((await data.GetChangedCostCenters(since)).ToList()))
                {
                    Assert.True((await data.SyncPostInventoryCostCenter(syncId, batch)).Status);
                }
                foreach (var batch in Batches((await data.GetChangedInventoryLocations(since)).ToList()))
                {
                    Assert.True((await data.SyncPostInventoryLocations(syncId, batch)).Status);
                }

                // The bearer is read before the pause. It differs afterwards only when a pause was
                // given, which proves a refresh happened on the transfer call.
                var jwt = data.GetSetting(SettingKeys.JWT).SettingValue;
                await Task.Delay(pause);
                Assert.True((await data.SetSyncTransferedStatus(syncId)).Status);
                Assert.Equal(pause > TimeSpan.Zero, jwt != data.GetSetting(SettingKeys.JWT).SettingValue);
                // Once marked transferred, the server reports the synchronization as
                // DataProcessed.
                Assert.Equal(SyncStatus.DataProcessed, (await data.GetSynchronizationStatus(syncId)).SyncStatus);

                // A different inventory on the server wipes local entities and resets since, so
                // every pull below is complete. The same inventory only clears the HasChanged
                // flags up to since.
                if (device?.Id != inventory.Id)
                {
                    Assert.True(await data.ClearInventoryEntities());
                    since = null;
                }
                else
                {
                    Assert.True((await data.ClearHasChangedInfo(since)).Status);
                }
                Assert.Equal(SaveStatus.Success, data.SaveInventory(inventory, false));
                var images = (await data.GetAllAssetImages()).ToList();
                // The description counts sent/total images, e.g. "1/1". With no images, no call is
                // made and "0/0" is used.
                var sent = images.Any() ? (await data.SyncPostInventoryAssetImages(inventory.Id.Value, images, CancellationToken.None)).Description : "0/0";
                Assert.True((await data.SyncUsers()).Status);

                var id = inventory.Id.Value;
                // The order fixes the meaning of Synced.Pulled's indexes; index 2 is assets.
                var pulls = new Func<int, Task<StatusResult>>[]
                {
                    page => data.GetAssetOwnersFromServer(id, since, page, false), page => data.GetOrganizationsFromServer(since, page),
                    page => data.GetAssetsFromServer(id, since, page, false), page => data.GetLocationsFromServer(id, since, page, false),
                    page => data.GetCostCentersFromServer(id, since, page, false)
                };
                var pulled = new int[pulls.Length];
                int assetPages = 0;
                for (int i = 0; i < pulls.Length; i++)
                {
                    // Pages start at 1, and counts add up until they reach TotalCount. For
                    // example, TotalCount 0 stops after page 1. Each page number must come back as
                    // requested.
                    for (int page = 1; ; page++)
                    {
                        var result = (PaginatedResult)await pulls[i](page);
                        Assert.Equal(page, result.Page);
                        pulled[i] += result.Count;
                        // Keeps the last page number reached for the asset pull only.
                        assetPages = i == 2 ? page : assetPages;
                        if (pulled[i] >= result.TotalCount)
                        {
                            break;
                        }
                    }
                }

                var device_ = App.Helper.DeviceInfo;
                Assert.True((await data.SetSyncFinishedStatus(syncId, user.Id.Value, device_.GetAppVersion(), device_.GetOSVersion(), device_.GetDeviceModel())).Status);
                // This history entry is what GetLastSuccessfulSync finds next time, giving the
                // next Sync its since date.
                Assert.True(await data.SaveSyncHistory(new SyncHistory { Inventory = id, Status = SyncStatusCode.Ok, Details = "Sync was succesfull.", SynchronizationId = syncId }));
                Assert.False(await data.DeleteUserSession(true));
                // Pushed counts changed assets, not batches.
                return new Synced(assets.Count, assetPages, pulled, sent);
            });
        }

        /// <summary>
        /// Yields consecutive slices of Constants.ReceiveItemsBatchSize, with the last one possibly
        /// shorter. Each slice is a deferred Skip/Take over the list.
        /// </summary>
        private static IEnumerable<IEnumerable<T>> Batches<T>(List<T> items)
        {
            for (int i = 0; i < items.Count; i += Constants.ReceiveItemsBatchSize)
            {
                yield return items.Skip(i).Take(Constants.ReceiveItemsBatchSize);
            }
        }

        /// <summary>Audits the asset at a location by hand, as the session user.</summary>
        private static InventoryAsset Audit(string code, string location)
        {
            var data = App.DataService;
            var asset = data.GetInventoryAssetForCode(code, null);
            Assert.Equal(AuditStatus.Ok, data.AuditAsset(data.CheckUserSession(), data.GetInventoryLocationForCode(location), null, asset, Model.Enums.AuditType.Manual));
            // Reloads the asset so the returned copy carries the audit's fields.
            return data.GetInventoryAsset(asset.Id);
        }

        /// <summary>The stand-in's seed with extra assets and open synchronizations (status New) of this phone's terminal.</summary>
        private static string Seed(TestPhone phone, int extraAssets, params Guid[] syncs)
        {
            // The base seed is read from the test output directory.
            var seed = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")));
            var terminal = phone.OnUiThread(() => Task.FromResult(App.DataService.GetSetting(SettingKeys.DeviceId).SettingValue));
            // Replaces any seeded synchronizations with the given ids, each with status 0 and this
            // phone's terminal id.
            seed["synchronizations"] = new JArray(syncs.Select(id => new JObject { ["synchronizationId"] = id, ["terminalId"] = terminal, ["status"] = 0 }));
            for (int i = 0; i < extraAssets; i++)
            {
                ((JArray)seed["assets"]).Add(new JObject { ["id"] = Guid.NewGuid(), ["code"] = "B" + i.ToString("D4"), ["name"] = "Chair", ["expectedLocation"] = "L004" });
            }
            var path = Path.Combine(phone.Phone.DataDir, "server.json");
            // Written into the phone's data directory; the returned path is passed after "--data".
            File.WriteAllText(path, seed.ToString());
            return path;
        }

        private static void AssertLicenceMessage(string screen)
        {
            Assert.Contains("LblStatus Label \"" + AppResources.lblSyncStatusError + "\"", screen);
            Assert.Contains("LblErrorMsg Label \"" + AppResources.msgInvalidLicense + "\"", screen);
            // The refused sync must show a duration under one minute.
            Assert.Matches("LblDuration Label \"00:00:\\d\\d\"", screen);
        }
    }
}
