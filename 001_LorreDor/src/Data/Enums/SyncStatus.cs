/*
 * Synchronization lifecycle states. Explicit values keep progress states 0–4 apart from error
 * codes starting at 100, so renumbering changes any stored or transmitted value.
 */
namespace LorreDor.Data.Enums
{
    public enum SyncStatus
    {
        New = 0,
        DataTransfered = 1,
        DataProcessing = 2,
        DataProcessed = 3,
        Finished = 4,
        ErrorUnknown = 100,
        ErrorInventoryLocked = 101,
        ErrorInvalidSyncStatus = 102,
        ErrorNoActiveInventory = 103,
    }
}
