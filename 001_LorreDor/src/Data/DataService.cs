/*
 * Joins the local database and the server communication service into the one data service the
 * app's pages call. Look-ups, counts and reports read the database and prefer an entity's pending
 * value (new code, name, RFID tag or owner) over the synced one until the next sync. Audits and
 * edits go through a shared Save, which turns exceptions into an error status. Settings are read
 * from device, account or profile rows according to the key's type, and permissions and numbers
 * are parsed with fallbacks. Login and session checks combine server answers with the synced
 * account, users and a timestamped device session. Sync members pull server pages into the
 * database and push local changes, and Fail and Describe turn failed responses into localized
 * messages.
 */
using LorreDor.Communication.Interfaces;
using LorreDor.Data.Enums;
using LorreDor.Lang.Resx;
using LorreDor.Lang.Resx.Help;
using LorreDor.Model.Comm.DTO;
using LorreDor.Model.Comm.Request;
using LorreDor.Model.Comm.Response;
using LorreDor.Model.Comm.Result;
using LorreDor.Model.Custom;
using LorreDor.Model.DB;
using LorreDor.Model.Enums;
using LorreDor.Model.Help;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static LorreDor.Constants;

namespace LorreDor.Data
{
    /// <summary>
    /// IDataService over the local FinrendaLinDatabase and the active IComService. Local reads and
    /// writes go to the database; the sync members call the server and keep the local copy up to
    /// date. Profile and account settings belong to the stored profile and account (one of each is
    /// kept, replaced at every SyncCurrentUser).
    /// </summary>
    public class DataService : IDataService
    {
        /// <summary>
        /// Prefixes the method name in each entry written by LogError, giving entries such as
        /// "DataService.Save".
        /// </summary>
        private const string TAG = "DataService";
        /// <summary>
        /// A session older than this is expired; CheckUserSession then returns null.
        /// </summary>
        private static readonly TimeSpan SessionDuration = TimeSpan.FromHours(12);

        /// <summary>
        /// Both fields are set only in the constructor. Database reads and writes in this class go
        /// through DB, and server calls go through Com.
        /// </summary>
        private readonly FinrendaLinDatabase DB;
        private readonly IComService Com;

        /// <summary>
        /// Neither argument is checked, so a null one is stored as it is and fails only when a
        /// member first uses it.
        /// </summary>
        public DataService(FinrendaLinDatabase database, IComService comService)
        {
            DB = database;
            Com = comService;
        }

        #region Look-ups
        public Inventory GetCurrentInventory()
        {
            // The first row GetInventories returns counts as current, so its order decides when
            // several are stored. With none stored the result is null, which IsInitialSyncRequired
            // reads as "no sync yet".
            return DB.GetInventories().FirstOrDefault();
        }

        /// <summary>
        /// A renamed location is found by its new code too, as AddLocation sends the new code back.
        /// </summary>
        public InventoryLocation GetInventoryLocationForCode(string code)
        {
            // The current code is tried before the pending new code. If one location's old code
            // equals another location's new code, the one holding it as its current code is
            // returned.
            return DB.GetInventoryLocationForCode(code) ?? DB.GetInventoryLocationForNewCode(code);
        }

        public InventoryLocation GetInventoryLocationForEncodedRFID(string tag)
        {
            // DecodeEPC turns the raw tag into a code. A null result ends the lookup with null
            // instead of querying by a null code.
            string code = App.Helper.DecodeEPC(tag);
            return code == null ? null : GetInventoryLocationForCode(code);
        }

        public InventoryCostCenter GetInventoryCostCenterForCode(string code)
        {
            // Same order as the location lookup: the synced code first, then the pending NewCode,
            // so a cost center just renamed on the device is still found.
            return DB.GetInventoryCostCenterForCode(code) ?? DB.GetInventoryCostCenterForNewCode(code);
        }

        public InventoryAsset GetInventoryAsset(Guid? id)
        {
            // A null id returns null without touching the database.
            return id == null ? null : DB.GetInventoryAsset(id);
        }

        public InventoryAsset GetInventoryAssetForCode(string code, string organizationCode)
        {
            // Both queries are limited to the given organization code, and the synced code wins
            // over a pending new one within that organization.
            return DB.GetInventoryAssetForCode(code, organizationCode) ?? DB.GetInventoryAssetForNewCode(code, organizationCode);
        }

        public Task<IEnumerable<InventoryAsset>> GetInventoryAssetsForCode(string code)
        {
            // Task.Run runs the query on a pool thread so the caller can await it. The other
            // Task-returning reads below use the same pattern.
            return Task.Run(() => DB.GetInventoryAssetsForCode(code));
        }

        /// <summary>
        /// A paired tag is only stored as NewRfidTag until the next sync, so it is looked up too.
        /// </summary>
        public InventoryAsset GetInventoryAssetForRFID(string tag)
        {
            return DB.GetInventoryAssetForRfidTag(tag) ?? DB.GetInventoryAssetForNewRfidTag(tag);
        }

        public InventoryAsset GetInventoryAssetForEncodedRFID(string tag)
        {
            string code = App.Helper.DecodeEPC(tag);
            // The decoded EPC is taken as an asset code within the device's default organization.
            // With no valid default organization set, a null organization code is passed on to the
            // lookup.
            return code == null ? null : GetInventoryAssetForCode(code, DefaultDeviceOrganization()?.Code);
        }

        public Task<IEnumerable<InventoryAsset>> GetRemainingAssets(Inventory inventory, InventoryLocation location, InventoryCostCenter costCenter)
        {
            // The false flag asks for assets not yet audited at this location and cost center.
            // GetAuditedAssets passes true for those already audited there.
            return Task.Run(() => DB.GetRemainingOrAuditedAssets(location, costCenter, false));
        }

        public Task<IEnumerable<InventoryAsset>> GetAuditedAssets(Inventory inventory, InventoryLocation location, InventoryCostCenter costCenter)
        {
            return Task.Run(() => DB.GetRemainingOrAuditedAssets(location, costCenter, true));
        }

        public Task<IEnumerable<InventoryAsset>> GetNewAuditedAssets(Inventory inventory)
        {
            // Only audited assets whose nullable IsNew is exactly true are kept; a null IsNew
            // counts as not new. The filter runs in memory over the query result.
            return Task.Run(() => DB.GetAuditedAssets().Where(x => x.IsNew == true));
        }

        public AccountUser GetAccountUserById(Guid userId)
        {
            return DB.GetAccountUser(userId);
        }

        public string GetInventoryName(Guid id)
        {
            return DB.GetInventory(id)?.Description;
        }

        public string GetAccountUserName(Guid id)
        {
            return DB.GetAccountUser(id)?.Username;
        }

        /// <summary>
        /// Empty when the asset has no owner; null only when its owner code is unknown.
        /// </summary>
        public string GetCurrentAssetOwnerName(InventoryAsset asset)
        {
            string code = GetCurrentAssetOwnerCode(asset);
            // For example, an asset with no owner code gives "", and an owner code with no
            // AssetOwner row gives null from the lookup.
            return string.IsNullOrEmpty(code) ? string.Empty : GetAssetOwner(code)?.Name;
        }

        public string GetCurrentAssetOwnerCode(InventoryAsset asset)
        {
            // A pending owner change in NewAssetOwner overrides the synced AssetOwner; an empty
            // NewAssetOwner counts as no change.
            return string.IsNullOrEmpty(asset.NewAssetOwner) ? asset.AssetOwner : asset.NewAssetOwner;
        }

        public string GetAssetOwnerCodeForAsset(InventoryAsset asset)
        {
            // Gives the same result as GetCurrentAssetOwnerCode, so both names follow the
            // pending-first rule.
            return GetCurrentAssetOwnerCode(asset);
        }

        public AssetOwner GetAssetOwner(string code)
        {
            // Null or empty codes return null without a query.
            return string.IsNullOrEmpty(code) ? null : DB.GetAssetOwnerForCode(code);
        }

        public string GetCodeValueForEntity(InventoryEntity entity)
        {
            // Same pending-first rule as for owners: Code "L1" with NewCode "L2" gives "L2", and
            // an empty NewCode gives "L1".
            return string.IsNullOrEmpty(entity.NewCode) ? entity.Code : entity.NewCode;
        }

        public string GetNameValueForEntity(InventoryEntity entity)
        {
            // A pending NewName replaces the synced Name for display until the next sync.
            return string.IsNullOrEmpty(entity.NewName) ? entity.Name : entity.NewName;
        }

        public string GetRfidValueForEntity(InventoryEntity entity)
        {
            var asset = entity as InventoryAsset;
            // Only assets carry RFID tags, so locations and cost centers give null. For assets a
            // pending NewRfidTag wins over the synced RfidTag.
            return asset == null ? null : string.IsNullOrEmpty(asset.NewRfidTag) ? asset.RfidTag : asset.NewRfidTag;
        }

        public Task<IEnumerable<InventoryLocation>> GetModifiedAndNewLocations()
        {
            // HasChanged marks edits of synced rows and IsNew marks rows created on the device;
            // either one puts a location into this list.
            return Task.Run(() => DB.GetLocations().Where(x => x.HasChanged || x.IsNew == true));
        }

        public Task<IEnumerable<InventoryCostCenter>> GetModifiedAndNewCostCenters()
        {
            // Same rule as for locations: edited cost centers or ones added on the device.
            return Task.Run(() => DB.GetCostCenters().Where(x => x.HasChanged || x.IsNew == true));
        }

        public Task<IEnumerable<InventoryLocation>> GetAllLocations()
        {
            return Task.Run(() => DB.GetLocations());
        }

        public Task<IEnumerable<InventoryCostCenter>> GetAllCostCenters()
        {
            return Task.Run(() => DB.GetCostCenters());
        }

        public Task<IEnumerable<InventoryAsset>> GetAllAssets()
        {
            return Task.Run(() => DB.GetAssets());
        }

        public Task<IEnumerable<AssetOwner>> GetAllAssetOwners()
        {
            return Task.Run(() => DB.GetAssetOwners());
        }

        public Task<IEnumerable<InventoryLocation>> GetLocationsForFilter(string filter)
        {
            return Task.Run(() => DB.GetLocationsForCodeFilter(filter));
        }

        public Task<IEnumerable<InventoryCostCenter>> GetCostCentersForFilter(string filter)
        {
            return Task.Run(() => DB.GetCostCentersForCodeFilter(filter));
        }

        public Task<IEnumerable<InventoryAsset>> GetAssetsForFilter(string filter)
        {
            return Task.Run(() => DB.GetAssetsForCodeFilter(filter));
        }

        public Task<IEnumerable<AssetOwner>> GetAssetOwnersForFilter(string filter)
        {
            return Task.Run(() => DB.GetAssetOwnersForCodeFilter(filter));
        }

        public Task<IEnumerable<InventoryAsset>> GetChangedAssets(DateTime? changedFrom)
        {
            // The date is handed to the database query as is, and DB decides what a null date
            // selects. ClearHasChangedInfo reuses the same query.
            return Task.Run(() => DB.GetChangedInventoryAssets(changedFrom));
        }

        public Task<IEnumerable<InventoryCostCenter>> GetChangedCostCenters(DateTime? changedFrom)
        {
            return Task.Run(() => DB.GetChangedInventoryCostCenters(changedFrom));
        }

        public Task<IEnumerable<InventoryLocation>> GetChangedInventoryLocations(DateTime? changedFrom)
        {
            return Task.Run(() => DB.GetChangedInventoryLocation(changedFrom));
        }

        public Task<Organization> GetOrganization(Guid? organizationId)
        {
            // Task.FromResult runs the query synchronously on the caller's thread before the task
            // is returned. A null id gives null without a query.
            return Task.FromResult(organizationId == null ? null : DB.GetOrganization(organizationId.Value));
        }

        public Task<Organization> GetOrganizationForCode(string code)
        {
            return Task.FromResult(DB.GetOrganizationForCode(code));
        }

        public Task<Organization> GetDefaultDeviceOrganization()
        {
            // Runs synchronously like GetOrganization and gives null when no valid default
            // organization is stored.
            return Task.FromResult(DefaultDeviceOrganization());
        }

        public Task<IEnumerable<Organization>> GetAllOrganizations()
        {
            return Task.Run(() => DB.GetOrganizations());
        }

        public Task<IEnumerable<Organization>> GetOrganizationsForFilter(string filter)
        {
            return Task.Run(() => DB.GetOrganizationsForCodeFilter(filter));
        }

        public IEnumerable<AccountProfile> GetAccountProfiles()
        {
            return DB.GetAccountProfiles();
        }

        private Organization DefaultDeviceOrganization()
        {
            // The DefaultOrganization device setting holds a Guid as text. A missing or unparsable
            // value gives null without a database call.
            return Guid.TryParse(GetDeviceValue(SettingKeys.DefaultOrganization), out Guid id) ? DB.GetOrganization(id) : null;
        }
        #endregion

        #region Counts and reports
        public int GetNumberOfTotalAssets()
        {
            return DB.GetNumberOfAssets();
        }

        public int GetNumberOfAuditedAssets()
        {
            return DB.GetNumberOfAuditedAssets();
        }

        public int GetNumberOfRemainingAssetsForLocationAndCC(InventoryLocation location, InventoryCostCenter costCenter)
        {
            // The false flag counts assets still to audit at this location and cost center; the
            // true flag below counts those already audited there.
            return DB.GetNumberOfAssets(location, costCenter, false);
        }

        public int GetNumberOfAuditedAssetsForLocationAndCC(InventoryLocation location, InventoryCostCenter costCenter)
        {
            return DB.GetNumberOfAssets(location, costCenter, true);
        }

        public int GetNumberOfTotalLocations()
        {
            return DB.GetNumberOfLocations();
        }

        public int GetNumberOfVisitedLocations()
        {
            return DB.GetNumberOfVisitedLocations();
        }

        public int GetNumberOfRemainingLocations()
        {
            return DB.GetNumberOfRemainingLocations();
        }

        public int GetNumberOfAddedAssets()
        {
            return DB.GetNumberOfAddedAssets();
        }

        public int GetNumberOfMovedAssets()
        {
            return DB.GetNumberOfMovedAssets();
        }

        public int GetNumberOfWrittenOffAssets()
        {
            return DB.GetNumberOfWriteOffAssets();
        }

        public int GetNumberOfCostCenters()
        {
            return DB.GetNumberOfCostCenters();
        }

        public int GetNumberOfAssetOwners()
        {
            return DB.GetNumberOfAssetOwners();
        }

        public int GetNumberOfOrganizations()
        {
            return DB.GetNumberOfOrganizations();
        }

        public int GetUnsyncedAuditedAssetsCount()
        {
            // The count comes from the database alone and has no server call.
            return DB.GetNumberOfUnsyncedAuditedAssets();
        }

        public Task<IEnumerable<ReportEntity>> GetReportData(ReportType type, string filter)
        {
            return Task.Run(() =>
            {
                // Each report type has its own database query with the same text filter. AllAssets
                // and any type not listed here fall to the default branch.
                switch (type)
                {
                    case ReportType.AuditedAssets: return DB.GetAuditedAssetsForReport(filter);
                    case ReportType.AllLocations: return DB.GetAllLocationsForReport(filter);
                    case ReportType.VisitedLocations: return DB.GetVisitedLocationsForReport(filter);
                    case ReportType.RemainingLocations: return DB.GetRemainingLocationsForReport(filter);
                    case ReportType.AddedAssets: return DB.GetAddedAssetsForReport(filter);
                    case ReportType.MovedAssets: return DB.GetMovedAssetsForReport(filter);
                    case ReportType.WriteOffAssets: return DB.GetWriteOffAssetsForReport(filter);
                    // Any report type without its own case gets every asset, filtered.
                    default: return DB.GetAllAssetsForReport(filter);
                }
            });
        }
        #endregion

        #region Audit and saves
        /// <summary>
        /// An asset already audited at this location and cost center is left as it is.
        /// </summary>
        public AuditStatus AuditAsset(AccountUser user, InventoryLocation location, InventoryCostCenter costCenter, InventoryAsset asset, Model.Enums.AuditType auditType)
        {
            // The audit fields are set on the passed object before the save. If the save throws or
            // writes no row, the in-memory asset still carries them, while the caller gets Error.
            try
            {
                // Codes are compared with null-safe access, so a null location or cost center
                // matches a stored null. For example, an asset audited at L1/CC1 and scanned again
                // at L1/CC1 is AlreadyAudited, while a scan at L1/CC2 audits it again and
                // overwrites the time, user and place.
                if (asset.AuditTime != null && asset.ActualLocation == location?.Code && asset.ActualCostCenter == costCenter?.Code)
                {
                    return AuditStatus.AlreadyAudited;
                }

                // Audit time is stored in UTC. The type is stored as its enum number.
                asset.AuditTime = DateTime.UtcNow;
                asset.AuditUser = user?.Id;
                asset.AuditType = (int)auditType;
                asset.ActualLocation = location?.Code;
                asset.ActualCostCenter = costCenter?.Code;

                // SaveOrUpdate returns the number of rows written, so zero rows gives Error as
                // well as an exception does.
                return DB.SaveOrUpdate(asset) > 0 ? AuditStatus.Ok : AuditStatus.Error;
            }
            catch (Exception e)
            {
                // asset?.Code keeps the log message itself from throwing when the asset is null.
                LogError("AuditAsset", "Error auditing asset " + asset?.Code, e);
                return AuditStatus.Error;
            }
        }

        public bool SaveAssetDetails(InventoryAsset asset)
        {
            // Details go through the shared Save, so a failure appears only as false, with the
            // exception logged.
            return Save(asset) == SaveStatus.Success;
        }

        public SaveStatus SaveNewLocation(InventoryLocation location, bool checkForDuplicates)
        {
            // A location without an Id is compared as Guid.Empty. Any stored row using the code,
            // either as its code or as its pending new code, then makes it a duplicate.
            if (checkForDuplicates && !IsNewLocationCodeUnique(location.Code, location.Id ?? Guid.Empty))
            {
                return SaveStatus.DuplicateFound;
            }
            return Save(location);
        }

        public SaveStatus SaveNewCostCenter(InventoryCostCenter costCenter, bool checkForDuplicates)
        {
            // Same duplicate rule as SaveNewLocation, applied to cost center codes.
            if (checkForDuplicates && !IsNewCostCenterCodeUnique(costCenter.Code, costCenter.Id ?? Guid.Empty))
            {
                return SaveStatus.DuplicateFound;
            }
            return Save(costCenter);
        }

        public SaveStatus SaveInventory(Inventory inventory, bool checkForDuplicates)
        {
            // An inventory is a duplicate only when its id is already stored; an inventory without
            // an id skips the check.
            if (checkForDuplicates && inventory.Id != null && DB.GetInventory(inventory.Id.Value) != null)
            {
                return SaveStatus.DuplicateFound;
            }
            // Saved with isFromSync true, the flag Store and GetInventoriesFromServer also use for
            // rows that come from the server.
            return Save(inventory, true);
        }

        public bool IsNewAssetCodeUnique(string newCode, Guid id, string organizationCode)
        {
            // A new asset code must be unused within the organization, both as a synced code and
            // as a pending new code, by any other asset.
            return IsUnique(id, DB.GetInventoryAssetForCode(newCode, organizationCode), DB.GetInventoryAssetForNewCode(newCode, organizationCode));
        }

        public bool IsNewLocationCodeUnique(string newCode, Guid id)
        {
            return IsUnique(id, DB.GetInventoryLocationForCode(newCode), DB.GetInventoryLocationForNewCode(newCode));
        }

        public bool IsNewCostCenterCodeUnique(string newCode, Guid id)
        {
            return IsUnique(id, DB.GetInventoryCostCenterForCode(newCode), DB.GetInventoryCostCenterForNewCode(newCode));
        }

        private static bool IsUnique(Guid id, params EntityWithId[] found)
        {
            // Each row found must be either absent or the entity itself. For example, renaming
            // asset A to "X9" fails when asset B holds "X9", but succeeds when the only match is
            // A. With no rows passed, All returns true.
            return found.All(x => x == null || x.Id == id);
        }

        private SaveStatus Save(EntityWithId entity, bool isFromSync = false)
        {
            try
            {
                // isFromSync is forwarded to the database. Zero rows written counts as Error, just
                // like an exception.
                return DB.SaveOrUpdate(entity, isFromSync) > 0 ? SaveStatus.Success : SaveStatus.Error;
            }
            catch (Exception e)
            {
                // Exceptions do not reach callers; they are logged with the entity's type name and
                // reported as Error.
                LogError("Save", "Error saving " + entity.GetType().Name, e);
                return SaveStatus.Error;
            }
        }

        public bool SaveNewAssetImage(InventoryAssetImage image)
        {
            return Save(image) == SaveStatus.Success;
        }

        public bool UpdateAssetImage(InventoryAssetImage entity)
        {
            return Save(entity) == SaveStatus.Success;
        }

        public bool DeleteAssetImage(InventoryAssetImage entity)
        {
            // Deletion bypasses Save, so the database's own result is returned and its exceptions
            // are not caught here.
            return DB.DeleteAssetImage(entity);
        }

        public Task<IEnumerable<InventoryAssetImage>> GetImagesForAsset(InventoryAsset asset)
        {
            return Task.Run(() => DB.GetAssetImagesForAsset(asset));
        }

        public Task<IEnumerable<InventoryAssetImage>> GetAllAssetImages()
        {
            return Task.Run(() => DB.GetAssetImages());
        }

        public int GetNumberOfImagesForAsset(InventoryAsset asset)
        {
            return DB.GetNumberOfImagesForAsset(asset);
        }

        public int GetTotalNumberOfImages()
        {
            return DB.GetTotalNumberOfImages();
        }

        public bool IsImageHistorySupported()
        {
            return Com.IsImageHistorySupported();
        }

        public async Task<InventoryAssetImage> GetInventoryAssetImage(Guid inventoryId, Guid assetId, Guid imageId, bool fetchOnline)
        {
            if (fetchOnline)
            {
                // Online fetches ask the server for the single image; a failed response gives null
                // rather than falling back to the local copy.
                var resp = await Com.GetImage(new AssetImageRequest { InventoryId = inventoryId, AssetId = assetId, ImageId = imageId });
                return resp.Status ? resp.Data : null;
            }

            try
            {
                // Offline, only the image id is used; the inventory and asset ids serve the online
                // request only.
                return DB.GetAssetImage(imageId);
            }
            catch (InvalidOperationException)
            {
                // An InvalidOperationException from the local query is treated as "no such image"
                // and gives null.
                return null;
            }
        }

        public Task<PaginatedAssetImagesResponse> GetOnlineImagesForAsset(InventoryAsset asset)
        {
            // asset.Id.Value throws InvalidOperationException for an asset without an id, so only
            // stored assets can be listed online.
            return Com.GetListOfImages(new AssetImagesRequest { InventoryId = asset.Inventory, AssetId = asset.Id.Value });
        }

        public bool DropDatabase()
        {
            return DB.ClearDatabase();
        }

        public bool ReloadDatabase()
        {
            return DB.ReloadDatabase();
        }

        public Task<bool> IsDatabaseActive()
        {
            return Task.FromResult(DB.IsDatabaseActive());
        }

        public bool CheckDefaultSettings()
        {
            // A negative result from CheckDefaultSettings counts as failure; zero or more counts
            // as success.
            return DB.CheckDefaultSettings() >= 0;
        }

        /// <summary>
        /// Until the first sync has stored an account and an inventory the app has nothing to work on.
        /// </summary>
        public bool IsInitialSyncRequired()
        {
            // Either a missing inventory or a missing account means the first sync is still
            // needed.
            return GetCurrentInventory() == null || DB.GetCurrentAccount() == null;
        }

        /// <summary>
        /// Clears what belongs to one inventory; organizations, users and settings stay.
        /// </summary>
        public Task<bool> ClearInventoryEntities()
        {
            return Task.Run(() =>
            {
                // The tables are cleared one after another. An exception stops at that table,
                // leaves the later ones as they were, and returns false after logging.
                try
                {
                    // Images go first, then assets, locations, cost centers, owners and finally
                    // the inventory row itself.
                    DB.ClearTable<InventoryAssetImage>();
                    DB.ClearTable<InventoryAsset>();
                    DB.ClearTable<InventoryLocation>();
                    DB.ClearTable<InventoryCostCenter>();
                    DB.ClearTable<AssetOwner>();
                    DB.ClearTable<Inventory>();
                    return true;
                }
                catch (Exception e)
                {
                    LogError("ClearInventoryEntities", "Error clearing inventory entities", e);
                    return false;
                }
            });
        }

        public Task<bool> ClearEntity<T>()
        {
            // A negative result from ClearTable gives false.
            return Task.Run(() => DB.ClearTable<T>() >= 0);
        }

        /// <summary>
        /// Called once the server has processed the pushed changes, so they are not sent again.
        /// </summary>
        public Task<StatusResult> ClearHasChangedInfo(DateTime? lastSuccessfulSyncDate)
        {
            return Task.Run(() =>
            {
                try
                {
                    // The asset list is cast to the InventoryEntity base type so the cost center
                    // and location lists can be joined to it and cleared in one batch.
                    var changed = DB.GetChangedInventoryAssets(lastSuccessfulSyncDate).Cast<InventoryEntity>()
                        .Concat(DB.GetChangedInventoryCostCenters(lastSuccessfulSyncDate))
                        .Concat(DB.GetChangedInventoryLocation(lastSuccessfulSyncDate)).ToList();
                    // Only the in-memory flags change here; UpdateBatch below writes them back.
                    changed.ForEach(x => x.HasChanged = false);
                    DB.UpdateBatch(changed);
                    return StatusResult.Success();
                }
                catch (Exception e)
                {
                    LogError("ClearHasChangedInfo", "Error clearing changed flags", e);
                    return new StatusResult(false, e.Message);
                }
            });
        }

        public SyncHistory GetLastSync()
        {
            // Sorted in memory by CreatedDate, newest first; null when there is no history.
            return DB.GetSyncHistory().OrderByDescending(x => x.CreatedDate).FirstOrDefault();
        }

        public SyncHistory GetLastSync(Guid inventoryId)
        {
            // Same newest-first rule, limited to one inventory's syncs.
            return DB.GetSyncHistory().Where(x => x.Inventory == inventoryId).OrderByDescending(x => x.CreatedDate).FirstOrDefault();
        }

        public SyncHistory GetSyncById(Guid syncId)
        {
            // Matched on the server's synchronization id, not the local row id; null when absent.
            return DB.GetSyncHistory().FirstOrDefault(x => x.SynchronizationId == syncId);
        }

        public Task<bool> SaveSyncHistory(SyncHistory history)
        {
            return Task.FromResult(Save(history) == SaveStatus.Success);
        }

        public SupportedLanguage GetLanguage(Guid langId)
        {
            // An InvalidOperationException from the lookup is treated as an unknown language and
            // gives null.
            try
            {
                return DB.GetSupportedLanguage(langId);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        public Task<bool> AnySupportedLanguages()
        {
            return Task.FromResult(DB.GetSupportedLanguages().Any());
        }
        #endregion

        #region Settings and permissions
        public Setting GetSetting(SettingKeys key)
        {
            // The key's type picks the table. Profile and account rows are looked up for the
            // current profile and account ids, and any other type reads a device setting.
            switch (key.Type)
            {
                case SettingType.Profile: return DB.GetProfileSetting(key.Key, CurrentProfileId);
                case SettingType.Account: return DB.GetAccountSetting(key.Key, CurrentAccountId);
                default: return DB.GetDeviceSetting(key.Key);
            }
        }

        public bool SaveDeviceSetting(DeviceSetting setting)
        {
            return Save(setting) == SaveStatus.Success;
        }

        public bool SaveProfileSetting(ProfileSetting setting)
        {
            // A setting passed without a profile is attached to the current profile before it is
            // saved.
            if (setting.Profile == Guid.Empty)
            {
                setting.Profile = CurrentProfileId;
            }
            return Save(setting) == SaveStatus.Success;
        }

        public Task<IEnumerable<Setting>> GetFilteredProfileSettings()
        {
            // Only keys listed in SettingKeys.AllSettings are returned, so stored keys the app
            // does not define are hidden.
            return Task.Run(() => DB.GetProfileSettings(CurrentProfileId).Where(IsKnownSetting).Cast<Setting>());
        }

        public Task<IEnumerable<Setting>> GetFilteredAccountSettings()
        {
            return Task.Run(() => DB.GetAccountSettings(CurrentAccountId).Where(IsKnownSetting).Cast<Setting>());
        }

        private static bool IsKnownSetting(Setting setting)
        {
            // Keys are compared exactly, so a differently cased key is not known.
            return SettingKeys.AllSettings.Any(x => x.Key == setting.Key);
        }

        public Permission IsManualAuditAllowed()
        {
            return GetPermission(SettingKeys.AllowManualAudit);
        }

        public Permission IsDiplayReauditNotification()
        {
            return GetPermission(SettingKeys.AssetReauditNotification);
        }

        public Permission IsAllowAssetLocationMove()
        {
            return GetPermission(SettingKeys.AssetLocationMove);
        }

        public Permission IsAllowAssetCostCenterMove()
        {
            return GetPermission(SettingKeys.AssetCostCenterMove);
        }

        public Permission IsAllowAddLocation()
        {
            return GetPermission(SettingKeys.AllowAddLocation);
        }

        public Permission IsAllowAddCostCenter()
        {
            return GetPermission(SettingKeys.AllowAddCostCenter);
        }

        public Permission IsAllowRenameLocation()
        {
            return GetPermission(SettingKeys.AllowRenameLocation);
        }

        public Permission IsAllowAddAsset()
        {
            return GetPermission(SettingKeys.AllowAddAsset);
        }

        public Permission IsAllowRenameAsset()
        {
            return GetPermission(SettingKeys.AllowRenameAsset);
        }

        public Permission IsAllowChangeAssetCode()
        {
            return GetPermission(SettingKeys.AllowChangeAssetCode);
        }

        public Permission IsAllowAuditWhenNoCostCenterIsSelected()
        {
            return GetPermission(SettingKeys.AllowAuditWhenNoCostCenterIsSelected);
        }

        public Permission IsAllowCameraCapture()
        {
            return GetPermission(SettingKeys.AllowCameraCapture);
        }

        /// <summary>
        /// Stored as the Permission number ("0" No, "1" Yes, "2" Ask) or its name. No row gives
        /// Missing, any other value Unknown.
        /// </summary>
        private Permission GetPermission(SettingKeys key)
        {
            // A missing row and a row with a null value both give Missing.
            string value = GetSetting(key)?.SettingValue;
            if (value == null)
            {
                return Permission.Missing;
            }
            // Enum.TryParse also accepts numbers that match no member, so IsDefined is checked as
            // well. For example, "Ask" or "ask" parses to Ask, "7" parses but is undefined and
            // gives Unknown, and "" fails to parse and gives Unknown.
            return Enum.TryParse(value, true, out Permission permission) && Enum.IsDefined(typeof(Permission), permission) ? permission : Permission.Unknown;
        }

        public bool UserHasClaim(string claimType)
        {
            return DB.UserHasClaim(claimType);
        }

        public bool IsShowUnknownTags()
        {
            // Only the exact text "1" switches the option on; any other value, or no row, leaves
            // it off.
            return GetSetting(SettingKeys.ShowUnknownTags)?.SettingValue == "1";
        }

        public bool IsShowDoneTags()
        {
            return GetSetting(SettingKeys.ShowDoneTags)?.SettingValue == "1";
        }

        public bool IsClearCostCenterAfterLocationMove()
        {
            return GetSetting(SettingKeys.ClearCostCenterAfterLocationChange)?.SettingValue == "1";
        }

        public int GetLocationCodeLength()
        {
            return GetNumber(SettingKeys.LocationCodeLength);
        }

        public int GetCostCenterCodeLength()
        {
            return GetNumber(SettingKeys.CostCenterLength);
        }

        public int GetAssetCodeLength()
        {
            return GetNumber(SettingKeys.AssetCodeLength);
        }

        public int GetAssetOwnerCodeLength()
        {
            return GetNumber(SettingKeys.AssetOwnerCodeLength);
        }

        private int GetNumber(SettingKeys key)
        {
            // A missing row or non-numeric text gives 0. For example, "8" gives 8 and "eight"
            // gives 0.
            return int.TryParse(GetSetting(key)?.SettingValue, out int value) ? value : 0;
        }

        /// <summary>
        /// CodeLengthRule holds the AuditMode (number or name); anything but DynamicLength is fixed.
        /// </summary>
        public AuditMode GetCurrentAuditMode(Guid accountId)
        {
            // Reads the account setting for the accountId passed in, not for the stored current
            // account.
            string value = DB.GetAccountSetting(SettingKeys.CodeLengthRule.Key, accountId)?.SettingValue;
            // Only a value parsing to DynamicLength gives dynamic mode. Null, unknown text and any
            // other mode all give FixedLength.
            return Enum.TryParse(value, true, out AuditMode mode) && mode == AuditMode.DynamicLength ? AuditMode.DynamicLength : AuditMode.FixedLength;
        }

        public bool UpdateLastUsername(string username)
        {
            return SetDeviceValue(SettingKeys.LastUsername, username);
        }

        public string GetLastUsername()
        {
            return GetDeviceValue(SettingKeys.LastUsername);
        }

        public void StoreLastConnectedReader(string readerName)
        {
            SetDeviceValue(SettingKeys.LastConnectedReader, readerName);
        }

        public string GetLastConnectedReader()
        {
            return GetDeviceValue(SettingKeys.LastConnectedReader);
        }

        public bool IsDemoMode()
        {
            // Only SyncMethod "1" means demo. The default "2" written by DefaultSettings is not
            // demo, and neither is a missing row.
            return GetDeviceValue(SettingKeys.SyncMethod) == "1";
        }

        /// <summary>
        /// The device id is kept once read, as a setting.
        /// </summary>
        public bool CheckSerialNumber()
        {
            // Short-circuits, so the device id is read and saved only when none is stored yet. The
            // result is true when an id exists or was just saved.
            return !string.IsNullOrEmpty(GetDeviceValue(SettingKeys.DeviceId)) || SetDeviceValue(SettingKeys.DeviceId, App.Helper.DeviceInfo.GetDeviceId());
        }

        public bool CheckSoundSettings()
        {
            // All three device settings need a row; their values are not checked.
            return new[] { SettingKeys.BeepIntensity, SettingKeys.SuccessVibrateEnabled, SettingKeys.ErrorVibrateEnabled }.All(x => GetDeviceValue(x) != null);
        }

        public bool CheckRFIDSettings()
        {
            // Both RFID device settings need a row, whatever their values.
            return new[] { SettingKeys.RfidReaderType, SettingKeys.RfidPower }.All(x => GetDeviceValue(x) != null);
        }

        /// <summary>
        /// RFID needs the FIND_RFID module in an active account licence.
        /// </summary>
        public bool IsRFIDEnabled()
        {
            var account = DB.GetCurrentAccount();
            // LicenseModules is a comma-separated list, and a null list counts as empty. Entries
            // are trimmed before comparison, so "X, FIND_RFID" matches while "find_rfid" does not.
            return account != null && account.LicenseStatus == AccountLicenseStatus.Active
                && (account.LicenseModules ?? "").Split(',').Any(x => x.Trim() == LicenseModules.FIND_RFID.ToString());
        }

        /// <summary>
        /// RFID follows the account's licence alone: a test enables nothing.
        /// </summary>
        public bool EnableTestRFID()
        {
            // Returns false on every call.
            return false;
        }

        public bool UpdateSettingForTest(string key, Permission value)
        {
            // Writes the current profile's setting, creating the row with the key and profile when
            // it is missing.
            var setting = DB.GetProfileSetting(key, CurrentProfileId) ?? new ProfileSetting { Key = key, Profile = CurrentProfileId };
            // Stored as the enum's number in text form, which GetPermission parses back.
            setting.SettingValue = ((int)value).ToString();
            return Save(setting) == SaveStatus.Success;
        }

        /// <summary>
        /// Guid.Empty when no account is stored, so account setting lookups then use the empty id.
        /// </summary>
        private Guid CurrentAccountId => DB.GetCurrentAccount()?.Id ?? Guid.Empty;
        /// <summary>
        /// The first stored profile is current; SyncCurrentUser clears the table and stores a
        /// single profile.
        /// </summary>
        private Guid CurrentProfileId => DB.GetAccountProfiles().FirstOrDefault()?.Id ?? Guid.Empty;

        /// <summary>
        /// Null means no row or a null value; CheckSoundSettings, CheckRFIDSettings and others read
        /// null as missing.
        /// </summary>
        private string GetDeviceValue(SettingKeys key)
        {
            return DB.GetDeviceSetting(key.Key)?.SettingValue;
        }

        private bool SetDeviceValue(SettingKeys key, string value)
        {
            // Insert-or-update: a missing row is created with the key, then the value is set and
            // saved through Save.
            var setting = DB.GetDeviceSetting(key.Key) ?? new DeviceSetting { Key = key.Key };
            setting.SettingValue = value;
            return Save(setting) == SaveStatus.Success;
        }
        #endregion

        #region Help
        /// <summary>
        /// One page per helpTitleN/helpTextN pair of HelpResources, from N = 1 until a title is
        /// missing; a helpLinkN text adds a button opening the Cloud server's site. The first page
        /// offers skip and next, the last one demo and finish, the others back and next.
        /// </summary>
        public HelpModel GetInitialHelp()
        {
            // Pages are collected first because the button choice below needs the final page
            // count.
            var pages = new List<HelpPage>();
            string title;
            // ResourceManager.GetString returns null for a missing name, so counting stops at the
            // first gap. For example, with helpTitle1 to helpTitle3 present and helpTitle4 missing
            // there are three pages, even if helpTitle5 exists.
            for (int i = 1; (title = HelpResources.ResourceManager.GetString("helpTitle" + i, HelpResources.Culture)) != null; i++)
            {
                // A page whose helpTextN is missing still gets a text element, with a null value.
                var elements = new List<HelpElement> { new HelpTextElement { Value = HelpResources.ResourceManager.GetString("helpText" + i, HelpResources.Culture), Size = HelpTextSize.Normal } };
                var link = HelpResources.ResourceManager.GetString("helpLink" + i, HelpResources.Culture);
                if (link != null)
                {
                    // The button shows the link resource as its Value and opens the Cloud server
                    // URL held in ActionValue, so DemoServerUrl plays no part here.
                    elements.Add(new HelpButtonElement { Action = HelpButtonActionType.OpenUrl, Value = link, ActionValue = LorreDor.Constants.CloudServerUrl });
                }
                pages.Add(new HelpPage { PageNumber = i, Title = title, Elements = elements });
            }

            foreach (var page in pages)
            {
                // With three pages: page 1 gets SKIP and NEXT, page 2 BACK and NEXT, page 3 DEMO
                // and FINISH. A single page is both first and last, and since the last-page test
                // comes first it gets DEMO and FINISH.
                bool last = page.PageNumber == pages.Count;
                page.ActionLeft = HelpButton(last ? HelpButtonStaticAction.DEMO : page.PageNumber == 1 ? HelpButtonStaticAction.SKIP : HelpButtonStaticAction.BACK);
                page.ActionRight = HelpButton(last ? HelpButtonStaticAction.FINISH : HelpButtonStaticAction.NEXT);
            }

            return new HelpModel { Pages = pages };
        }

        private static HelpButtonElement HelpButton(HelpButtonStaticAction action)
        {
            // Static buttons carry the enum member's name, such as "NEXT", as their ActionValue
            // text.
            return new HelpButtonElement { Action = HelpButtonActionType.Static, ActionValue = action.ToString() };
        }
        #endregion

        #region Session and login
        public async Task<LoginResult> CheckLogin(string username, string password, string clientId)
        {
            // Only the server decides here; the local account and user copies are checked
            // separately by CheckLoggedinAccount.
            var resp = await Com.Login(username, password, clientId);
            if (resp.Status)
            {
                var success = LoginResult.Success();
                success.LoginStatus = LoginStatus.Successfull;
                success.UserDTO = resp.Data;
                // The server's username is preferred, and the typed one is used when the server
                // sends none.
                success.Username = resp.Data.Username ?? username;
                return success;
            }

            // The message comes from Describe, the same text Fail uses, and the status is then
            // chosen from the response.
            var result = LoginResult.Error(Describe(resp.Response));
            switch (resp.Response)
            {
                case ApiResponse.ConnectionError: result.LoginStatus = LoginStatus.ConnectionError; break;
                case ApiResponse.InvalidCredentials:
                case ApiResponse.Unauthorized:
                // Invalid credentials, unauthorized and bad request all count as a wrong login for
                // the caller.
                case ApiResponse.BadRequest: result.LoginStatus = LoginStatus.IncorrectLogin; break;
                case ApiResponse.InvalidLicense: result.LoginStatus = LoginStatus.InvalidLicense; break;
                // Any other failed response counts as a general login request error.
                default: result.LoginStatus = LoginStatus.LoginRequestError; break;
            }
            return result;
        }

        /// <summary>
        /// Checks the synced copy: the mobile user (or the one user named "username@..."), active,
        /// in an account whose licence is Active.
        /// </summary>
        public LoginResult CheckLoggedinAccount(string username)
        {
            // The exact username is tried first; the true flag is passed to both user lookups.
            var user = DB.GetAccountUser(username, true);
            if (user == null)
            {
                var users = DB.GetAccountUserByPrefix(username, true).ToList();
                // If more than one stored user begins with the typed name, the choice is ambiguous
                // and no user is picked.
                if (users.Count > 1)
                {
                    return LoginAs(LoginStatus.MultipleAccountFound, null);
                }
                // Exactly one prefix match is taken as the user; no match leaves null for the
                // check below.
                user = users.FirstOrDefault();
            }

            if (user == null)
            {
                return LoginAs(LoginStatus.UserNotFound, null);
            }
            // IsActive looks only at the user's licence status.
            if (!IsActive(user))
            {
                return LoginAs(LoginStatus.UserNotActive, user);
            }

            // The user check runs before the account check, so a missing user is reported even
            // when no account is stored either.
            var account = DB.GetCurrentAccount();
            if (account == null)
            {
                return LoginAs(LoginStatus.AccountNotFound, user);
            }

            // The three tampered states share one status. Any other non-active licence status
            // gives InvalidLicense.
            switch (account.LicenseStatus)
            {
                case AccountLicenseStatus.Active:
                    return LoginAs(LoginStatus.Successfull, user);
                case AccountLicenseStatus.LicenseTampered:
                case AccountLicenseStatus.TerminalsTampered:
                case AccountLicenseStatus.UsersTampered:
                    return LoginAs(LoginStatus.TamperedLicense, user);
                default:
                    return LoginAs(LoginStatus.InvalidLicense, user);
            }
        }

        private static LoginResult LoginAs(LoginStatus status, AccountUser user)
        {
            // Only Successfull is built through LoginResult.Success(); every other status starts
            // from Error().
            var result = status == LoginStatus.Successfull ? LoginResult.Success() : LoginResult.Error();
            result.LoginStatus = status;
            result.User = user;
            // Username is null when no user was found.
            result.Username = user?.Username;
            return result;
        }

        private static bool IsActive(AccountUser user)
        {
            // Only the Activated licence status counts; a null user is inactive.
            return user != null && user.LicenseStatus == UserLicenseStatus.Activated;
        }

        /// <summary>
        /// Stores the session user and time, remembers the username and applies the user's
        /// language to the app texts.
        /// </summary>
        public Task<bool> CreateUserSession(string username, string locale, string credentials)
        {
            // The && chain stops at the first failed write and skips the later ones. A null
            // credentials argument skips its write without failing.
            bool saved = SetDeviceValue(SettingKeys.UserSession, username)
                && SetDeviceValue(SettingKeys.UserSessionTimestamp, DateTime.UtcNow.Ticks.ToString())
                && SetDeviceValue(SettingKeys.LastUsername, username)
                && (credentials == null || SetDeviceValue(SettingKeys.ADCredentials, credentials));

            try
            {
                // The culture is applied even when a session write failed. An empty locale keeps
                // the current culture.
                if (!string.IsNullOrEmpty(locale))
                {
                    AppResources.Culture = new CultureInfo(locale);
                }
            }
            catch (CultureNotFoundException e)
            {
                // An unknown locale name leaves the culture unchanged; the failure is logged but
                // does not change the result.
                LogError("CreateUserSession", "Unknown locale " + locale, e);
            }

            return Task.FromResult(saved);
        }

        public bool UpdateUserSession(string username)
        {
            // Only the stored session user's timestamp is refreshed; any other username gives
            // false without writing.
            return username == GetDeviceValue(SettingKeys.UserSession) && SetDeviceValue(SettingKeys.UserSessionTimestamp, DateTime.UtcNow.Ticks.ToString());
        }

        /// <summary>
        /// The session user, while the session is younger than SessionDuration and the user is
        /// still an active mobile user; else null.
        /// </summary>
        public AccountUser CheckUserSession()
        {
            string username = GetDeviceValue(SettingKeys.UserSession);
            // A missing or unparsable timestamp leaves ticks at 0, so the age is huge and the
            // session counts as expired.
            long.TryParse(GetDeviceValue(SettingKeys.UserSessionTimestamp), out long ticks);
            // For example, a session written 13 hours ago is older than 12 hours and gives null,
            // while one written 11 hours ago passes on to the user check.
            if (string.IsNullOrEmpty(username) || DateTime.UtcNow.Ticks - ticks > SessionDuration.Ticks)
            {
                return null;
            }

            // A live session still needs its user to be active in the synced users, so a user
            // deactivated by SyncUsers loses the session.
            var user = DB.GetAccountUser(username, true);
            return IsActive(user) ? user : null;
        }

        /// <summary>
        /// With checkIfStillExists the session is only deleted (and true returned) when its user
        /// is no longer an active mobile user, e.g. after SyncUsers.
        /// </summary>
        public Task<bool> DeleteUserSession(bool checkIfStillExists)
        {
            // A missing session user becomes "" before the lookup, so the query never receives a
            // null name.
            if (checkIfStillExists && IsActive(DB.GetAccountUser(GetDeviceValue(SettingKeys.UserSession) ?? "", true)))
            {
                return Task.FromResult(false);
            }

            // Both device rows are deleted, whatever the user's state, when checkIfStillExists is
            // false or the user is not active.
            DB.DeleteDeviceSetting(SettingKeys.UserSession);
            DB.DeleteDeviceSetting(SettingKeys.UserSessionTimestamp);
            return Task.FromResult(true);
        }

        public bool SyncedAccountDifferent(Guid newAccountId)
        {
            var account = DB.GetCurrentAccount();
            // No stored account gives false, so the very first sync never counts as a different
            // account.
            return account != null && account.Id != newAccountId;
        }

        /// <summary>
        /// Stores the account (with its licence as the server reports it), the current user, the
        /// profile, both setting sets and the claims, replacing what was stored before.
        /// </summary>
        public async Task<CurrentUserResult> SyncCurrentUser()
        {
            var resp = await Com.GetCurrentUserProfile();
            // A failed response leaves every stored table as it was.
            if (!resp.Status)
            {
                return Fail(CurrentUserResult.Error(), resp.Response);
            }

            try
            {
                var dto = resp.Data;
                // The account and profile tables are emptied first, so one row of each stays after
                // the save.
                DB.ClearTable<Account>();
                DB.SaveOrUpdate(new Account { Id = dto.AccountId, LicenseStatus = dto.LicenseStatus, LicenseModules = dto.LicenseModules });
                DB.ClearTable<AccountProfile>();
                DB.SaveOrUpdate(new AccountProfile { Id = dto.ProfileId });

                var user = dto.User;
                // The user is stored with SaveOrUpdate, so the user table is not cleared here.
                DB.SaveOrUpdate(user);

                DB.ClearTable<AccountSetting>();
                // Account settings keep the account id each DTO entry carries.
                DB.InsertBatch(dto.AccountSettings.Select(x => new AccountSetting { Key = x.Key, SettingValue = x.Value, Account = x.AccountId }).ToList());
                DB.ClearTable<ProfileSetting>();
                // Profile settings all get dto.ProfileId, and a null list stores none.
                DB.InsertBatch((dto.ProfileSettings ?? new List<SettingDTO>()).Select(x => new ProfileSetting { Key = x.Key, SettingValue = x.Value, Profile = dto.ProfileId }).ToList());
                DB.ClearTable<CurrentUserClaim>();
                // Claims are replaced as a whole; a null list leaves the claims table empty.
                DB.InsertClaims(dto.Claims ?? new List<CurrentUserClaim>());

                return CurrentUserResult.Success(dto, user);
            }
            catch (Exception e)
            {
                LogError("SyncCurrentUser", "Error storing the current user", e);
                return CurrentUserResult.Error(e.Message);
            }
        }

        /// <summary>
        /// Replaces the stored users with the server's list.
        /// </summary>
        public async Task<StatusResult> SyncUsers()
        {
            var resp = await Com.GetUsers();
            if (!resp.Status)
            {
                return Fail(new StatusResult(false), resp.Response);
            }

            try
            {
                // The stored users are removed before the insert, so after success only the
                // server's list remains.
                DB.ClearTable<AccountUser>();
                // resp.Data.Data holds the response's user items, each copied into an AccountUser
                // by Map.
                DB.InsertBatch(resp.Data.Data.Select(Map<AccountUser>).ToList());
                return StatusResult.Success();
            }
            catch (Exception e)
            {
                LogError("SyncUsers", "Error storing users", e);
                return new StatusResult(false, e.Message);
            }
        }

        public async Task<StatusResult> SyncLanguages()
        {
            var resp = await Com.GetSupportedLanguages();
            if (!resp.Status)
            {
                return Fail(new StatusResult(false), resp.Response);
            }

            try
            {
                DB.ClearTable<SupportedLanguage>();
                // A null list leaves the languages table empty rather than failing.
                DB.InsertBatch(resp.Data ?? new List<SupportedLanguage>());
                return StatusResult.Success();
            }
            catch (Exception e)
            {
                LogError("SyncLanguages", "Error storing languages", e);
                return new StatusResult(false, e.Message);
            }
        }

        /// <summary>
        /// The local session ends whether or not the server could be told.
        /// </summary>
        public async Task<StatusResult> LogoutDevice(string deviceId)
        {
            var resp = await Com.LogoutDevice(deviceId);
            // The session is removed without the still-exists check, right after the server call
            // returns and whatever its result.
            await DeleteUserSession(false);
            // A failed server logout is still reported as a failure, even though the local session
            // is already gone.
            return resp.Status ? StatusResult.Success() : Fail(new StatusResult(false), resp.Response);
        }
        #endregion

        #region Sync
        /// <summary>
        /// No synchronization on the server (not found) is a success with no Synchronization.
        /// </summary>
        public async Task<SyncResult> GetLastSuccessfulSync(string terminalId)
        {
            var resp = await Com.GetLastSuccessfulSync(terminalId);
            // NotFound is checked before ToSyncResult, which would otherwise report it as a
            // failure.
            return resp.Response == ApiResponse.NotFound ? SyncResult.Success() : ToSyncResult(resp);
        }

        public async Task<SyncResult> StartNewSynchronization(string terminalId)
        {
            return ToSyncResult(await Com.StartNewSynchronization(terminalId));
        }

        public async Task<SyncResult> SetSyncTransferedStatus(Guid synchronizationId)
        {
            return ToSyncResult(await Com.SetSyncTransferedStatus(synchronizationId));
        }

        public async Task<SyncResult> SetSyncFinishedStatus(Guid synchronizationId, Guid lastSyncUserId, AppVersion appVersion, string osVersion, string deviceModel)
        {
            // Only the version name is sent, and a null appVersion sends null.
            return ToSyncResult(await Com.SetSyncFinishedStatus(synchronizationId, lastSyncUserId, appVersion?.VersionName, osVersion, deviceModel));
        }

        /// <summary>
        /// Shared by the four sync calls above: a success carries the server's synchronization, and
        /// a failure gets Fail's message and expiry flag.
        /// </summary>
        private static SyncResult ToSyncResult(SynchronizationResponse resp)
        {
            if (!resp.Status)
            {
                return Fail(SyncResult.Error(), resp.Response);
            }
            var result = SyncResult.Success();
            result.Synchronization = resp.Data;
            return result;
        }

        public async Task<SyncStatusResult> GetSynchronizationStatus(Guid syncId)
        {
            var resp = await Com.GetSyncStatus(syncId);
            if (!resp.Status)
            {
                return Fail(SyncStatusResult.Error(), resp.Response);
            }
            var result = SyncStatusResult.Success();
            // Only the status of the returned data is kept in the result.
            result.SyncStatus = resp.Data.Status;
            return result;
        }

        public async Task<StatusResult> GetServersActiveInventory()
        {
            var resp = await Com.GetServersActiveInventory();
            if (!resp.Status)
            {
                return Fail(new StatusResult(false), resp.Response);
            }
            // A successful response with no data means the server has no active inventory; this
            // gets its own message instead of Describe's.
            if (resp.Data == null)
            {
                return new StatusResult(false, AppResources.msgSyncErrorNoActiveInventory);
            }
            // The InventoryResult subclass carries the mapped inventory, so callers read it by
            // casting the StatusResult.
            return new InventoryResult(true, "") { Data = Map<Inventory>(resp.Data) };
        }

        public async Task<StatusResult> GetInventoriesFromServer()
        {
            var resp = await Com.GetInventories();
            if (!resp.Status)
            {
                return Fail(new StatusResult(false), resp.Response);
            }
            // Each listed inventory is inserted or updated on its own, as coming from the sync.
            resp.Data.Data.ForEach(x => DB.SaveOrUpdate(Map<Inventory>(x), true));
            return StatusResult.Success();
        }

        public async Task<StatusResult> GetAssetsFromServer(Guid inventoryId, DateTime? lastSuccessfulSyncDate, int page, bool isInitialSync)
        {
            var resp = await Com.GetAssets(PageRequest(inventoryId, lastSuccessfulSyncDate, page));
            // A successful page is stored at once; a failed one stores nothing and returns Fail's
            // result.
            return resp.Status ? Store<InventoryAsset>(page, resp.Data.Data, resp.Data.TotalCount, inventoryId, isInitialSync) : Fail(PaginatedResult.Error(), resp.Response);
        }

        public async Task<StatusResult> GetAssetOwnersFromServer(Guid inventoryId, DateTime? lastSuccessfulSyncDate, int page, bool isInitialSync)
        {
            var resp = await Com.GetAssetOwners(PageRequest(inventoryId, lastSuccessfulSyncDate, page));
            return resp.Status ? Store<AssetOwner>(page, resp.Data.Data, resp.Data.TotalCount, inventoryId, isInitialSync) : Fail(PaginatedResult.Error(), resp.Response);
        }

        public async Task<StatusResult> GetLocationsFromServer(Guid inventoryId, DateTime? lastSuccessfulSyncDate, int page, bool isInitialSync)
        {
            var resp = await Com.GetLocations(PageRequest(inventoryId, lastSuccessfulSyncDate, page));
            return resp.Status ? Store<InventoryLocation>(page, resp.Data.Data, resp.Data.TotalCount, inventoryId, isInitialSync) : Fail(PaginatedResult.Error(), resp.Response);
        }

        public async Task<StatusResult> GetCostCentersFromServer(Guid inventoryId, DateTime? lastSuccessfulSyncDatem, int page, bool isInitialSync)
        {
            var resp = await Com.GetCostCenters(PageRequest(inventoryId, lastSuccessfulSyncDatem, page));
            return resp.Status ? Store<InventoryCostCenter>(page, resp.Data.Data, resp.Data.TotalCount, inventoryId, isInitialSync) : Fail(PaginatedResult.Error(), resp.Response);
        }

        public async Task<StatusResult> GetOrganizationsFromServer(DateTime? lastSuccessfulSyncDate, int page)
        {
            var resp = await Com.GetOrganizations(PageRequest(Guid.Empty, lastSuccessfulSyncDate, page));
            // Organizations pass no inventory id and false for isInitialSync, so they are always
            // stored row by row with SaveOrUpdate.
            return resp.Status ? Store<Organization>(page, resp.Data.Data, resp.Data.TotalCount, null, false) : Fail(PaginatedResult.Error(), resp.Response);
        }

        private static InventoryEntityRequest PageRequest(Guid inventoryId, DateTime? lastUpdateDate, int page)
        {
            // Pages hold ReceiveItemsBatchSize items. For example, a TotalCount of 250 at 100 per
            // page takes three requests.
            return new InventoryEntityRequest { InventoryId = inventoryId, Page = page, PageSize = ReceiveItemsBatchSize, LastUpdateDate = lastUpdateDate };
        }

        /// <summary>
        /// Stores one pulled page: the initial sync inserts into the emptied tables, later syncs
        /// update rows by id without marking them changed.
        /// </summary>
        private PaginatedResult Store<T>(int page, IEnumerable<object> items, int totalCount, Guid? inventoryId, bool isInitialSync) where T : EntityWithId
        {
            // Null items give an empty page. Each item is copied into T through Map.
            var entities = (items ?? Enumerable.Empty<object>()).Select(Map<T>).ToList();
            // Only InventoryEntity types get the inventory id and a cleared HasChanged flag, so
            // pulled rows are not pushed back as changes.
            foreach (var entity in entities.OfType<InventoryEntity>())
            {
                // inventoryId.Value throws InvalidOperationException when it is null, so pages of
                // inventory entities need an inventory id.
                entity.Inventory = inventoryId.Value;
                entity.HasChanged = false;
            }

            // The initial sync inserts into tables expected to be empty, for example after
            // ClearInventoryEntities. A later sync upserts each row by id instead.
            if (isInitialSync)
            {
                DB.InsertBatch(entities);
            }
            else
            {
                entities.ForEach(x => DB.SaveOrUpdate(x, true));
            }
            // Returns the page number, the count on this page and the server's total, so the
            // caller can tell when the last page has been read.
            return PaginatedResult.Success(page, entities.Count, totalCount);
        }

        public async Task<StatusResult> SyncPostInventoryAssets(Guid syncId, IEnumerable<InventoryAsset> assets)
        {
            // The assets are turned into a list for the request body; the other two push methods
            // do the same.
            var resp = await Com.SyncPostAssets(new PostAssetRequest { SyncId = syncId, Data = assets.ToList() });
            return resp.Status ? StatusResult.Success() : Fail(new StatusResult(false), resp.Response);
        }

        public async Task<StatusResult> SyncPostInventoryLocations(Guid syncId, IEnumerable<InventoryLocation> locations)
        {
            var resp = await Com.SyncPostInventoryLocations(new PostInventoryLocationRequest { SyncId = syncId, Data = locations.ToList() });
            return resp.Status ? StatusResult.Success() : Fail(new StatusResult(false), resp.Response);
        }

        public async Task<StatusResult> SyncPostInventoryCostCenter(Guid syncId, IEnumerable<InventoryCostCenter> costCenters)
        {
            var resp = await Com.SyncPostCostCenters(new PostCostCenterRequest { SyncId = syncId, Data = costCenters.ToList() });
            return resp.Status ? StatusResult.Success() : Fail(new StatusResult(false), resp.Response);
        }

        /// <summary>
        /// Posts each image to its asset and deletes it locally once the server has it; images
        /// that fail stay for the next sync. The description is "sent/total".
        /// </summary>
        public async Task<StatusResult> SyncPostInventoryAssetImages(Guid inventoryId, IEnumerable<InventoryAssetImage> images, CancellationToken cts)
        {
            // The list is built first so that the count in the description matches the items
            // iterated.
            var list = images.ToList();
            int sent = 0;
            foreach (var image in list)
            {
                // Cancelling throws OperationCanceledException between images; images already sent
                // stay deleted locally.
                cts.ThrowIfCancellationRequested();

                // The stored asset id is used when set. Otherwise the asset is looked up by code
                // within its organization, and Guid.Empty is used when no asset is found.
                Guid assetId = image.InventoryAssetId != Guid.Empty ? image.InventoryAssetId
                    : GetInventoryAssetForCode(image.AssetCode, image.OrganizationCode)?.Id ?? Guid.Empty;
                var resp = await Com.SyncPostAssetImage(inventoryId, assetId, Map<PostAssetImageRequest>(image));
                // An image counts as sent only when both the post and the local delete succeed; a
                // failed post keeps the image for the next sync.
                if (resp.Status && DB.DeleteAssetImage(image))
                {
                    sent++;
                }
            }
            // The status is true even when some images failed; the description such as "3/5" shows
            // how many were sent out of the total.
            return new StatusResult(true, sent + "/" + list.Count);
        }
        #endregion

        /// <summary>
        /// Copies the members of the same name, as the server's DTOs carry the entity's fields.
        /// </summary>
        private static T Map<T>(object source)
        {
            // Uses a Newtonsoft JSON round trip, so properties are matched by name and source
            // members with no counterpart in T are ignored.
            return JObject.FromObject(source).ToObject<T>();
        }

        private static T Fail<T>(T result, ApiResponse response) where T : StatusResult
        {
            result.Description = Describe(response);
            // Only an Unauthorized response marks the session as expired.
            result.HasSessionExpired = response == ApiResponse.Unauthorized;
            return result;
        }

        private static string Describe(ApiResponse response)
        {
            switch (response)
            {
                case ApiResponse.ConnectionError: return AppResources.msgNoConnection;
                case ApiResponse.InvalidLicense: return AppResources.msgInvalidLicense;
                // Other responses get the general sync message followed by the enum name, e.g. the
                // msgSyncError text then " (NotFound)".
                default: return AppResources.msgSyncError + " (" + response + ")";
            }
        }

        private void LogError(string method, string line, Exception e)
        {
            // Logging runs on a task that is not awaited, so the caller is not delayed and a
            // logger exception does not reach it.
            Task.Run(() => App.Logger.Error(TAG + "." + method, line, e));
        }
    }
}
