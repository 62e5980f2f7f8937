namespace LorreDor.Model.ListView
{
    /// <summary>
    /// A row of the counting list. A null AssetOwner or OrganizationCode hides that line.
    /// </summary>
    public class AssetListItem
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public string CostCenter { get; set; }
        public string AssetOwner { get; set; }
        public string OrganizationCode { get; set; }
        public bool ShowAssetOwner => AssetOwner != null;
        public bool ShowOrganization => OrganizationCode != null;

        public AssetListItem(string name, string code, string costCenter, string assetOwner, string organizationCode)
        {
            Name = name;
            Code = code;
            CostCenter = costCenter;
            AssetOwner = assetOwner;
            OrganizationCode = organizationCode;
        }
    }
}
