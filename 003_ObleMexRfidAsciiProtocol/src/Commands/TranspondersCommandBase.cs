using System;
using ObleMex.Rfid.AsciiProtocol.Parsers;

namespace ObleMex.Rfid.AsciiProtocol.Commands
{
    /// <summary>
    /// A command whose reply, or a pass the trigger starts, reports transponders; the end of a
    /// pass completes the response like the end of a reply.
    /// </summary>
    public abstract class TranspondersCommandBase : AsciiCommandBase
    {
        public event EventHandler<TransponderDataEventArgs> TransponderReceived;

        protected override bool ProcessReplyLine(string line)
        {
            if (line == LineSyntax.EndOfPass)
            {
                Response.Complete(null);
                return true;
            }

            var transponder = LineSyntax.ParseTransponder(line);
            if (transponder == null)
            { return false; }
            TransponderReceived?.Invoke(this, new TransponderDataEventArgs(transponder));
            return true;
        }
    }

    public class TransponderDataEventArgs : EventArgs
    {
        public TransponderDataEventArgs(TransponderData transponder)
        {
            Transponder = transponder;
        }

        public TransponderData Transponder { get; private set; }
    }
}
