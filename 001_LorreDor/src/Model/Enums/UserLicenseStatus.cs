/*
 * User license states; Activated is 0, the default, and NonExisting covers users with no license
 * record.
 */
namespace LorreDor.Model.Enums
{
    public enum UserLicenseStatus
    {
        Activated = 0,
        Deactivated = 1,
        OutOfUserLicenses = 2,
        LicenseTampered = 3,
        AccountLicenseInvalid = 4,
        NoAdminsRemaining = 5,
        NonExisting = 6
    }
}
