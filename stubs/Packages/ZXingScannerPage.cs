// Stands in for ZXing.Net.Mobile.Forms: the scanner page decodes, with ZXing.Net, the barcode in the image the
// simulated camera (Simulated.Camera) sees, when it is shown and whenever that image changes while it scans.
using System;
using SkiaSharp;
using Xamarin.Forms;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public bool AutoRotate { get; set; }

        public bool UseNativeScanning { get; set; }
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerPage : ContentPage
    {
        readonly ZXing.Mobile.MobileBarcodeScanningOptions options;
        bool torchOn;

        public ZXingScannerPage(ZXing.Mobile.MobileBarcodeScanningOptions options, View customOverlay)
        {
            this.options = options;
            Content = customOverlay;
        }

        public event Action<Result> OnScanResult;

        public bool IsScanning { get; set; }

        /// <summary>
        /// This only flips a flag; the real page turns the camera's torch on or off.
        /// </summary>
        public void ToggleTorch() => torchOn = !torchOn;

        protected override void OnAppearing()
        {
            base.OnAppearing();
            IsScanning = true;
            Simulated.Camera.ImageChanged += Scan;
            Scan();
        }

        protected override void OnDisappearing()
        {
            Simulated.Camera.ImageChanged -= Scan;
            IsScanning = false;
            base.OnDisappearing();
        }

        void Scan()
        {
            var seen = Simulated.Camera.Capture();
            if (!IsScanning || seen == null)
                return;

            using (var bitmap = SKBitmap.Decode(seen))
            using (var pixels = bitmap?.Copy(SKColorType.Bgra8888))
            {
                if (pixels == null)
                    return;

                // Only AutoRotate is applied here; UseNativeScanning is ignored, while the real
                // scanner can decode with the platform's native scanner.
                var reader = new BarcodeReaderGeneric { AutoRotate = options.AutoRotate };
                var result = reader.Decode(new RGBLuminanceSource(pixels.Bytes, pixels.Width, pixels.Height, RGBLuminanceSource.BitmapFormat.BGRA32));
                if (result != null)
                    OnScanResult?.Invoke(result);
            }
        }
    }
}
