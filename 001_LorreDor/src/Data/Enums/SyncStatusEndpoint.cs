/*
 * Selects which sync status endpoint is targeted: transferred, finished, or status query.
 */
namespace LorreDor.Data.Enums
{
    public enum SyncStatusEndpoint
    {
        Transfered,
        Finished,
        Status
    }
}
