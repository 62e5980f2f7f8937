// Stands in for the RFID reader hardware behind the Bluetooth socket and the FTDI USB port: it
// reads command lines and answers in 003's line syntax (ObleMex.Rfid.AsciiProtocol.Parsers.LineSyntax),
// and on a trigger pull reports one pass over the tags in the TagField.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObleMex.Rfid.AsciiProtocol.Parsers;

namespace Simulated
{
    public sealed class RfidReader
    {
        public const int MinPower = 10;
        public const int MaxPower = 29;
        /// <summary>
        /// Tags whose RSSI at the set power falls below this are not read.
        /// </summary>
        private const int Sensitivity = -80;

        private readonly object sync = new object();
        private Connection current;
        private bool includeRssi;
        private int outputPower = MaxPower;

        private RfidReader()
        { }

        /// <summary>
        /// The one reader, reachable over Bluetooth and USB alike.
        /// </summary>
        public static RfidReader Instance { get; } = new RfidReader();

        /// <summary>
        /// Open a link to the reader; an earlier link is closed, as the reader serves one at a time.
        /// </summary>
        public Connection Connect()
        {
            var connection = new Connection();
            lock (sync)
            {
                current?.Dispose();
                current = connection;
            }
            Task.Factory.StartNew(() => Serve(connection), TaskCreationOptions.LongRunning);
            return connection;
        }

        /// <summary>
        /// Raised on each trigger pull, for readers of other makes that read the same field.
        /// </summary>
        public static event Action Triggered;

        /// <summary>
        /// Report one pass over the tags in the field to the open link, ended by the end-of-pass line.
        /// </summary>
        public void Trigger()
        {
            lock (sync)
            {
                if (current != null)
                { ReportPass(current, LineSyntax.EndOfPass); }
            }
            Triggered?.Invoke();
        }

        private void Serve(Connection connection)
        {
            var line = new StringBuilder();
            var block = new byte[256];
            int count;
            while ((count = connection.ToReader.Read(block, 0, block.Length)) > 0)
            {
                for (var i = 0; i < count; i++)
                {
                    if (block[i] != '\r' && block[i] != '\n')
                    { line.Append((char)block[i]); }
                    else if (line.Length > 0)
                    {
                        lock (sync)
                        { Answer(connection, line.ToString()); }
                        line.Clear();
                    }
                }
            }
        }

        private void Answer(Connection connection, string command)
        {
            var words = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            { return; }
            if (words[0] != LineSyntax.Inventory)
            {
                connection.Send(LineSyntax.ErrorLine("unknown command " + words[0]));
                return;
            }

            var reset = words.Contains(LineSyntax.Reset);
            var noAction = false;
            var rssi = !reset && includeRssi;
            var power = reset ? MaxPower : outputPower;
            foreach (var word in words.Skip(1))
            {
                int value;
                if (word == LineSyntax.NoAction)
                { noAction = true; }
                else if (word == LineSyntax.RssiOn || word == LineSyntax.RssiOff)
                { rssi = word == LineSyntax.RssiOn; }
                else if (word.StartsWith(LineSyntax.Power, StringComparison.Ordinal)
                    && int.TryParse(word.Substring(LineSyntax.Power.Length), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value))
                {
                    if (value < MinPower || value > MaxPower)
                    {
                        connection.Send(LineSyntax.ErrorLine("power out of range " + MinPower + ".." + MaxPower));
                        return;
                    }
                    power = value;
                }
                else if (word != LineSyntax.Reset)
                {
                    connection.Send(LineSyntax.ErrorLine("unknown parameter " + word));
                    return;
                }
            }

            includeRssi = rssi;
            outputPower = power;
            if (noAction)
            { connection.Send(LineSyntax.Ok); }
            else
            { ReportPass(connection, LineSyntax.Ok); }
        }

        /// <summary>
        /// The tags in the field a reader reads at the given power (dBm), with their RSSI there: each
        /// dB of power below the highest lowers a tag's RSSI by one dB.
        /// </summary>
        public static IEnumerable<(string Epc, int Rssi)> TagsReadAt(int power)
        {
            return TagField.Tags.Select(tag => (tag.Epc, Rssi: tag.Rssi - (MaxPower - power))).Where(tag => tag.Rssi >= Sensitivity);
        }

        private void ReportPass(Connection connection, string endLine)
        {
            foreach (var tag in TagsReadAt(outputPower))
            { connection.Send(LineSyntax.TransponderLine(tag.Epc, includeRssi ? tag.Rssi : (int?)null)); }
            connection.Send(endLine);
        }

        /// <summary>
        /// One link to the reader, seen from the host: it reads Input and writes Output.
        /// </summary>
        public sealed class Connection : IDisposable
        {
            private readonly Pipe fromReader = new Pipe();

            internal Connection()
            { }

            /// <summary>
            /// Bytes the reader sends.
            /// </summary>
            public Stream Input { get { return fromReader; } }

            /// <summary>
            /// Bytes to the reader.
            /// </summary>
            public Stream Output { get { return ToReader; } }

            /// <summary>
            /// Bytes waiting in Input.
            /// </summary>
            public int Available { get { return fromReader.Available; } }

            /// <summary>
            /// False once the link is closed, by either end.
            /// </summary>
            public bool IsOpen { get { return !fromReader.Closed; } }

            internal Pipe ToReader { get; } = new Pipe();

            public void Dispose()
            {
                fromReader.Dispose();
                ToReader.Dispose();
            }

            internal void Send(string line)
            {
                var bytes = Encoding.ASCII.GetBytes(line + "\r\n");
                fromReader.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// One direction of a link. Read waits for bytes and returns 0 once closed; bytes written
        /// to a closed link are lost.
        /// </summary>
        internal sealed class Pipe : Stream
        {
            private readonly Queue<byte> bytes = new Queue<byte>();
            private bool closed;

            public int Available { get { lock (bytes) { return bytes.Count; } } }

            public bool Closed { get { lock (bytes) { return closed; } } }

            public override bool CanRead { get { return true; } }

            public override bool CanSeek { get { return false; } }

            public override bool CanWrite { get { return true; } }

            public override long Length { get { throw new NotSupportedException(); } }

            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

            public override int Read(byte[] buffer, int offset, int count)
            {
                lock (bytes)
                {
                    while (count > 0 && bytes.Count == 0 && !closed)
                    { Monitor.Wait(bytes); }
                    var read = 0;
                    while (read < count && bytes.Count > 0)
                    { buffer[offset + read++] = bytes.Dequeue(); }
                    return read;
                }
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                lock (bytes)
                {
                    if (closed)
                    { return; }
                    for (var i = 0; i < count; i++)
                    { bytes.Enqueue(buffer[offset + i]); }
                    Monitor.PulseAll(bytes);
                }
            }

            public override void Flush()
            { }

            public override long Seek(long offset, SeekOrigin origin)
            { throw new NotSupportedException(); }

            public override void SetLength(long value)
            { throw new NotSupportedException(); }

            protected override void Dispose(bool disposing)
            {
                lock (bytes)
                {
                    closed = true;
                    Monitor.PulseAll(bytes);
                }
                base.Dispose(disposing);
            }
        }
    }
}
