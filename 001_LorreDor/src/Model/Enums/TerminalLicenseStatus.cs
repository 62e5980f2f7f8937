/*
 * Terminal license states; Active is 0, so an unset value reads Active.
 */
namespace LorreDor.Model.Enums
{
    public enum TerminalLicenseStatus
    {
        Active = 0,
        OutOfTerminalLicenses = 1,
        LicenseTampered = 2,
        AccountLicenseInvalid = 3
    }
}
