/*
 * Classifies a scanned barcode as location, cost center, asset, or unknown.
 */
namespace LorreDor.Model.Scan
{
    public enum BarcodeType
    {
        Location,
        CostCenter,
        Asset,
        Unknown
    }
}
