using System;

namespace LorreDor.Model.Custom
{
    /// <summary>
    /// A report row as the report queries select it. Location reports fill Additional1 and
    /// Additional2 with the audited and the total asset count.
    /// </summary>
    public class ReportEntity
    {
        public Guid? Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string NewCode { get; set; }
        public string NewName { get; set; }
        public DateTime? ChangedDate { get; set; }
        public int Additional1 { get; set; }
        public int Additional2 { get; set; }
    }
}
