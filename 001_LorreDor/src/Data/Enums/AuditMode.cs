/*
 * Audit mode per account; Unknown is first, so an unset value reads as Unknown.
 */
namespace LorreDor.Data.Enums
{
    public enum AuditMode
    {
        Unknown,
        FixedLength,
        DynamicLength
    }
}
