namespace ObleMex.Rfid.AsciiProtocol.Platforms
{
    /// <summary>
    /// Marks a transport that is a serial port.
    /// </summary>
    public interface ISerialPort
    {
    }
}
