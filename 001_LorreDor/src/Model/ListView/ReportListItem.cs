/*
 * Holds one report row for display and picks which code and name to show. ShownName and ShownCode
 * fall back to the old values when ShowNew is off or the new value is empty. ToString joins the
 * shown values.
 */
namespace LorreDor.Model.ListView
{
    /// <summary>
    /// A report row. When the entity was renamed, InverseShowNew switches between the old and the
    /// new code and name.
    /// </summary>
    public class ReportListItem
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public string Date { get; set; }
        public string StatusLabel { get; set; }
        public string StatusValue { get; set; }
        public string NewName { get; set; }
        public string NewCode { get; set; }
        public bool ShowNew { get; set; }
        /// <summary>
        /// For example, Name "Desk" with NewName "" and ShowNew true still shows "Desk", because an
        /// empty rename is ignored.
        /// </summary>
        public string ShownName => ShowNew && !string.IsNullOrEmpty(NewName) ? NewName : Name;
        public string ShownCode => ShowNew && !string.IsNullOrEmpty(NewCode) ? NewCode : Code;

        /// <summary>
        /// Short form for rows without a status; it passes null for the label and the value.
        /// </summary>
        public ReportListItem(string name, string code, string date, string newName, string newCode)
            : this(name, code, date, null, null, newName, newCode)
        {
        }

        public ReportListItem(string name, string code, string date, string statusLabel, string statusValue, string newName, string newCode)
        {
            Name = name;
            Code = code;
            Date = date;
            StatusLabel = statusLabel;
            StatusValue = statusValue;
            NewName = newName;
            NewCode = newCode;
        }

        public bool HasItemChanged()
        {
            return !string.IsNullOrEmpty(NewName) || !string.IsNullOrEmpty(NewCode);
        }

        public void InverseShowNew()
        {
            ShowNew = !ShowNew;
        }

        public override string ToString()
        {
            // TrimEnd drops the trailing spaces that empty or null parts leave, so a row without a
            // status ends after Date.
            return $"{ShownCode} {ShownName} {Date} {StatusLabel} {StatusValue}".TrimEnd();
        }
    }
}
