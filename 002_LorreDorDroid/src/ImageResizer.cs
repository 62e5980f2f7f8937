/*
 * Downscales encoded image bytes so they fit inside a width by height box while keeping the aspect
 * ratio, re-encoding the result as JPEG. The work runs synchronously and the result is wrapped in
 * a completed Task.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Android.Graphics;
using LorreDor.Helpers;
using static Android.Graphics.Bitmap;

namespace LorreDor.Droid
{
    class ImageResizer : IImageResizer
    {
        public Task<byte[]> ResizeImage(byte[] imageData, float width, float height)
        {
            // Load the bitmap
            Android.Graphics.Bitmap originalImage = Android.Graphics.BitmapFactory.DecodeByteArray(imageData, 0, imageData.Length);
            int originalWidth = originalImage.Width;
            int originalHeight = originalImage.Height;

            // Calculate the scaling factor
            float scaleFactor = Math.Min(width / originalWidth, height / originalHeight);

            // Only resize if it is bigger than required size
            if (scaleFactor >= 1)
            {
                originalImage.Dispose();
                // Images already inside the box come back as the original bytes, not re-encoded.
                return Task.FromResult(imageData);
            }

            // The smaller ratio makes both sides fit, e.g. 4000x3000 into 1000x1000 gives
            // min(0.25, 0.333) = 0.25, so 1000x750.
            float newWidth = scaleFactor * originalWidth;
            float newHeight = scaleFactor * originalHeight;

            // Create the resized image
            Android.Graphics.Bitmap resizedImage = Android.Graphics.Bitmap.CreateScaledBitmap(originalImage, (int)newWidth, (int)newHeight, false);
            originalImage.Dispose();

            using (var stream = new MemoryStream())
            {
                resizedImage.Compress(CompressFormat.Jpeg, 100, stream);
                resizedImage.Dispose();
                return Task.FromResult(stream.ToArray());
            }
        }
    }
}
