/*
 * Holds a barcode type for dynamic code selection together with an optional organization code,
 * which the single-argument constructor leaves null.
 */
using System;

namespace LorreDor.Model.Scan
{
    public class DynamicCodeSelection
    {
        public BarcodeType Type { get; set; }
        public string OrganizationCode { get; set; }

        public DynamicCodeSelection(BarcodeType type)
        {
            this.Type = type;
        }

        public DynamicCodeSelection(BarcodeType type, string orgCode)
        {
            this.Type = type;
            this.OrganizationCode = orgCode;
        }
    }
}
