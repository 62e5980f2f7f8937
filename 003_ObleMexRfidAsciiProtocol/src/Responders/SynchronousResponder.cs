namespace ObleMex.Rfid.AsciiProtocol.Responders
{
    /// <summary>
    /// Hands lines to the responder of the command being executed, if any.
    /// </summary>
    internal class SynchronousResponder : IAsciiCommandResponder
    {
        private volatile IAsciiCommandResponder current;

        public IAsciiCommandResponder Current { get { return current; } set { current = value; } }

        public bool ProcessReceivedLine(IAsciiResponseLine line, bool moreLinesAvailable)
        {
            var responder = current;
            return responder != null && responder.ProcessReceivedLine(line, moreLinesAvailable);
        }
    }
}
