/*
 * Classifies an asset image as info, write-off, or some other kind.
 */
namespace LorreDor.Data.Enums
{
    public enum ImageType
    {
        Info,
        WriteOff,
        Other
    }
}
