/*
 * Account license states; Active is 4, so an unset value reads as NotActivated.
 */
namespace LorreDor.Model.Enums
{
    public enum AccountLicenseStatus
    {
        NotActivated = 0,
        Expired = 1,
        LicenseTampered = 2,
        TerminalsTampered = 3,
        Active = 4,
        UsersTampered = 5
    }
}
