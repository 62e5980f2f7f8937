/*
 * Asynchronously resizes encoded image bytes to a target width and height.
 */
using LorreDor.Model.Custom;
using System.Threading.Tasks;

namespace LorreDor.Helpers
{
    public interface IImageResizer
    {
        Task<byte[]> ResizeImage(byte[] imageData, float width, float height);
    }
}
