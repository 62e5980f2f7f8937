/*
 * Defines the setting keys the app knows, each with its key string, whether it belongs to Device,
 * Profile or Account settings, and a required flag. It also provides small Permission helpers.
 * Each named key is a static property that builds a fresh SettingKeys object on every read.
 * AllSettings collects a subset of those keys once, when the type is first initialized. The three
 * *Required lists are then filtered from AllSettings by type and required flag, so they only ever
 * contain keys that AllSettings lists.
 */
using System.Collections.Generic;
using System.Linq;

namespace LorreDor.Data.Enums
{
    /// <summary>
    /// Extension methods that let callers test a Permission value directly, as in p.IsYes().
    /// IsYesOrAsk is true for both Ask and Yes, so any other Permission value gives false from all
    /// three methods.
    /// </summary>
    static class PermissionMethods
    {
        public static bool IsYesOrAsk(this Permission p)
        {
            return p == Permission.Ask || p == Permission.Yes;
        }

        public static bool IsYes(this Permission p)
        {
            return p == Permission.Yes;
        }

        public static bool IsAsk(this Permission p)
        {
            return p == Permission.Ask;
        }
    }

    /// <summary>
    /// Works as a fixed set of named values. The private constructor means only the static members
    /// below can create instances.
    /// </summary>
    public class SettingKeys
    {
        /// <summary>
        /// Read by the three filtered lists at the end of the class. Changing it on an instance
        /// from a property read afterwards does not affect those lists, because they hold the
        /// instances taken when AllSettings was built.
        /// </summary>
        public bool IsRequired;

        private SettingKeys(string key, SettingType type, bool required)
        {
            Key = key;
            Type = type;
            IsRequired = required;
        }

        /// <summary>
        /// The key string, not the property name, identifies the setting. SaveDeviceSetting, for
        /// example, stores Key as given.
        /// </summary>
        public string Key { get; set; }
        public SettingType Type { get; set; }

        //***** Device settings
        public static SettingKeys DeviceId => new SettingKeys("DeviceId", SettingType.Device, true);
        /// <summary>
        /// Every property here is expression-bodied, so each read creates a new object. Two reads
        /// of SettingKeys.DeviceId are different references, and since this class does not override
        /// Equals, == between them is false. Compare Key instead.
        /// </summary>
        public static SettingKeys ServerUrl => new SettingKeys("ServerUrl", SettingType.Device, true);
        public static SettingKeys OutputFile => new SettingKeys("OutputFile", SettingType.Device, true);
        public static SettingKeys InputFile => new SettingKeys("InputFile", SettingType.Device, true);
        public static SettingKeys SyncMethod => new SettingKeys("SyncMethod", SettingType.Device, true);
        public static SettingKeys BeepIntensity => new SettingKeys("BeepIntensity", SettingType.Device, true);
        public static SettingKeys UserSession => new SettingKeys("UserSession", SettingType.Device, true);
        public static SettingKeys UserSessionTimestamp => new SettingKeys("UserSessionTimestamp", SettingType.Device, true);
        public static SettingKeys LastUsername => new SettingKeys("LastUsername", SettingType.Device, true);
        public static SettingKeys SuccessVibrateEnabled => new SettingKeys("SuccessVibrateEnabled", SettingType.Device, true);
        public static SettingKeys ErrorVibrateEnabled => new SettingKeys("ErrorVibrateEnabled", SettingType.Device, true);
        public static SettingKeys JWT => new SettingKeys("JWT", SettingType.Device, true);
        public static SettingKeys RefreshToken => new SettingKeys("RefreshToken", SettingType.Device, true);
        public static SettingKeys LastConnectedReader => new SettingKeys("LastConnectedReader", SettingType.Device, true);
        public static SettingKeys RfidReaderType => new SettingKeys("RfidReaderType", SettingType.Device, true);
        public static SettingKeys RfidPower => new SettingKeys("RfidPower", SettingType.Device, true);
        /// <summary>
        /// For this key, and for AnalyticsUsageEnable, AuditAssetWithoutLocChange, BarcodeException
        /// ("CodeExceptionScript"), CostCenterLength and NewAssetCodeLength, the key string differs
        /// from the property name. Renaming the property keeps the key, but editing the string
        /// changes which stored value is reached.
        /// </summary>
        public static SettingKeys AnalyticsCrashEnable => new SettingKeys("CrashAnalyticsEnable", SettingType.Device, true);
        public static SettingKeys AnalyticsUsageEnable => new SettingKeys("AnalyticsUsagehEnable", SettingType.Device, true);
        public static SettingKeys ADCredentials => new SettingKeys("ADCredentials", SettingType.Device, true);
        public static SettingKeys DefaultOrganization => new SettingKeys("DefaultOrganization", SettingType.Device, true);

        public static SettingKeys AuditAssetWithoutLocChange => new SettingKeys("AuditAssetWihtoutLocChange", SettingType.Device, true);

        //***** Profile settings
        public static SettingKeys AllowAddLocation => new SettingKeys("AllowAddLocation", SettingType.Profile, false);
        /// <summary>
        /// Every Profile key is built with required set to false.
        /// </summary>
        public static SettingKeys AllowRenameLocation => new SettingKeys("AllowRenameLocation", SettingType.Profile, false);
        public static SettingKeys AssetCostCenterMove => new SettingKeys("AssetCostCenterMove", SettingType.Profile, false);
        public static SettingKeys AssetLocationMove => new SettingKeys("AssetLocationMove", SettingType.Profile, false);
        public static SettingKeys AllowAddCostCenter => new SettingKeys("AllowAddCostCenter", SettingType.Profile, false);
        public static SettingKeys AllowAddAsset => new SettingKeys("AllowAddAsset", SettingType.Profile, false);
        public static SettingKeys AllowRenameAsset => new SettingKeys("AllowRenameAsset", SettingType.Profile, false);
        public static SettingKeys AllowManualAudit => new SettingKeys("AllowManualAudit", SettingType.Profile, false);
        public static SettingKeys AllowChangeAssetCode => new SettingKeys("AllowChangeAssetCode", SettingType.Profile, false);
        public static SettingKeys AssetReauditNotification => new SettingKeys("AssetReauditNotification", SettingType.Profile, false);
        public static SettingKeys AllowAuditWhenNoCostCenterIsSelected => new SettingKeys("AllowAuditWhenNoCostCenterIsSelected", SettingType.Profile, false);
        public static SettingKeys BarcodeException => new SettingKeys("CodeExceptionScript", SettingType.Profile, false);
        public static SettingKeys AllowCameraCapture => new SettingKeys("AllowCameraCapture", SettingType.Profile, false);
        public static SettingKeys ShowUnknownTags => new SettingKeys("ShowUnknownTags", SettingType.Profile, false);
        public static SettingKeys ShowDoneTags => new SettingKeys("ShowDoneTags", SettingType.Profile, false);
        public static SettingKeys ClearCostCenterAfterLocationChange => new SettingKeys("ClearCostCenterAfterLocationChange", SettingType.Profile, false);
        public static SettingKeys AuditType => new SettingKeys("AuditType", SettingType.Profile, false);

        //***** Account settings
        public static SettingKeys AssetCodeLength => new SettingKeys("AssetCodeLength", SettingType.Account, true);
        /// <summary>
        /// The four code-length keys are required. NewAssetCodeLength and CodeLengthRule are not.
        /// </summary>
        public static SettingKeys LocationCodeLength => new SettingKeys("LocationCodeLength", SettingType.Account, true);
        public static SettingKeys CostCenterLength => new SettingKeys("CostCenterCodeLength", SettingType.Account, true);
        public static SettingKeys AssetOwnerCodeLength => new SettingKeys("AssetOwnerCodeLength", SettingType.Account, true);
        public static SettingKeys NewAssetCodeLength => new SettingKeys("assetnew_codelength", SettingType.Account, false);
        public static SettingKeys CodeLengthRule => new SettingKeys("CodeLengthRule", SettingType.Account, false);

        //Optional Texts
        public static SettingKeys AssetOptionalText1Label => new SettingKeys("AssetOptionalText1Label", SettingType.Account, false);
        /// <summary>
        /// The optional text label keys are Account keys that are not required. They are not listed
        /// in AllSettings, so they never appear in the filtered lists.
        /// </summary>
        public static SettingKeys AssetOptionalText2Label => new SettingKeys("AssetOptionalText2Label", SettingType.Account, false);
        public static SettingKeys AssetOptionalText3Label => new SettingKeys("AssetOptionalText3Label", SettingType.Account, false);
        public static SettingKeys AssetOptionalText4Label => new SettingKeys("AssetOptionalText4Label", SettingType.Account, false);
        public static SettingKeys AssetOptionalText5Label => new SettingKeys("AssetOptionalText5Label", SettingType.Account, false);

        /// <summary>
        /// Built once at type initialization from property reads made at that moment, giving 31
        /// keys: 9 Device, 16 Profile and 6 Account. Keys that are defined above but not listed
        /// here, such as JWT, RfidPower or ClearCostCenterAfterLocationChange, cannot appear in any
        /// of the lists below.
        /// </summary>
        public static List<SettingKeys> AllSettings = new List<SettingKeys>()
        {
            DeviceId,
            ServerUrl,
            OutputFile,
            InputFile,
            SyncMethod,
            BeepIntensity,
            UserSession,
            UserSessionTimestamp,
            LastUsername,
            AllowAddLocation,
            AllowRenameLocation,
            AssetCostCenterMove,
            AssetLocationMove,
            AllowAddCostCenter,
            AllowAddAsset,
            AllowRenameAsset,
            AllowManualAudit,
            AllowChangeAssetCode,
            AssetReauditNotification,
            AllowAuditWhenNoCostCenterIsSelected,
            BarcodeException,
            AllowCameraCapture,
            ShowDoneTags,
            ShowUnknownTags,
            AuditType,
            AssetCodeLength,
            LocationCodeLength,
            CostCenterLength,
            AssetOwnerCodeLength,
            NewAssetCodeLength,
            CodeLengthRule,
        };

        /// <summary>
        /// Static field initializers run in declaration order, so these lists must stay below
        /// AllSettings. If one moved above it, AllSettings would still be null, Where would throw,
        /// and the type initializer would fail. This list gets the 9 Device keys from DeviceId to
        /// LastUsername, all of which are required.
        /// </summary>
        public static List<SettingKeys> DeviceRequired = AllSettings.Where(x => x.Type == SettingType.Device && x.IsRequired).ToList();
        /// <summary>
        /// Every Profile key is built with required false, so this filter yields an empty list.
        /// </summary>
        public static List<SettingKeys> ProfileRequired = AllSettings.Where(x => x.Type == SettingType.Profile && x.IsRequired).ToList();
        /// <summary>
        /// Yields AssetCodeLength, LocationCodeLength, CostCenterLength and AssetOwnerCodeLength.
        /// The other two Account keys in AllSettings are not required.
        /// </summary>
        public static List<SettingKeys> AccountRequired = AllSettings.Where(x => x.Type == SettingType.Account && x.IsRequired).ToList();
    }
}
