/*
 * Visual progress outcome; Default (0) means neither error nor success yet.
 */
namespace LorreDor.Data.Enums
{
    public enum ProgressState
    {
        Default,
        Error,
        Success
    }
}
