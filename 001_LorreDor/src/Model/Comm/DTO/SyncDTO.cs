/*
 * Carry a synchronization's id and creation time, and a reported sync status, from the server.
 */
using System;
using LorreDor.Data.Enums;

namespace LorreDor.Model.Comm.DTO
{
    public class SynchronizationDTO
    {
        public Guid SynchronizationId { get; set; }
        public DateTime? CreatedDate { get; set; }
    }

    public class SyncStatusDTO
    {
        public SyncStatus Status { get; set; }
    }
}
