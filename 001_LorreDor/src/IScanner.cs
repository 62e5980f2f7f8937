/*
 * A device that can start a barcode scan with a single call.
 */
namespace LorreDor
{
    public interface IScanner
    {
        void Scan();
    }
}
