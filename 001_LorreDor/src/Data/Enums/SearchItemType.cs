/*
 * Kind of item a search hit refers to; Unknown covers unmatched entries.
 */
namespace LorreDor.Data.Enums
{
    public enum SearchItemType
    {
        Asset,
        CostCenter,
        Location,
        AssetOwner,
        Unknown
    }
}
