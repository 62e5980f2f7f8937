/*
 * Reports the outcome of a synchronization. Both factories set only status and description, so
 * Synchronization stays null until the caller assigns it on the returned object.
 */
using LorreDor.Model.Comm.DTO;

namespace LorreDor.Model.Comm.Result
{
    public class SyncResult : StatusResult
    {
        public SynchronizationDTO Synchronization { get; set; }

        public SyncResult(bool status, string description) : base(status, description)
        {
            
        }

        public static SyncResult Success(string description = "")
        {
            return new SyncResult(true, description);
        }

        public static SyncResult Error(string description = "")
        {
            return new SyncResult(false, description);
        }
    }
}
