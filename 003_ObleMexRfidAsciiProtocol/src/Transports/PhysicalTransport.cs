/*
 * The physical link kind of a transport or enumerator; Unknown is the zero value and so the
 * default.
 */
namespace ObleMex.Rfid.AsciiProtocol.Transports
{
    public enum PhysicalTransport
    {
        Unknown,
        Apple,
        Bluetooth,
        Usb,
        Network,
    }
}
