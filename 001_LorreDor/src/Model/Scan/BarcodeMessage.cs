using System;

namespace LorreDor.Model.Scan
{
    /// <summary>
    /// A scan as the scanner or manual entry delivers it. Source is "Scanner" or "MANUAL";
    /// Technology is the symbology, e.g. "EAN13".
    /// </summary>
    public class BarcodeMessage
    {
        public DateTime ScannedDate { get; set; }
        public string Source { get; set; }
        public string Data { get; set; }
        public int Length { get; set; }
        public string Technology { get; set; }
    }
}
