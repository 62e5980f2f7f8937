/*
 * Reports the outcome of a sync-status query. Neither factory sets SyncStatus, so it holds the
 * enum's zero value until the caller assigns it after Success or Error returns.
 */
using LorreDor.Data.Enums;

namespace LorreDor.Model.Comm.Result
{
    public class SyncStatusResult : StatusResult
    {
        public SyncStatus SyncStatus { get; set; }

        public SyncStatusResult(bool status, string description) : base(status, description)
        {
            
        }

        public static SyncStatusResult Success(string description = "")
        {
            return new SyncStatusResult(true, description);
        }

        public static SyncStatusResult Error(string description = "")
        {
            return new SyncStatusResult(false, description);
        }
    }
}
