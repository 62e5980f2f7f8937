/*
 * A row of the manual entry list; the organization fields stay null when they are not given.
 */
namespace LorreDor.Model.ListView
{
    public class ManualEntryListItem
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public string OrganizationCode { get; set; }
        public string OrganizationName { get; set; }

        /// <summary>
        /// The optional arguments let callers without an organization pass only the name and code.
        /// </summary>
        public ManualEntryListItem(string name, string code, string organizationCode = null, string organizationName = null)
        {
            Name = name;
            Code = code;
            OrganizationCode = organizationCode;
            OrganizationName = organizationName;
        }
    }
}
