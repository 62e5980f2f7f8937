/*
 * A row of the RFID list with derived display values: whether the tag is known, the tag font size,
 * the seconds since it was last seen, and a color for each status.
 */
using System;
using LorreDor.Model.Enums;
using Xamarin.Forms;

namespace LorreDor.Model.ListView
{
    /// <summary>
    /// A row of the RFID list: a read tag, the asset it belongs to, or both. LastSeen is UTC.
    /// </summary>
    public class RfidAssetListItem
    {
        public string RfidTag { get; set; }
        public DateTime? LastSeen { get; set; }
        public double Strength { get; set; }
        public RfidTagStatus Status { get; set; }
        public string AssetCode { get; set; }
        public string AssetName { get; set; }
        public string AssetCostCenter { get; set; }
        public string AssetOwner { get; set; }
        public string OrganizationCode { get; set; }
        public string OrganizationName { get; set; }
        public Guid? OrganizationId { get; set; }

        public bool IsKnown => Status != RfidTagStatus.Unknown;
        public bool ShowRfidTag => !string.IsNullOrEmpty(RfidTag);
        public bool ShowAssetOwner => !string.IsNullOrEmpty(AssetOwner);
        public double TagFontSize => IsKnown ? 12 : 16;
        /// <summary>
        /// This compares against UtcNow, so LastSeen must be UTC. A tag never seen yields
        /// int.MaxValue. A tag seen 2.7 s ago gives 2, because the cast truncates.
        /// </summary>
        public int SeenAgoSeconds => LastSeen.HasValue ? (int)(DateTime.UtcNow - LastSeen.Value).TotalSeconds : int.MaxValue;
        /// <summary>
        /// Empty when the tag was never seen, so no "s" suffix appears.
        /// </summary>
        public string SeenAgoText => LastSeen.HasValue ? SeenAgoSeconds + " s" : "";

        public Color StatusColor
        {
            get
            {
                // Done is green, Pending orange and Missing red; Unknown and any other status fall
                // back to grey.
                switch (Status)
                {
                    case RfidTagStatus.Done: return Color.FromHex("#4CAF50");
                    case RfidTagStatus.Pending: return Color.FromHex("#FF9800");
                    case RfidTagStatus.Missing: return Color.FromHex("#F44336");
                    default: return Color.FromHex("#9E9E9E");
                }
            }
        }
    }
}
