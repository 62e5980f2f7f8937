using System.Diagnostics;

namespace ObleMex.Rfid.AsciiProtocol.Transport
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    using Android.Bluetooth;

    using Java.Util;

    /// <summary>
    /// Ascii transport which connects to an SPP Bluetooth socket connection.
    /// </summary>
    public class BluetoothAsciiSerialTransport : Transports.IAsciiConnection, IAsciiSerialTransport
    {
        /// <summary>
        /// Interval of send-loop inactivity, in ms. When it passes with nothing sent, an empty line
        /// is written as a keep-alive.
        /// </summary>
        static int sniffModeKickIntervalMs = 4500;
        bool disposed;

        BluetoothSocket connection;
        StreamWriter dataWriter;
        /// <summary>
        /// Filled by ReceiveLoop and emptied by ReadLine with no locking, so the caller has to keep
        /// ReadLine from overlapping receipt.
        /// </summary>
        Queue<string>receivedLines;

        ManualResetEvent disposedSignal;

        AutoResetEvent sendSignal;
        ConcurrentQueue<string> sendQueue;
        Stopwatch lastResponseMonitor;

        /// <summary>
        /// Both fields hold the standard Serial Port Profile UUID; only the insecure one is used,
        /// by ConnectAsync.
        /// </summary>
        static UUID secureConnectionUUID = UUID.FromString("00001101-0000-1000-8000-00805f9b34fb");
        static UUID insecureConnectionUUID = UUID.FromString("00001101-0000-1000-8000-00805f9b34fb");

        /// <summary>
        /// Creates a Bluetooth Native socket connection for communicating with the RFID module
        /// asynchronously. 
        /// </summary>
        /// <param name="connection">socket connection to read and write from</param>
        public BluetoothAsciiSerialTransport(BluetoothSocket connection)
        {
            this.sendQueue = new ConcurrentQueue<string>();
            this.receivedLines = new Queue<string>();

            this.connection = connection;
            // Outgoing text is encoded as ASCII, while ReceiveLoop decodes incoming bytes as
            // UTF-8.
            this.dataWriter = new StreamWriter(this.connection.OutputStream, System.Text.Encoding.ASCII);
            this.disposedSignal = new ManualResetEvent(false);
            this.sendSignal = new AutoResetEvent(false);
            this.lastResponseMonitor = new Stopwatch();
            // Restarted on every line received; SendLoop uses it to decide whether to send a
            // keep-alive.
            this.lastResponseMonitor.Start();

            Task.Factory.StartNew(
                async () => await this.ReceiveLoop(),
                TaskCreationOptions.LongRunning);

            Task.Factory.StartNew(
                async () => await this.SendLoop(),
                TaskCreationOptions.LongRunning);
        }
        /// <summary>
        /// Occurs when connection with Reader was lost.
        /// </summary>
        public event EventHandler<ConnectionLostEventArgs> ConnectionLost;

        /// <summary>
        /// Occurs when a line of data is available from the Reader.
        /// </summary>
        public event EventHandler Received;


        /// <summary>
        /// Gets a value indicating whether there is datagram (text lines) available to read.
        /// </summary>
        /// <value><c>true</c> if data is available; otherwise, <c>false</c>.</value>
        [System.Obsolete("Use IsLineAvailable instead")]
        public bool IsDataAvailable
        {
            get { return this.IsLineAvailable; }
        }


        /// <summary>
        /// Gets a value indicating whether there is a complete line available (terminated by any of CR, LF, CRLF).
        /// </summary>
        /// <value>true if a line is available to read; otherwise, false.</value>
        public bool IsLineAvailable
        {
            get { return this.receivedLines.Count > 0; }
        }

        /// <summary>
        /// Connects a bluetooth socket to the given device.
        /// </summary>
        /// <param name="device">bluetooth device which advertises the SPP RFCOMM service</param>
        /// <returns>Active transport</returns>
        public static async Task<BluetoothAsciiSerialTransport> ConnectAsync(BluetoothDevice device)
        {
            BluetoothSocket socket = null;
            try
            {
                // Uses an insecure RFCOMM socket, so connecting does not require the devices to be
                // paired.
                socket = device.CreateInsecureRfcommSocketToServiceRecord(insecureConnectionUUID);
                await socket.ConnectAsync();
                return new BluetoothAsciiSerialTransport(socket);
            }
            catch (System.Exception)
            {
                // If connecting or building the transport fails, the socket is disposed before the
                // exception is rethrown, so no socket is left open.
                if (socket != null)
                {
                    socket.Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// Writes a datagram directly to the transport
        /// </summary>
        /// <param name="value">string to write to the transport, CRLF is added to the end</param>
        public void WriteLine(string value)
        {
            // CheckDisposed comes after TerminateLine, so a null or bad value fails inside
            // TerminateLine even on a disposed transport.
            value = Platforms.Transport.TerminateLine(value);

            this.CheckDisposed();
            this.sendQueue.Enqueue(value);
            // Wakes SendLoop at once rather than after its 4500 ms timeout.
            this.sendSignal.Set();
        }

        /// <summary>
        /// Reads a line from the transport
        /// </summary>
        /// <returns>a complete line</returns>
        /// <exception cref="System.InvalidOperationException">No lines available to read</exception>
        public string ReadLine()
        {
            if (this.IsLineAvailable)
            {
                return this.receivedLines.Dequeue();
            }

            // Callers should check IsLineAvailable first; this throws when the queue is empty.
            throw new System.InvalidOperationException("no lines to read");
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);

            // Use SupressFinalize in case a subclass
            // of this type implements a finalizer.
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Raises the <see cref="E:ConnectionLost" /> event.
        /// </summary>
        /// <param name="ce">The <see cref="ConnectionException" /> instance containing the event data.</param>
        protected virtual void OnConnectionLost(ConnectionException ce)
        {
            if (!this.disposed)
            {
                ConnectionLost?.Invoke(this, new ConnectionLostEventArgs(ce));
            }
        }

        /// <summary>
        /// Releases unmanaged resources and optionally releases managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                // Set first, so the loops, failing on the closing socket, report no lost connection.
                this.disposed = true;
                if (disposing)
                {
                    // disposedSignal is disposed straight after being set, so ReceiveLoop could
                    // touch a disposed handle if it is still running; closing the socket below is
                    // what unblocks its pending read.
                    this.disposedSignal.Set();
                    this.dataWriter.Dispose();
                    this.disposedSignal.Dispose();
                    try
                    {
                        this.connection.Close();
                    }
                    finally 
                    {
                        this.connection.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Raises the <see cref="E:Received" /> event.
        /// </summary>
        protected virtual void OnReceived()
        {
            Received?.Invoke(this, EventArgs.Empty);
        }

        void CheckDisposed()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType().Name);
            }
        }

        async Task ReceiveLoop()
        {
            try
            {
                // ReadLineAsync splits incoming text on CR, LF or CRLF, and the terminators are
                // removed from each line.
                var dataReader = new StreamReader(this.connection.InputStream, System.Text.Encoding.UTF8);
                while (!this.disposed)
                {
                    var line = await dataReader.ReadLineAsync();
                    // A null line means end of stream. The loop keeps polling every 100 ms until
                    // it is disposed.
                    if (line != null)
                    {
                        this.receivedLines.Enqueue(line);
                        this.OnReceived();
                        this.lastResponseMonitor.Restart();
                    }
                    else
                    {
                        this.disposedSignal.WaitOne(100);
                    }
                }
            }
            catch (System.Exception ex)
            {
                if (!disposed)
                {
                    OnConnectionLost(new ConnectionException("Receive error", ex));
                }
            }
        }

        async Task SendLoop()
        {
            try
            {
                while (!this.disposed)
                {
                    // A wait of up to 4500 ms. A signal means queued lines are waiting; a timeout
                    // means the link has been quiet.
                    if (this.sendSignal.WaitOne(sniffModeKickIntervalMs))
                    {
                        string line = null;
                        // All queued lines are written before a single flush, so a batch goes out
                        // together.
                        while (this.sendQueue.TryDequeue(out line))
                        {
                            await this.dataWriter.WriteAsync(line);
                        }
                        await this.dataWriter.FlushAsync();
                    }
                    else
                    {
                        // The keep-alive is sent only if a response arrived within the last 4500
                        // ms, so a silent reader is not sent anything.
                        if (this.lastResponseMonitor.ElapsedMilliseconds < sniffModeKickIntervalMs)
                        {
                            // we're leveraging a timeout in nexus bluetooth driver to kick a
                            // response back. This is required to keep communiction out of SNIFF mode.
                            // Normally other commands would be in the queue playing this role.

                            await this.dataWriter.WriteAsync(Platforms.Transport.TerminateLine(string.Empty));
                            await this.dataWriter.FlushAsync();
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                if (!this.disposed)
                {
                    OnConnectionLost(new ConnectionException("Send error", ex));
                }
            }
        }
    }
}
