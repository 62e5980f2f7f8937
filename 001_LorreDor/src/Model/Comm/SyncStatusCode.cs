/*
 * Sync result codes; values jump from 3 to 16, so the numbers are explicit.
 */
namespace LorreDor.Model.Comm
{
    public enum SyncStatusCode
    {
        Ok = 0,
        InvalidLicense = 1,
        InvalidData = 2,
        NoData = 3,
        InvalidInventory = 16,
        InvalidUser = 17,
        Unknown = 18,
        DeviceError = 19
    }
}
