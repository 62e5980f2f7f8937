using System;
using ObleMex.Rfid.AsciiProtocol.Commands;

namespace ObleMex.Rfid.AsciiProtocol
{
    /// <summary>
    /// Sends lines on a transport and passes every received line on, in arrival order.
    /// </summary>
    public abstract class AsciiCommandExecutorBase : IAsciiCommander
    {
        private readonly object receiveLock = new object();
        private IAsciiSerialTransport transport;

        /// <summary>
        /// The link to the reader; null while none is bound.
        /// </summary>
        public IAsciiSerialTransport Transport
        {
            get { return transport; }
            set
            {
                if (transport != null)
                { transport.Received -= Transport_Received; }
                transport = value;
                if (transport != null)
                { transport.Received += Transport_Received; }
            }
        }

        public abstract void ExecuteCommand(AsciiCommandBase command, IAsciiCommandResponder responder);

        /// <summary>
        /// Send one line to the reader.
        /// </summary>
        public void Send(string line)
        {
            var current = Transport;
            if (current == null)
            { throw new AsciiProtocolException("No transport to send on"); }
            current.WriteLine(line);
        }

        protected abstract void ProcessReceivedLine(IAsciiResponseLine line, bool moreLinesAvailable);

        private void Transport_Received(object sender, EventArgs e)
        {
            var source = (IAsciiSerialTransport)sender;
            lock (receiveLock)
            {
                while (source.IsLineAvailable)
                {
                    var line = new AsciiResponseLine(source.ReadLine());
                    ProcessReceivedLine(line, source.IsLineAvailable);
                }
            }
        }
    }
}
