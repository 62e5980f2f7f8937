using System;
using LorreDor.Model.DB;

namespace LorreDor.Model.ListView
{
    /// <summary>
    /// A picker entry; a null Id stands for no organization.
    /// </summary>
    public class OrganizationListItem
    {
        public Guid? Id { get; set; }
        public string DisplayText { get; set; }

        public OrganizationListItem()
        {
        }

        public OrganizationListItem(Organization organization)
        {
            Id = organization.Id;
            DisplayText = organization.Code + " - " + organization.Name;
        }

        public override string ToString()
        {
            return DisplayText;
        }
    }
}
