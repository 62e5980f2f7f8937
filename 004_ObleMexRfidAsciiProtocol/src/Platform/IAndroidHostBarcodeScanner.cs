namespace ObleMex.Rfid.AsciiProtocol.Platform
{
    using System;

    using ObleMex.Rfid.AsciiProtocol.Extensions;

    /// <summary>
    /// A barcode scanner of the Android host device, following the activity's lifecycle.
    /// </summary>
    public interface IAndroidHostBarcodeScanner : IHostBarcodeHandler, IAndroidLifecycle, IDisposable
    {
    }
}
