using System;
using LorreDor.Data.Enums;

namespace LorreDor.Model.DB
{
    /// <summary>
    /// Image and Thumbnail are base64 JPEG text. The server sends and receives the same shape.
    /// </summary>
    public class InventoryAssetImage : EntityWithId
    {
        public Guid InventoryId { get; set; }
        public Guid InventoryAssetId { get; set; }
        public string AssetCode { get; set; }
        public string OrganizationCode { get; set; }
        public string Image { get; set; }
        public string Thumbnail { get; set; }
        public string Description { get; set; }
        public ImageType Type { get; set; }
        public DateTime? CapturedDate { get; set; }
    }
}
