namespace ObleMex.Rfid.AsciiProtocol.Commands
{
    /// <summary>
    /// A command that renders itself as one line for the reader.
    /// </summary>
    public interface IAsciiCommand
    {
        string CommandLine();
    }
}
