/*
 * Manual selection either picks a pair or a single location.
 */
namespace LorreDor.Model.Enums
{
    public enum ManualSelectType
    {
        Pair,
        Location
    }
}
