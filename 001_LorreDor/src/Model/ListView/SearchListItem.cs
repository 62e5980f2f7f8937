/*
 * A search result row; the constructor does not set OrganizationCode, and Type defaults to
 * Unknown.
 */
using LorreDor.Data.Enums;

namespace LorreDor.Model.ListView
{
    public class SearchListItem
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public string IconFile { get; set; }
        public SearchItemType Type { get; set; }
        public string OrganizationCode { get; set; }

        /// <summary>
        /// Type is optional, so callers that cannot tell the kind leave it Unknown.
        /// </summary>
        public SearchListItem(string name, string code, string iconFile, SearchItemType type = SearchItemType.Unknown)
        {
            Name = name;
            Code = code;
            IconFile = iconFile;
            Type = type;
        }
    }
}
