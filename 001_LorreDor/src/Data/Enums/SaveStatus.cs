/*
 * Save outcome; DuplicateFound is reported apart from a general Error.
 */
namespace LorreDor.Data.Enums
{
    public enum SaveStatus
    {
        Success,
        Error,
        DuplicateFound
    }
}
