// Stand-in for Android.Media and Android.Graphics of Mono.Android: tones and media playback written to the log,
// bitmaps decoded, scaled and compressed with SkiaSharp.
using System.IO;
using SkiaSharp;
using Simulated;

namespace Android.Media
{
    public enum Stream
    {
        Notification = 5,
    }

    public enum Tone
    {
        PropBeep = 24,
        PropAck = 25,
        PropNack = 26,
        PropBeep2 = 28,
    }

    public class ToneGenerator : Java.Lang.Object
    {
        private readonly Stream streamType;
        private readonly int volume;

        public ToneGenerator(Stream streamType, int volume)
        {
            this.streamType = streamType;
            this.volume = volume;
        }

        /// <summary>
        /// Release does nothing in this stub; Android's frees the generator's native resources.
        /// </summary>
        public void Release()
        {
        }

        public bool StartTone(Tone toneType)
        {
            // No tone sounds in this stub: the request is only logged and always reports success.
            Phone.WriteLog('I', "ToneGenerator", $"tone {toneType} on {streamType} at volume {volume}");
            return true;
        }
    }

    public class MediaPlayer : Java.Lang.Object
    {
        private string source;
        private bool prepared;

        public event System.EventHandler Prepared;

        public event System.EventHandler Completion;

        public void SetDataSource(string path) => source = path;

        /// <summary>The player is prepared on a later turn of the UI thread, which then hears Prepared.</summary>
        public void PrepareAsync()
        {
            Phone.WriteLog('I', "MediaPlayer", "prepare " + source);
            Phone.Post(() =>
            {
                prepared = true;
                Prepared?.Invoke(this, System.EventArgs.Empty);
            });
        }

        /// <summary>Before it is prepared the player refuses to start, as Android's does, and nothing plays; the sound ends
        /// (Completion) on the next turn.</summary>
        public void Start()
        {
            if (!prepared)
            {
                Phone.WriteLog('E', "MediaPlayer", "start called before the player was prepared: error (-38, 0)");
                return;
            }
            Phone.WriteLog('I', "MediaPlayer", "play " + source);
            // Completion comes on the next UI turn with no playing time, whereas Android raises it
            // once the sound has played to its end.
            Phone.Post(() => Completion?.Invoke(this, System.EventArgs.Empty));
        }

        /// <summary>
        /// Release only logs here, whereas Android frees the player for good.
        /// </summary>
        public void Release() => Phone.WriteLog('I', "MediaPlayer", "release " + source);
    }
}

namespace Android.Graphics
{
    public sealed class Bitmap : Java.Lang.Object
    {
        internal Bitmap(SKBitmap image)
        {
            Image = image;
        }

        internal SKBitmap Image { get; }

        public int Width => Image.Width;

        public int Height => Image.Height;

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter) =>
            new Bitmap(src.Image.Resize(new SKImageInfo(dstWidth, dstHeight), filter ? SKFilterQuality.Medium : SKFilterQuality.None));

        public bool Compress(CompressFormat format, int quality, System.IO.Stream stream)
        {
            using (var image = SKImage.FromBitmap(Image))
            using (var data = image.Encode(format.Format, quality))
            {
                if (data == null)
                {
                    return false;
                }
                data.SaveTo(stream);
                return true;
            }
        }

        protected override void Dispose(bool disposing) => Image.Dispose();

        public sealed class CompressFormat
        {
            private CompressFormat(SKEncodedImageFormat format)
            {
                Format = format;
            }

            internal SKEncodedImageFormat Format { get; }

            public static CompressFormat Jpeg { get; } = new CompressFormat(SKEncodedImageFormat.Jpeg);
        }
    }

    public static class BitmapFactory
    {
        /// <summary>Null when the bytes are no image, as on Android.</summary>
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            var image = SKBitmap.Decode(new MemoryStream(data, offset, length));
            return image == null ? null : new Bitmap(image);
        }
    }
}
