namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// One line received from the reader, without its line ending.
    /// </summary>
    public interface IAsciiResponseLine
    {
        string Text { get; }
    }

    internal class AsciiResponseLine : IAsciiResponseLine
    {
        public AsciiResponseLine(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }
}
