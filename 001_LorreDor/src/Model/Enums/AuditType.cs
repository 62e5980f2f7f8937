/*
 * Audit method. Scanner and Camera are aliases of Barcode (0), so they cannot be told apart.
 */
namespace LorreDor.Model.Enums
{
    public enum AuditType
    {
        Scanner = Barcode,
        Camera = Barcode,
        Barcode = 0,
        Manual,
        RFID
    }
}
