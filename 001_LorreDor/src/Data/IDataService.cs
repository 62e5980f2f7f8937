/*
 * Contract for the app's single data layer. It combines local lookups and counts over inventories,
 * locations, cost centers, assets, owners and images with settings, user sessions, permissions and
 * server synchronization. Most local queries are synchronous, while bulk lists and network work
 * return Tasks. Sync starts from a terminal id, and the later sync calls are keyed by a
 * synchronization Guid. Permission-style queries return the five-state Permission rather than
 * bool, so callers must handle Ask, Unknown and Missing as well as Yes and No.
 */
using LorreDor.Data.Enums;
using LorreDor.Model.Comm.Result;
using LorreDor.Model.DB;
using LorreDor.Model.Help;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LorreDor.Model.Comm.Response;
using LorreDor.Model.Custom;
using LorreDor.Model.Enums;

namespace LorreDor.Data
{
    public interface IDataService
    {
        Inventory GetCurrentInventory();
        InventoryLocation GetInventoryLocationForCode(string code);
        InventoryLocation GetInventoryLocationForEncodedRFID(string tag);
        InventoryCostCenter GetInventoryCostCenterForCode(string code);
        /// <summary>
        /// The id is nullable, so callers may pass an absent id directly; the outcome for null is
        /// up to the implementation.
        /// </summary>
        InventoryAsset GetInventoryAsset(Guid? id);
        /// <summary>
        /// Resolves one asset from a code scoped by organization code, whereas the overload below
        /// matches on code alone and may return several assets; IsNewAssetCodeUnique takes the same
        /// code-plus-organization pair.
        /// </summary>
        InventoryAsset GetInventoryAssetForCode(string code, string organizationCode);
        Task<IEnumerable<InventoryAsset>> GetInventoryAssetsForCode(string code);
        /// <summary>
        /// Two RFID lookups exist, one for the raw tag and one for an encoded tag value, matching
        /// the encoded-tag lookup for locations above.
        /// </summary>
        InventoryAsset GetInventoryAssetForRFID(string tag);
        InventoryAsset GetInventoryAssetForEncodedRFID(string tag);
        int GetNumberOfTotalAssets();
        int GetNumberOfAuditedAssets();
        /// <summary>
        /// Both location-and-cost-center counts narrow the totals above to one location and cost
        /// center pair.
        /// </summary>
        int GetNumberOfRemainingAssetsForLocationAndCC(InventoryLocation location, InventoryCostCenter costCenter);
        int GetNumberOfAuditedAssetsForLocationAndCC(InventoryLocation location,
            InventoryCostCenter costCenter);
        int GetNumberOfTotalLocations();
        int GetNumberOfVisitedLocations();
        int GetNumberOfRemainingLocations();
        int GetNumberOfAddedAssets();
        Task<LoginResult> CheckLogin(string username, string password, string clientId);
        bool CheckSerialNumber();
        bool CheckSoundSettings();
        bool CheckRFIDSettings();
        /// <summary>
        /// Remaining and audited asset lists take the same inventory, location and cost center
        /// triple as the counts, so a list and its count should use the same scope.
        /// </summary>
        Task<IEnumerable<InventoryAsset>> GetRemainingAssets(Inventory inventory, InventoryLocation location, InventoryCostCenter costCenter);
        Task<IEnumerable<InventoryAsset>> GetAuditedAssets(Inventory inventory, InventoryLocation location, InventoryCostCenter costCenter);
        Task<IEnumerable<InventoryAsset>> GetNewAuditedAssets(Inventory inventory);
        int GetUnsyncedAuditedAssetsCount();
        bool UpdateUserSession(string username);
        /// <summary>
        /// Async, unlike the other session calls; the flag controls whether the session's existence
        /// is checked before deletion.
        /// </summary>
        Task<bool> DeleteUserSession(bool checkIfStillExists);
        AccountUser CheckUserSession();
        AccountUser GetAccountUserById(Guid userId);
        /// <summary>
        /// Returns AlreadyAudited separately from Error. Scanner and Camera share Barcode's value 0
        /// in AuditType, so an implementation receiving 0 cannot tell those three apart.
        /// </summary>
        AuditStatus AuditAsset(AccountUser user, InventoryLocation location, InventoryCostCenter costCenter, InventoryAsset asset, Model.Enums.AuditType auditType);
        /// <summary>
        /// These feature gates return Permission, so Ask, Unknown and Missing need handling in
        /// addition to Yes and No; the display flags further down are plain bool.
        /// </summary>
        Permission IsManualAuditAllowed();
        Permission IsDiplayReauditNotification();
        Permission IsAllowAssetLocationMove();
        Permission IsAllowAssetCostCenterMove();
        Permission IsAllowAddLocation();
        Permission IsAllowAddCostCenter();
        Permission IsAllowRenameLocation();
        Permission IsAllowAddAsset();
        Permission IsAllowRenameAsset();
        Permission IsAllowChangeAssetCode();
        Permission IsAllowAuditWhenNoCostCenterIsSelected();
        Permission IsAllowCameraCapture();
        bool UserHasClaim(string claimType);
        bool IsShowUnknownTags();
        bool IsShowDoneTags();
        bool IsClearCostCenterAfterLocationMove();
        string GetInventoryName(Guid id);
        string GetAccountUserName(Guid id);
        string GetCurrentAssetOwnerName(InventoryAsset asset);
        string GetCurrentAssetOwnerCode(InventoryAsset asset);
        bool SaveAssetDetails(InventoryAsset asset);
        /// <summary>
        /// checkForDuplicates is passed with each save, and the SaveStatus result separates
        /// DuplicateFound from Error.
        /// </summary>
        SaveStatus SaveNewLocation(InventoryLocation location, bool checkForDuplicates);
        SaveStatus SaveNewCostCenter(InventoryCostCenter costCenter, bool checkForDuplicates);
        SaveStatus SaveInventory(Inventory inventory, bool checkForDuplicates);
        /// <summary>
        /// These three accessors take the InventoryEntity base type, so one call serves locations,
        /// cost centers and assets.
        /// </summary>
        string GetCodeValueForEntity(InventoryEntity entity);
        string GetNameValueForEntity(InventoryEntity entity);
        string GetRfidValueForEntity(InventoryEntity entity);
        string GetAssetOwnerCodeForAsset(InventoryAsset asset);
        int GetNumberOfMovedAssets();
        int GetNumberOfWrittenOffAssets();
        int GetNumberOfCostCenters();
        Task<IEnumerable<InventoryLocation>> GetModifiedAndNewLocations();
        Task<IEnumerable<InventoryCostCenter>> GetModifiedAndNewCostCenters();
        /// <summary>
        /// Per-entity code lengths; the audit mode returned by GetCurrentAuditMode has FixedLength
        /// and DynamicLength cases.
        /// </summary>
        int GetLocationCodeLength();
        int GetCostCenterCodeLength();
        int GetAssetCodeLength();
        int GetAssetOwnerCodeLength();
        bool UpdateLastUsername(string username);
        string GetLastUsername();
        Task<IEnumerable<Setting>> GetFilteredProfileSettings();
        Task<IEnumerable<Setting>> GetFilteredAccountSettings();
        AssetOwner GetAssetOwner(string code);
        /// <summary>
        /// Each uniqueness check takes the entity's own id alongside the new code, and the asset
        /// check also takes an organization code.
        /// </summary>
        bool IsNewAssetCodeUnique(string newCode, Guid id, string organizationCode);
        bool IsNewLocationCodeUnique(string newCode, Guid id);
        bool IsNewCostCenterCodeUnique(string newCode, Guid id);
        bool DropDatabase();
        Task<IEnumerable<InventoryLocation>> GetAllLocations();
        Task<IEnumerable<InventoryLocation>> GetLocationsForFilter(string filter);
        Task<IEnumerable<InventoryCostCenter>> GetCostCentersForFilter(string filter);
        Task<IEnumerable<InventoryAsset>> GetAssetsForFilter(string filter);
        Task<IEnumerable<AssetOwner>> GetAssetOwnersForFilter(string filter);
        Task<IEnumerable<InventoryCostCenter>> GetAllCostCenters();
        Task<IEnumerable<InventoryAsset>> GetAllAssets();
        Task<IEnumerable<AssetOwner>> GetAllAssetOwners();
        /// <summary>
        /// changedFrom is nullable, leaving the meaning of a missing start date to the
        /// implementation.
        /// </summary>
        Task<IEnumerable<InventoryAsset>> GetChangedAssets(DateTime? changedFrom);
        Task<IEnumerable<InventoryCostCenter>> GetChangedCostCenters(DateTime? changedFrom);
        Task<IEnumerable<InventoryLocation>> GetChangedInventoryLocations(DateTime? changedFrom);
        bool IsInitialSyncRequired();
        Task<IEnumerable<ReportEntity>> GetReportData(ReportType type, string filter);
        Setting GetSetting(SettingKeys key);
        bool SaveDeviceSetting(DeviceSetting setting);
        bool SaveProfileSetting(ProfileSetting setting);
        bool SaveNewAssetImage(InventoryAssetImage image);
        Task<IEnumerable<InventoryAssetImage>> GetImagesForAsset(InventoryAsset asset);
        int GetNumberOfImagesForAsset(InventoryAsset asset);
        int GetTotalNumberOfImages();
        /// <summary>
        /// fetchOnline chooses whether the image may be fetched from the server rather than only
        /// read locally.
        /// </summary>
        Task<InventoryAssetImage> GetInventoryAssetImage(Guid inventoryId, Guid assetId, Guid imageId, bool fetchOnline);
        bool DeleteAssetImage(InventoryAssetImage entity);
        bool UpdateAssetImage(InventoryAssetImage entity);
        Task<bool> ClearInventoryEntities();
        /// <summary>
        /// The generic form clears one entity table selected by the type argument;
        /// ClearInventoryEntities above takes no type.
        /// </summary>
        Task<bool> ClearEntity<T>();
        Task<IEnumerable<InventoryAssetImage>> GetAllAssetImages();
        /// <summary>
        /// Overloads: this one has no inventory filter, while the Guid overload below restricts to
        /// one inventory.
        /// </summary>
        SyncHistory GetLastSync();
        SyncHistory GetSyncById(Guid syncId);
        SyncHistory GetLastSync(Guid inventoryId);
        SupportedLanguage GetLanguage(Guid langId);
        Task<bool> AnySupportedLanguages();
        Task<StatusResult> SyncLanguages();
        int GetNumberOfAssetOwners();
        Task<bool> SaveSyncHistory(SyncHistory history);
        Task<bool> IsDatabaseActive();
        void StoreLastConnectedReader(string readerName);
        string GetLastConnectedReader();
        bool IsRFIDEnabled();
        HelpModel GetInitialHelp();
        bool ReloadDatabase();
        AuditMode GetCurrentAuditMode(Guid accountId);
        bool CheckDefaultSettings();
        bool IsDemoMode();
        Task<bool> CreateUserSession(string username, string locale, string credentials);
        /// <summary>
        /// Test hooks: one writes a Permission directly into a setting by key, the other switches
        /// RFID on.
        /// </summary>
        bool UpdateSettingForTest(string key, Permission value);
        bool EnableTestRFID();
        bool IsImageHistorySupported();
        Task<PaginatedAssetImagesResponse> GetOnlineImagesForAsset(InventoryAsset asset);

        Task<Organization> GetOrganization(Guid? organizationId);
        Task<Organization> GetOrganizationForCode(string code);
        Task<Organization> GetDefaultDeviceOrganization();
        int GetNumberOfOrganizations();
        Task<IEnumerable<Organization>> GetAllOrganizations();
        Task<IEnumerable<Organization>> GetOrganizationsForFilter(string filter);
        IEnumerable<AccountProfile> GetAccountProfiles();
        /// <summary>
        /// Takes the last successful sync date as nullable, the same shape as the server fetches
        /// below.
        /// </summary>
        Task<StatusResult> ClearHasChangedInfo(DateTime? lastSuccessfulSyncDate);
        LoginResult CheckLoggedinAccount(string username);
        Task<StatusResult> SyncUsers();
        Task<CurrentUserResult> SyncCurrentUser();
        Task<StatusResult> LogoutDevice(string deviceId);
        /* SYNC methods */
        Task<SyncResult> GetLastSuccessfulSync(string terminalId);
        /// <summary>
        /// Starts a sync from a terminal id; the status setters and the status query that follow
        /// are keyed by the synchronization Guid.
        /// </summary>
        Task<SyncResult> StartNewSynchronization(string terminalId);
        Task<SyncResult> SetSyncTransferedStatus(Guid synchronizationId);
        /// <summary>
        /// The finish call also records the user, app version, OS version and device model.
        /// </summary>
        Task<SyncResult> SetSyncFinishedStatus(Guid synchronizationId, Guid lastSyncUserId, AppVersion appVersion,
            string osVersion, string deviceModel);
        Task<SyncStatusResult> GetSynchronizationStatus(Guid syncId);
        /// <summary>
        /// Paged fetch: page selects the slice, lastSuccessfulSyncDate may be null, and
        /// isInitialSync separates a first full load from a later one.
        /// </summary>
        Task<StatusResult> GetAssetsFromServer(Guid inventoryId, DateTime? lastSuccessfulSyncDate, int page, bool isInitialSync);
        Task<StatusResult> GetAssetOwnersFromServer(Guid inventoryId, DateTime? lastSuccessfulSyncDate, int page, bool isInitialSync);
        /// <summary>
        /// The organization fetch is paged but has no inventory id and no initial-sync flag.
        /// </summary>
        Task<StatusResult> GetOrganizationsFromServer(DateTime? lastSuccessfulSyncDate, int page);
        Task<StatusResult> GetInventoriesFromServer();
        Task<StatusResult> GetServersActiveInventory();
        Task<StatusResult> GetLocationsFromServer(Guid inventoryId, DateTime? lastSuccessfulSyncDate, int page, bool isInitialSync);
        Task<StatusResult> GetCostCentersFromServer(Guid inventoryId, DateTime? lastSuccessfulSyncDatem, int page, bool isInitialSync);
        /// <summary>
        /// Uploads of changed assets, locations and cost centers are tied to the synchronization
        /// id.
        /// </summary>
        Task<StatusResult> SyncPostInventoryAssets(Guid syncId, IEnumerable<InventoryAsset> assets);
        Task<StatusResult> SyncPostInventoryLocations(Guid syncId, IEnumerable<InventoryLocation> locations);
        Task<StatusResult> SyncPostInventoryCostCenter(Guid syncId, IEnumerable<InventoryCostCenter> costCenters);
        /// <summary>
        /// Image upload is keyed by inventory id, not sync id, and is the only call here that takes
        /// a CancellationToken.
        /// </summary>
        Task<StatusResult> SyncPostInventoryAssetImages(Guid inventoryId, IEnumerable<InventoryAssetImage> images,
            System.Threading.CancellationToken cts);
        bool SyncedAccountDifferent(Guid newAccountId);
    }
}
