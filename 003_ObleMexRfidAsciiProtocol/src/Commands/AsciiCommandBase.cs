using ObleMex.Rfid.AsciiProtocol.Parsers;
using ObleMex.Rfid.AsciiProtocol.Responders;

namespace ObleMex.Rfid.AsciiProtocol.Commands
{
    /// <summary>
    /// A command that parses its own reply: an OK or error line ends it, other lines go to
    /// ProcessReplyLine.
    /// </summary>
    public abstract class AsciiCommandBase : IAsciiCommand, IAsciiCommandResponder
    {
        public CommandResponse Response { get; } = new CommandResponse();

        public IAsciiCommandResponder Responder { get { return this; } }

        public abstract string CommandLine();

        /// <summary>
        /// Returns true when the line belongs to this command's reply.
        /// </summary>
        protected virtual bool ProcessReplyLine(string line)
        {
            return false;
        }

        bool IAsciiCommandResponder.ProcessReceivedLine(IAsciiResponseLine line, bool moreLinesAvailable)
        {
            string errorMessage;
            if (LineSyntax.IsReplyEnd(line.Text, out errorMessage))
            {
                Response.Complete(errorMessage);
                return true;
            }
            return ProcessReplyLine(line.Text);
        }
    }
}
