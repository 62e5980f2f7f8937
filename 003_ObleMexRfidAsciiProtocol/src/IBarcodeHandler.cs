namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// A source of scanned barcodes.
    /// </summary>
    public interface IBarcodeHandler
    {
    }
}
