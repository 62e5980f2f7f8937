/*
 * Scope a setting belongs to: device, user profile, or whole account.
 */
namespace LorreDor.Data.Enums
{
    public enum SettingType
    {
        Device,
        Profile,
        Account
    }
}
