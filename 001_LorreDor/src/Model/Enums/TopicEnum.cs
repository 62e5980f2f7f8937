/*
 * Defines a fixed set of named topic values as static instances of a class with a private
 * constructor. No other instances can be created, and each value's ToString yields its topic
 * string.
 */
namespace LorreDor.Model.Enums
{
    public class TopicEnum
    {
        public static readonly TopicEnum BARCODE = new TopicEnum("ScanBarcode");
        public static readonly TopicEnum SCAN_RFID = new TopicEnum("ScanRFID");
        public static readonly TopicEnum RFID_PAIRED = new TopicEnum("ScanRFID");
        public static readonly TopicEnum COMPASS = new TopicEnum("Compass");
        public static readonly TopicEnum NAVIGATION = new TopicEnum("Navigation");
        public static readonly TopicEnum NAVIGATION_BACK = new TopicEnum("NavigationBack");
        public static readonly TopicEnum PERMISSIONS_UPDATED = new TopicEnum("PermissionsUpdated");
        public static readonly TopicEnum MANUAL_LOCATION = new TopicEnum("ManualLocation");
        public static readonly TopicEnum MANUAL_COST_CENTER = new TopicEnum("ManualCostCenter");
        public static readonly TopicEnum MANUAL_ASSET = new TopicEnum("ManualAsset");
        public static readonly TopicEnum REFRESH_ASSET = new TopicEnum("RefreshAsset");
        public static readonly TopicEnum SELECT_ASSET_OWNER = new TopicEnum("SelectAssetOwner");
        public static readonly TopicEnum SELECT_ORGANIZATION = new TopicEnum("SelectOrganization");

        /// <summary>
        /// Set once in the constructor and returned unchanged by ToString.
        /// </summary>
        private readonly string topic;

        private TopicEnum(string topic)
        {
            this.topic = topic;
        }

        /// <summary>
        /// Equals is not overridden, so two values compare equal only when they are the same static
        /// instance. This method exposes only the stored text.
        /// </summary>
        public override string ToString()
        {
            return topic;
        }
    }
}
