/*
 * Result of auditing one asset: success, a repeat audit, or failure.
 */
namespace LorreDor.Data.Enums
{
    public enum AuditStatus
    {
        Ok,
        AlreadyAudited,
        Error
    }
}
