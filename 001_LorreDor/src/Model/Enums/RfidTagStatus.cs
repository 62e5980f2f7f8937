/*
 * RFID tag states declared out of order; Pending is 0, the default.
 */
namespace LorreDor.Model.Enums
{
    public enum RfidTagStatus
    {
        Missing = 2,
        Done = 1,
        Pending = 0,
        Unknown = 3
    }
}
