/*
 * Five-state permission answer; No is 0, so an unset Permission means No.
 */
namespace LorreDor.Data.Enums
{
    public enum Permission
    {
        No,
        Yes,
        Ask,
        Unknown,
        Missing
    }
}
