namespace LorreDor.Model.Scan
{
    /// <summary>
    /// A scanned code and what it stands for. For a fixed-length code the type follows from the
    /// length: the location, then the cost center, then the asset code length; otherwise Unknown.
    /// </summary>
    public class Barcode
    {
        public string Data { get; set; }
        public BarcodeType Type { get; set; } = BarcodeType.Unknown;

        public Barcode(BarcodeMessage message, bool isFixedLengthCode)
        {
            Data = message.Data;
            if (isFixedLengthCode && Data != null)
            {
                if (Data.Length == App.DataService.GetLocationCodeLength())
                {
                    Type = BarcodeType.Location;
                }
                else if (Data.Length == App.DataService.GetCostCenterCodeLength())
                {
                    Type = BarcodeType.CostCenter;
                }
                else if (Data.Length == App.DataService.GetAssetCodeLength())
                {
                    Type = BarcodeType.Asset;
                }
            }
        }
    }
}
