using System;

namespace LorreDor.Model.DB
{
    /// <summary>
    /// A key and its text value; only the three subclasses are tables.
    /// </summary>
    public class Setting : EntityWithId
    {
        public string Key { get; set; }
        public string SettingValue { get; set; }
    }

    public class DeviceSetting : Setting { }

    public class AccountSetting : Setting
    {
        public Guid Account { get; set; }
    }

    public class ProfileSetting : Setting
    {
        public Guid Profile { get; set; }
    }
}
