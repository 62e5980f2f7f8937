using System.Collections.Generic;
using LorreDor.Data.Enums;

namespace LorreDor
{
    /// <summary>
    /// App-wide values. The Demo and Cloud server addresses default to this machine's server on
    /// 127.0.0.1:5000 and may be set before the active service is built.
    /// </summary>
    public static class Constants
    {
        public const string ApiV2Login = "/api/v2/auth/login";
        public const string ApiV2Logout = "/api/v2/auth/logout";
        public const string ApiV2Refreshbearer = "/api/v2/auth/refresh";
        public const string ApiV2UserProfile = "/api/v2/users/current";
        public const string ApiV2GetUsers = "/api/v2/users";
        public const string ApiV2GetLanguages = "/api/v2/languages";
        public const string ApiV2Synchronization = "/api/v2/synchronizations";
        public const string ApiV2Inventory = "/api/v2/inventories";
        public const string ApiV2Organization = "/api/v2/organizations";
        public const string ApiV2AssetImages = "/api/v2/inventories/{0}/assets/{1}/images";
        public const string ApiV2AssetImage = "/api/v2/inventories/{0}/assets/{1}/images/{2}";
        public const string ApiV2AssetImagePost = "/api/v2/inventories/{0}/assets/{1}/images";

        public static string DemoServerUrl = "http://127.0.0.1:5000";
        public static string CloudServerUrl = "http://127.0.0.1:5000";

        public const int NumberOfRemainingAssetsLimit = 200;
        public const int NumberOfReportItemsLimit = 200;
        public const int NumberOfDynamicFilterLimit = 50;
        public const int ReceiveItemsBatchSize = 100;
        public const int FilterTimeout = 500;

        public const int SuccessVibrateDuration = 100;
        public const int SuccessVibratePulses = 1;
        public const int ErrorVibrateDuration = 300;
        public const int ErrorVibratePulses = 2;

        /// <summary>
        /// Folders relative to the app's documents folder; empty keeps the database right there.
        /// </summary>
        public const string DefaultPath = "";
        public const string LogPath = "Log/";

        public class DefaultSetting
        {
            public SettingKeys Setting { get; set; }
            public string DefaultValue { get; set; }
        }

        /// <summary>
        /// Device settings written on start when missing; SyncMethod 2 is Cloud, the sync page's default.
        /// </summary>
        public static class DefaultSettings
        {
            public static List<DefaultSetting> DeviceSettings = new List<DefaultSetting>
            {
                new DefaultSetting { Setting = SettingKeys.ServerUrl, DefaultValue = "" },
                new DefaultSetting { Setting = SettingKeys.SyncMethod, DefaultValue = "2" },
                new DefaultSetting { Setting = SettingKeys.BeepIntensity, DefaultValue = "50" },
            };
        }
    }
}
