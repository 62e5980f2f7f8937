using ObleMex.Rfid.AsciiProtocol.Commands;

namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// Sends commands to a reader and hands the replies to responders.
    /// </summary>
    public interface IAsciiCommander
    {
        /// <summary>
        /// Sends the command and returns once its reply has ended; throws AsciiProtocolException
        /// when the reader answers with an error or not at all.
        /// </summary>
        void ExecuteCommand(AsciiCommandBase command, IAsciiCommandResponder responder);
    }
}
