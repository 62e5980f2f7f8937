/*
 * The contract for talking to the server. It covers login and logout, the synchronization status
 * calls, uploading assets, cost centers, locations and images, and fetching paginated inventory
 * data, users and languages. Calls that start a synchronization or look up the last successful one
 * take a terminal id string. The calls that set or query a status take the Guid synchronization
 * id. Login and logout take a client id. The two capability checks return a bool at once, while
 * every other member is asynchronous and returns a typed response object.
 */
using LorreDor.Model.Comm.Request;
using LorreDor.Model.Comm.Response;
using System;
using System.Threading.Tasks;

namespace LorreDor.Communication.Interfaces
{
    public interface IComService
    {
        Task<LoginResponse> Login(string username, string password, string clientId);
        Task<UserProfileResponse> GetCurrentUserProfile();
        Task<NoContentResponse> LogoutDevice(string clientId);
        /// <summary>
        /// Returns synchronously, so callers can check support before choosing a login path,
        /// without awaiting.
        /// </summary>
        bool IsADLoginSupported();

        // Synchronization
        Task<SynchronizationResponse> StartNewSynchronization(string terminalId);
        Task<SynchronizationResponse> GetLastSuccessfulSync(string terminalId);
        Task<SynchronizationResponse> SetSyncTransferedStatus(Guid synchronizationId);
        /// <summary>
        /// Besides the synchronization id, this call sends the id of the last syncing user and the
        /// app version, OS version and device model strings.
        /// </summary>
        Task<SynchronizationResponse> SetSyncFinishedStatus(Guid synchronizationId, Guid lastSyncUserId, string appVersion, string osVersion, string deviceModel);
        Task<SynchronizationStatusResponse> GetSyncStatus(Guid synchronizationId);

        // SyncData
        Task<SyncResponse> SyncPostAssets(PostAssetRequest requestModel);
        Task<SyncResponse> SyncPostCostCenters(PostCostCenterRequest requestModel);
        Task<SyncResponse> SyncPostInventoryLocations(PostInventoryLocationRequest requestModel);

        // Find inventory
        Task<InventoryResponse> GetServersActiveInventory();

        Task<PaginatedInventoriesResponse> GetInventories();
        Task<PaginatedAssetResponse> GetAssets(InventoryEntityRequest requestModel);
        Task<PaginatedLocationResponse> GetLocations(InventoryEntityRequest requestModel);
        Task<PaginatedCostCenterResponse> GetCostCenters(InventoryEntityRequest requestModel);
        Task<PaginatedAssetOwnerResponse> GetAssetOwners(InventoryEntityRequest requestModel);
        Task<PaginatedOrganizationResponse> GetOrganizations(InventoryEntityRequest requestModel);
        Task<UserListResponse> GetUsers();

        // Languages
        Task<LanguagesResponse> GetSupportedLanguages();

        // Image retrieval
        Task<PaginatedAssetImagesResponse> GetListOfImages(AssetImagesRequest requestModel);
        Task<AssetImageResponse> GetImage(AssetImageRequest requestModel);
        /// <summary>
        /// A synchronous capability flag, which callers can check before using GetListOfImages or
        /// GetImage.
        /// </summary>
        bool IsImageHistorySupported();
        /// <summary>
        /// Images are posted per asset within an inventory, so both Guids and the request body are
        /// needed.
        /// </summary>
        Task<InventoryAssetImageResponse> SyncPostAssetImage(Guid inventoryId, Guid assetId, PostAssetImageRequest requestModel);
    }
}
