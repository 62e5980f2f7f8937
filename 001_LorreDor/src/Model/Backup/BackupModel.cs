/*
 * Holds a snapshot of account data and one inventory, stamped with BackupDate. It carries profile,
 * account and device settings, account profiles and users, and the inventory's asset owners,
 * locations, cost centers, assets and sync history. It only holds data and defines no behavior.
 */
using LorreDor.Communication.Interfaces;
using LorreDor.Data.Constants;
using LorreDor.Helpers;
using LorreDor.Model.DB;
using LorreDor.Model.File;
using LorreDor.Model.Setting;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace LorreDor.Model.Backup
{
    #region################################ [ BackupModel ] ################################
    /// <summary>
    /// Declared without an access modifier, so it is internal to this assembly.
    /// </summary>
    class BackupModel
    {
        public DateTime BackupDate { get; set; }

        //Account items
        public IEnumerable<ProfileSetting> ProfileSettings { get; set; }
        public IEnumerable<AccountSetting> AccountSettings { get; set; }
        public IEnumerable<DeviceSetting> DeviceSettings { get; set; }
        public IEnumerable<AccountProfile> AccountProfiles { get; set; }
        public IEnumerable<AccountUser> AccountUsers { get; set; }

        //Inventory items
        public Inventory Inventory { get; set; }
        public IEnumerable<AssetOwner> AssetOwners { get; set; }
        public IEnumerable<InventoryLocation> InventoryLocations { get; set; }
        public IEnumerable<InventoryCostCenter> InventoryCostCenters { get; set; }
        public IEnumerable<InventoryAsset> InventoryAssets { get; set; }
        public IEnumerable<SyncHistory> SyncHistory { get; set; }
    }
    #endregion------------------------------------------------------------------------------
}
