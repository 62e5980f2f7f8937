// Stands in for Plugin.Media: the photo is what the simulated camera (Simulated.Camera) sees, stored as a JPEG.
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;
using SkiaSharp;

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static MediaImplementation Current { get; } = new MediaImplementation();
    }

    public class MediaImplementation
    {
        public bool IsCameraAvailable => true;

        public bool IsTakePhotoSupported => true;

        public Task<bool> Initialize() => Task.FromResult(true);

        /// <summary>
        /// Null, as when the user cancels, while the camera sees nothing.
        /// </summary>
        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            var seen = Simulated.Camera.Capture();
            if (seen == null)
                return Task.FromResult<MediaFile>(null);

            using (var bitmap = SKBitmap.Decode(seen))
            {
                // What is no image is stored as it came, for the app to fail on when it reads it.
                if (bitmap == null)
                    return Task.FromResult(new MediaFile(seen));
                using (var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, options.CompressionQuality))
                    return Task.FromResult(new MediaFile(data.ToArray()));
            }
        }
    }
}

namespace Plugin.Media.Abstractions
{
    public class StoreCameraMediaOptions
    {
        public bool SaveToAlbum { get; set; }

        public string Name { get; set; }

        public int CompressionQuality { get; set; } = 100;
    }

    public class MediaFile : System.IDisposable
    {
        readonly byte[] photo;

        public MediaFile(byte[] photo) => this.photo = photo;

        public Stream GetStream() => new MemoryStream(photo);

        public void Dispose()
        {
        }
    }
}
