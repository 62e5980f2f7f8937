/*
 * An asset row of an inventory as stored and posted: expected and actual location and cost center,
 * owner and tag changes, audit details and free-text fields.
 */
using System;

namespace LorreDor.Model.DB
{
    /// <summary>
    /// Locations, cost centers and owners are referenced by code; AuditUser and Organization by id.
    /// AuditType holds the value of Model.Enums.AuditType.
    /// </summary>
    public class InventoryAsset : InventoryEntity
    {
        public string ExpectedLocation { get; set; }
        public string ActualLocation { get; set; }
        public string ExpectedCostCenter { get; set; }
        public string ActualCostCenter { get; set; }
        public string AssetOwner { get; set; }
        /// <summary>
        /// NewAssetOwner, like NewRfidTag, sits beside its original value, so the old and the
        /// changed value are both kept.
        /// </summary>
        public string NewAssetOwner { get; set; }
        public DateTime? AuditTime { get; set; }
        public Guid? AuditUser { get; set; }
        /// <summary>
        /// This is a nullable int rather than the enum, so the column stores the number and may
        /// stay empty.
        /// </summary>
        public int? AuditType { get; set; }
        public string AuditComment { get; set; }
        public bool WriteOff { get; set; }
        public int? AssetCount { get; set; }
        public Guid? Organization { get; set; }
        public string RfidTag { get; set; }
        public string NewRfidTag { get; set; }
        public string SerialNumber { get; set; }
        public string StatusCode { get; set; }
        public string StatusDescription { get; set; }
        public string OptionalText1 { get; set; }
        public string OptionalText2 { get; set; }
        public string OptionalText3 { get; set; }
        public string OptionalText4 { get; set; }
        public string OptionalText5 { get; set; }
    }
}
