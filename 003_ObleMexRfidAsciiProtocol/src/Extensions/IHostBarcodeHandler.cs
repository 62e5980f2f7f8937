/*
 * A barcode handler that also tells callers whether it is available.
 */
namespace ObleMex.Rfid.AsciiProtocol.Extensions
{
    public interface IHostBarcodeHandler : IBarcodeHandler
    {
        bool IsAvailable
        {
            get;
        }
    }
}
