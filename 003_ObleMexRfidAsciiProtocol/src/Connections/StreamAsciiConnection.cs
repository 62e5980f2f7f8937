using System;
using System.IO;
using System.Threading.Tasks;
using ObleMex.Rfid.AsciiProtocol.Platforms;
using ObleMex.Rfid.AsciiProtocol.Transports;

namespace ObleMex.Rfid.AsciiProtocol.Connections
{
    /// <summary>
    /// Line connection to a reader over a pair of byte streams.
    /// </summary>
    public sealed class StreamAsciiConnection : IAsciiConnection
    {
        private readonly Stream input;
        private readonly Stream output;
        private readonly ILineRingBuffer received = LineRingBuffer.LineRingBufferResponse(1024);
        private volatile bool disposed;

        /// <param name="input">Bytes from the reader</param>
        /// <param name="output">Bytes to the reader</param>
        public StreamAsciiConnection(Stream input, Stream output)
        {
            this.input = input;
            this.output = output;
            Task.Factory.StartNew(ReceiveLoop, TaskCreationOptions.LongRunning);
        }

        public event EventHandler Received;

        public event EventHandler<ConnectionLostEventArgs> ConnectionLost;

        public bool IsLineAvailable { get { lock (received) { return received.NumberOfLines > 0; } } }

        public string ReadLine()
        {
            lock (received)
            { return received.ReadLine(); }
        }

        public void WriteLine(string value)
        {
            var bytes = received.Encoding.GetBytes(Platforms.Transport.TerminateLine(value));
            lock (output)
            {
                output.Write(bytes, 0, bytes.Length);
                output.Flush();
            }
        }

        public void Dispose()
        {
            disposed = true;
            input.Dispose();
            output.Dispose();
        }

        private void ReceiveLoop()
        {
            Exception failure = null;
            try
            {
                var block = new byte[512];
                int count;
                while ((count = input.Read(block, 0, block.Length)) > 0)
                {
                    bool linesAdded;
                    lock (received)
                    {
                        received.LinesAdded = false;
                        received.EnsureSpace(count);
                        received.Enqueue(block, 0, count);
                        linesAdded = received.LinesAdded;
                    }
                    if (linesAdded)
                    { Received?.Invoke(this, EventArgs.Empty); }
                }
            }
            catch (Exception ex)
            { failure = ex; }

            if (!disposed)
            { ConnectionLost?.Invoke(this, new ConnectionLostEventArgs(new ConnectionException("Connection closed", failure))); }
        }
    }
}
