using System;

namespace LorreDor.Model.ListView
{
    /// <summary>
    /// An image in the asset's image list; IsOnline marks an image kept on the server. Thumbnail is
    /// base64 text.
    /// </summary>
    public class AssetImageListItem
    {
        public Guid Id { get; set; }
        public Guid InventoryId { get; set; }
        public Guid AssetId { get; set; }
        public string Thumbnail { get; set; }
        public string Description { get; set; }
        public DateTime Date { get; set; }
        public string TypeText { get; set; }
        public bool IsOnline { get; set; }

        public AssetImageListItem(Guid id, Guid inventoryId, Guid assetId, string thumbnail, string description, DateTime date, string typeText, bool isOnline)
        {
            Id = id;
            InventoryId = inventoryId;
            AssetId = assetId;
            Thumbnail = thumbnail;
            Description = description;
            Date = date;
            TypeText = typeText;
            IsOnline = isOnline;
        }
    }
}
