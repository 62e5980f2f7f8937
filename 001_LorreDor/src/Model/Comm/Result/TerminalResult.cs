/*
 * Reports the outcome of a terminal lookup. Success attaches the given TerminalDTO with status
 * true, while Error sets status false and leaves Terminal null. Each one forwards the description
 * to StatusResult.
 */
using LorreDor.Model.Comm.DTO;

namespace LorreDor.Model.Comm.Result
{
    public class TerminalResult : StatusResult
    {
        public TerminalDTO Terminal { get; set; }

        public TerminalResult(bool status, string description) : base(status, description)
        {
            
        }

        public static TerminalResult Success(TerminalDTO terminal, string description = "")
        {
            return new TerminalResult(true, description) { Terminal = terminal };
        }

        public static TerminalResult Error(string description = "")
        {
            return new TerminalResult(false, description);
        }
    }
}
