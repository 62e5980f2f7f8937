/*
 * Three log severities; Error is value 0, so it is the default.
 */
namespace LorreDor.Data.Enums
{
    public enum LogLevel
    {
        Error,
        Debug,
        Info
    }
}
