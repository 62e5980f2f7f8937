/*
 * Request bodies the app sends to the server: logout, token refresh, terminal details, paged
 * queries for inventory entities, posts of changed assets, cost centers and locations under a sync
 * id, and reads or posts of asset images.
 */
using System;
using System.Collections.Generic;
using LorreDor.Model.DB;

namespace LorreDor.Model.Comm.Request
{
    public class LogoutRequestModel
    {
        public string ClientId { get; set; }
    }

    /// <summary>
    /// Sent with the current bearer token and its refresh token; ClientId names the client, as in
    /// LogoutRequestModel.
    /// </summary>
    public class RefreshBearerTokenRequest
    {
        public string Token { get; set; }
        public string RefreshToken { get; set; }
        public string ClientId { get; set; }
    }

    public class MobileTerminalDetailsRequest
    {
        public string AppVersion { get; set; }
        public string Model { get; set; }
        public string OSVersion { get; set; }
        /// <summary>
        /// CurrentUserId ties the reported device details to the logged-in user.
        /// </summary>
        public Guid CurrentUserId { get; set; }
    }

    /// <summary>
    /// LastUpdateDate limits the page to entities changed after it; null asks for all.
    /// </summary>
    public class InventoryEntityRequest
    {
        public Guid InventoryId { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
        public DateTime? LastUpdateDate { get; set; }
    }

    // Only Data is posted; SyncId goes into the URL.
    public class PostAssetRequest
    {
        public Guid SyncId { get; set; }
        public IEnumerable<InventoryAsset> Data { get; set; }
    }

    public class PostCostCenterRequest
    {
        public Guid SyncId { get; set; }
        public IEnumerable<InventoryCostCenter> Data { get; set; }
    }

    public class PostInventoryLocationRequest
    {
        public Guid SyncId { get; set; }
        public IEnumerable<InventoryLocation> Data { get; set; }
    }

    public class AssetImagesRequest
    {
        public Guid InventoryId { get; set; }
        public Guid AssetId { get; set; }
    }

    /// <summary>
    /// Adds ImageId to the ids of AssetImagesRequest to pick out a single image of the asset.
    /// </summary>
    public class AssetImageRequest
    {
        public Guid InventoryId { get; set; }
        public Guid AssetId { get; set; }
        public Guid ImageId { get; set; }
    }

    /// <summary>
    /// The posted image in its stored shape.
    /// </summary>
    public class PostAssetImageRequest : InventoryAssetImage { }
}
