/*
 * Selects which parts of an asset view apply: details, images, a new asset, or everything.
 */
namespace LorreDor.Data.Enums
{
    public enum AssetDetailsMode
    {
        DetailsOnly,
        ImagesOnly,
        New,
        Full
    }
}
