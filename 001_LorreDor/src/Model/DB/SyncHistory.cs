/*
 * One synchronization history row: its inventory, status, details text and synchronization id.
 */
using System;
using LorreDor.Model.Comm;

namespace LorreDor.Model.DB
{
    public class SyncHistory : EntityWithId
    {
        public Guid? Inventory { get; set; }
        public SyncStatusCode Status { get; set; }
        public string Details { get; set; }
        public Guid? SynchronizationId { get; set; }
    }
}
