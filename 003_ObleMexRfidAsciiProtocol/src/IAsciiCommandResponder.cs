namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// Takes part in handling the lines a commander receives.
    /// </summary>
    public interface IAsciiCommandResponder
    {
        /// <summary>
        /// Returns true when the line is claimed, so no later responder sees it.
        /// </summary>
        bool ProcessReceivedLine(IAsciiResponseLine line, bool moreLinesAvailable);
    }
}
