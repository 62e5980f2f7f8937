/*
 * Selects a report: assets, locations or asset changes, each filtered by audit or visit state.
 */
namespace LorreDor.Data.Enums
{
    public enum ReportType
    {
        AllAssets,
        AuditedAssets,
        AllLocations,
        VisitedLocations,
        RemainingLocations,
        AddedAssets,
        MovedAssets,
        WriteOffAssets
    }
}
