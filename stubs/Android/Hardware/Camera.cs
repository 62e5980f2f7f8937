// Stands in for the device's camera: what it sees is the image file the host's `camera FILE` command puts in front of it.
using System;
using System.IO;

namespace Simulated
{
    public static class Camera
    {
        static string imageFile;

        /// <summary>
        /// Raised when something else comes in front of the camera.
        /// </summary>
        public static event Action ImageChanged;

        /// <summary>
        /// The image file in front of the camera; null when it sees nothing.
        /// </summary>
        public static string ImageFile
        {
            get => imageFile;
            set { imageFile = value; ImageChanged?.Invoke(); }
        }

        /// <summary>
        /// The encoded image the camera sees now, or null when it sees nothing.
        /// </summary>
        public static byte[] Capture() => imageFile != null && File.Exists(imageFile) ? File.ReadAllBytes(imageFile) : null;
    }
}
