using System;
using LorreDor.Model.Enums;

namespace LorreDor.Model.DB
{
    /// <summary>
    /// LicenseModules holds the licensed LicenseModules names, comma-separated.
    /// </summary>
    public class Account : EntityWithId
    {
        public AccountLicenseStatus LicenseStatus { get; set; }
        public string LicenseModules { get; set; }
    }

    public class AccountProfile : EntityWithId { }

    /// <summary>
    /// SupportedLanguage is the id of that row.
    /// </summary>
    public class AccountUser : EntityWithId
    {
        public string Username { get; set; }
        public bool Mobile { get; set; }
        public Guid SupportedLanguage { get; set; }
        public UserLicenseStatus LicenseStatus { get; set; }
    }

    /// <summary>
    /// A concrete class: entity pickers show owners and organizations through it.
    /// </summary>
    public class AccountEntity : EntityWithId
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }

    public class Organization : AccountEntity { }

    public class SupportedLanguage : EntityWithId
    {
        public string LanguageCulture { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// A claim of the logged-in user, such as "Permissions.Inventory.Delete" in Value.
    /// </summary>
    public class CurrentUserClaim
    {
        public string Type { get; set; }
        public string Value { get; set; }
    }
}
