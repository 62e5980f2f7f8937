namespace ObleMex.Rfid.AsciiProtocol.Platform
{
    using System;

    /// <summary>
    /// Base class for barcode sources: tracks whether a scan is in progress and reports scanned barcodes.
    /// </summary>
    public abstract class BarcodeHandler : IBarcodeHandler
    {
        /// <summary>
        /// Occurs when a barcode has been scanned, with its data and the time of the scan.
        /// </summary>
        public event Action<string, DateTime> BarcodeScanned;

        public bool IsScanning { get; private set; }

        /// <summary>
        /// Starts a scan; false when one is already in progress.
        /// </summary>
        public virtual bool InitiateScan()
        {
            if (this.IsScanning)
            {
                return false;
            }
            this.IsScanning = true;
            return true;
        }

        /// <summary>
        /// Cancels the scan in progress; false when there is none.
        /// </summary>
        public virtual bool CancelScan()
        {
            if (!this.IsScanning)
            {
                return false;
            }
            this.IsScanning = false;
            return true;
        }

        protected void FireBarcodeScanned(string data, DateTime time)
        {
            this.IsScanning = false;
            this.BarcodeScanned?.Invoke(data, time);
        }
    }
}
