using System;
using System.Collections.Generic;
using LorreDor.Model.DB;
using LorreDor.Model.Enums;

namespace LorreDor.Model.Comm.DTO
{
    // The server sends and receives entities in their stored shape, so each DTO is its entity.
    // sqlite-net maps a row by its runtime type: copy a DTO into a new entity before storing it.
    public class InventoryDTO : Inventory { }
    public class AssetResponseDTO : InventoryAsset { }
    public class LocationDTO : InventoryLocation { }
    public class CostCenterDTO : InventoryCostCenter { }
    public class AssetOwnerDTO : AssetOwner { }
    public class OrganizationDTO : Organization { }
    public class UserResponseDTO : AccountUser { }
    public class InventoryAssetImageDTO : InventoryAssetImage { }
    public class RoleDTO { }
    public class HealthDTO { }
    public class TerminalDTO { }

    /// <summary>
    /// The logged-in user with the account (its licence), the profile and their settings, and the
    /// user's claims.
    /// </summary>
    public class UserProfileDTO
    {
        public Guid AccountId { get; set; }
        public AccountLicenseStatus LicenseStatus { get; set; }
        public string LicenseModules { get; set; }
        public AccountUser User { get; set; }
        public Guid ProfileId { get; set; }
        public List<SettingDTO> AccountSettings { get; set; }
        public List<SettingDTO> ProfileSettings { get; set; }
        public List<CurrentUserClaim> Claims { get; set; }
    }

    public class SettingDTO
    {
        public Guid AccountId { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
