using System;

namespace LorreDor.Model.DB
{
    /// <summary>
    /// Common part of assets, locations, cost centers and asset owners. NewCode and NewName hold a
    /// rename made on the device until the server takes it over.
    /// </summary>
    public class InventoryEntity : EntityWithId
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string NewCode { get; set; }
        public string NewName { get; set; }
        public string Description { get; set; }
        public bool HasChanged { get; set; }
        public bool? IsNew { get; set; }
        public Guid Inventory { get; set; }
    }

    public class InventoryLocation : InventoryEntity { }

    public class InventoryCostCenter : InventoryEntity { }

    public class AssetOwner : InventoryEntity { }
}
