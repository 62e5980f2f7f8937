/*
 * License modules that can be enabled for an account: RFID and print.
 */
namespace LorreDor.Model.Enums
{
    public enum LicenseModules
    {
        FIND_RFID,
        FIND_PRINT
    }
}
