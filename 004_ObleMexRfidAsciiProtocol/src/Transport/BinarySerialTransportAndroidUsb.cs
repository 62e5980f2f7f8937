using System.Diagnostics;
using Com.Ftdi.J2xx;

namespace ObleMex.Rfid.AsciiProtocol.Transport
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Class BinarySerialTransportAndroidUsb.
    /// </summary>
    /// <seealso cref="ObleMex.Rfid.AsciiProtocol.Transports.IAsciiConnection" />
    /// <seealso cref="ObleMex.Rfid.AsciiProtocol.Transport.IAsciiSerialTransport" />
    public class BinarySerialTransportAndroidUsb : Transports.IAsciiConnection, IAsciiSerialTransport, Platforms.ISerialPort, Platforms.ISerialStream, Platforms.ISerialControlLines
    {
        /// <summary>
        /// Set before the managed teardown starts; the background loops test it on each pass, and
        /// what fails in them as the device closes is not reported as a lost connection.
        /// </summary>
        bool disposed;

        FT_Device ftdiUsbDevice;
        Platforms.ILineRingBuffer receivedBytes;
        ManualResetEvent disposedSignal;
        /// <summary>
        /// Filled by Write and WriteAsync on any thread and drained only by ReadAvailable on the
        /// receive loop, so writes reach the device in the order they were queued.
        /// </summary>
        ConcurrentQueue<byte[]> sendQueue;

        /// <summary>
        /// Number of SizedBuffer blocks MaintainBuffer creates at startup and tries to keep in
        /// circulation. Extra blocks made under load are dropped again once the reader goes idle.
        /// </summary>
        const int preferredBufferCount = 12;
        /// <summary>
        /// Upper limit for a single device read, and so also the size of each SizedBuffer's data
        /// array.
        /// </summary>
        const int maxDataByteCount = 512;
        /// <summary>
        /// Blocks that hold bytes read from the device, in arrival order. MaintainBuffer fills them
        /// and ReadAvailable drains them into receivedBytes.
        /// </summary>
        ConcurrentQueue<SizedBuffer> usedBuffers = new ConcurrentQueue<SizedBuffer>();
        /// <summary>
        /// Pool of free blocks. MaintainBuffer reads into the block at the head of this queue, and
        /// ReadAvailable hands blocks back here after copying them out.
        /// </summary>
        ConcurrentQueue<SizedBuffer> emptyBuffers = new ConcurrentQueue<SizedBuffer>();

        /// <summary>
        /// These mirror the lines last driven through SetDtr/ClrDtr and SetRts/ClrRts. The property
        /// setters compare against them so an unchanged value sends no command to the device.
        /// </summary>
        bool dtrState;
        bool rtsState;
        /// <summary>
        /// Peak usedBuffers count seen at the moments the empty pool ran dry. Only recorded here,
        /// never read.
        /// </summary>
        private int debugMaxUsedCount;

        /// <summary>
        /// Initializes a new instance of the <see cref="BinarySerialTransportAndroidUsb" /> class.
        /// </summary>
        /// <param name="ftdiUsbDevice">The Ftdi USB device.</param>
        public BinarySerialTransportAndroidUsb(FT_Device ftdiUsbDevice)
        {
            // The device has to be non-null and already open, because the setup calls below
            // configure it straight away.
            if (ftdiUsbDevice == null)
            {
                throw new ArgumentNullException(nameof(ftdiUsbDevice), "Unable to connect to USB device");
            }

            this.ftdiUsbDevice = ftdiUsbDevice;
            if (!this.ftdiUsbDevice.IsOpen)
            {
                throw new ArgumentException("Unable to connect to USB device", nameof(ftdiUsbDevice));
            }

            // Keeps the latency timer short so small reply lines come back without waiting for the
            // chip's buffer to fill.
            this.ftdiUsbDevice.SetLatencyTimer(2);
            this.ftdiUsbDevice.SetBitMode(0, 0);
            this.ftdiUsbDevice.SetBaudRate(115200);
            this.ftdiUsbDevice.SetDataCharacteristics(8, 0, 0);
            // Flow-control mode 0x0100 with 0x0b and 0x0d passed as the two extra characters;
            // these values go to the driver exactly as written.
            this.ftdiUsbDevice.SetFlowControl(0x0100, 0x0b, 0x0d);

            // The cached states are set to match the lines the next two calls raise, so the
            // property getters are right from the start.
            dtrState = true;
            rtsState = true;
            this.ftdiUsbDevice.SetDtr();
            this.ftdiUsbDevice.SetRts();

            this.sendQueue = new ConcurrentQueue<byte[]>();
            // Line-oriented receive buffer of 1024 bytes. Its Encoding is also used by WriteLine
            // to turn outgoing text into bytes.
            this.receivedBytes = Platforms.LineRingBuffer.LineRingBufferResponse(1024);
            this.disposedSignal = new ManualResetEvent(false);
            debugMaxUsedCount = 0;

            // Two long-running loops start here. ReceiveLoop moves filled blocks into
            // receivedBytes and flushes sends; MaintainBuffer reads the device into blocks. Both
            // stop when disposed becomes true.
            Task.Factory.StartNew(
                async () => await ReceiveLoop(),
                TaskCreationOptions.LongRunning);

            Task.Factory.StartNew(
                async () => await MaintainBuffer(),
                TaskCreationOptions.LongRunning);
        }


        /// <summary>
        /// Occurs when connection with Reader was lost.
        /// </summary>
        public event EventHandler<ConnectionLostEventArgs> ConnectionLost;

        /// <summary>
        /// Occurs when data has been received by the transport.
        /// </summary>
        public event EventHandler Received;

        /// <summary>
        /// Gets or sets the number of milliseconds before a time-out occurs when a read operation does not finish.
        /// </summary>
        /// <value>The read timeout.</value>
        public TimeSpan ReadTimeout { get; set; }

        /// <summary>
        /// Gets a value indicating the state of the Carrier Detect network (modem) signal.
        /// </summary>
        /// <value>true if the modem CarrierDetect signal is active; otherwise, false</value>
        public bool CarrierDetectState
        {
            // Bit 0x80 of the FTDI modem status is read as carrier detect, and bit 0x10 below as
            // clear-to-send.
            get { return (this.ftdiUsbDevice.ModemStatus & 0x80)>0; }
        }
        /// <summary>
        /// Gets a value indicating the state of the Clear-To-Send signal.
        /// </summary>
        /// <value>true if the Clear-To-Send signal is active; otherwise, false</value>
        public bool ClearToSendState
        {
            get { return (this.ftdiUsbDevice.ModemStatus & 0x10)>0; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the Data Terminal Ready (DTR) signal is enabled during 
        /// serial communication.
        /// </summary>
        /// <value>true to enable the Data Terminal Ready (DTR) signal during serial communication; otherwise, false</value>
        public bool IsDataTerminalReadyEnabled
        {
            get
            {
                return this.dtrState;
            }
            set
            {
                if (this.dtrState != value)
                {
                    if (value)
                    {
                        this.ftdiUsbDevice.SetDtr();
                    }
                    else
                    {
                        this.ftdiUsbDevice.ClrDtr();
                    }
                    this.dtrState = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the Request to Send (RTS) signal is enabled during serial communication.
        /// </summary>
        /// <value>true if the Request to Send (RTS) signal is enabled; otherwise, false. The default is false.</value>
        public bool IsRequestToSendEnabled
        {
            get
            {
                return this.rtsState;
            }
            set
            {
                if (this.rtsState != value)
                {
                    if (value)
                    {
                        this.ftdiUsbDevice.SetRts();
                    }
                    else
                    {
                        this.ftdiUsbDevice.ClrRts();
                    }
                    this.rtsState = value;
                }
            }
        }


        /// <summary>
        /// Reads a number of bytes from the stream and writes them to another byte array.
        /// </summary>
        /// <param name="buffer">The byte array to write the data to.</param>
        /// <param name="offset">The offset at which the data begins to be written.</param>
        /// <param name="count">The maximum number of bytes to read.</param>
        /// <returns>The number of bytes delivered.</returns>
        public int Read(byte[] buffer, int offset, int count)
        {
            // Returns whatever bytes are buffered right now, up to count, and does not wait for
            // more. A result of 0 means nothing was waiting.
            return this.receivedBytes.Dequeue(buffer, offset, count);
        }

        /// <summary>
        /// Asynchronously reads a number of bytes from the stream and writes them to another byte array. (Consider using 
        /// ReadAsync(Byte[], Int32, Int32, CancellationToken) instead.)
        /// </summary>
        /// <param name="buffer">The byte array to write the data to.</param>
        /// <param name="offset">The offset at which the data begins to be written.</param>
        /// <param name="count">The maximum number of bytes to read.</param>
        /// <returns>A task that represents the asynchronous read operation. The value of the parameter contains the total number of bytes read into the buffer.</returns>
        public async Task<int> ReadAsync(byte[] buffer, int offset, int count)
        {
            int read = 0;
            read = receivedBytes.Dequeue(buffer, offset, count);
            // Only makes the method asynchronous; the dequeue above has already completed
            // synchronously.
            await Task.Delay(0);
            return read;
        }


        /// <summary>
        /// Writes a number of bytes from a byte array to the stream.
        /// </summary>
        /// <param name="buffer">The required number of bytes to copy to the buffer.</param>
        /// <param name="offset">The offset at which the bytes are written.</param>
        /// <param name="count">The number of bytes to write.</param>
        public void Write(byte[] buffer, int offset, int count)
        {
            this.CheckDisposed();
            byte[] data;
            // A whole-array write queues the caller's own array without copying it, so the caller
            // must not change that array afterwards. Partial writes are copied into a new array.
            if (offset == 0 && buffer.Length == count)
            {
                data = buffer;
            }
            else
            {
                data = new byte[count];
                System.Buffer.BlockCopy(buffer, offset, data, 0, count);
            }

            // Only queued here; the bytes reach the device on the receive loop's next pass, which
            // can be up to about 100 ms later.
            this.sendQueue.Enqueue(data);
        }

        /// <summary>
        /// Writes a sequence of bytes to the transport.
        /// </summary>
        /// <param name="buffer">The byte sequence that represents the command.
        /// When this method returns, the buffer contains the specified byte array 
        /// with the values between <paramref name="offset"/> and (<paramref name="offset"/> + <paramref name="count"/> - 1) replaced by 
        /// the bytes read from the current source.</param>
        /// <param name="offset">The zero-based offset in <paramref name="buffer"/> at
        /// which to begin writing bytes to the transport.</param>
        /// <param name="count">The number of bytes to be written to the transport.</param>
        /// <returns>The task object representing the asynchronous operation.</returns> 
        public async Task WriteAsync(byte[] buffer, int offset, int count)
        {
            this.CheckDisposed();
            byte[] data;
            if (offset == 0 && buffer.Length == count)
            {
                data = buffer;
            }
            else
            {
                data = new byte[count];
                System.Buffer.BlockCopy(buffer, offset, data, 0, count);
            }
            this.sendQueue.Enqueue(data);
            await Task.Delay(0);
        }


        /// <summary>
        /// Gets a value indicating whether there is datagram (text lines) available to read.
        /// </summary>
        /// <value><c>true</c> if data is available; otherwise, <c>false</c>.</value>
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
            get
            {
                return this.receivedBytes.NumberOfLines > 0;
            }
        }
        /// <summary>
        /// Writes a datagram directly to the stream.
        /// </summary>
        /// <param name="value">value to write to the stream, CRLF is added to the end</param>
        public void WriteLine(string value)
        {
            // TerminateLine adds the line ending before encoding, so the reader receives one
            // complete command line.
            value = Platforms.Transport.TerminateLine(value);

            var bytes = this.receivedBytes.Encoding.GetBytes(value); 
            this.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Reads a line from the transport
        /// </summary>
        /// <returns>a complete line</returns>
        /// <exception cref="System.InvalidOperationException">No lines available to read</exception>
        public string ReadLine()
        {
            return this.receivedBytes.ReadLine();
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            // The device is actually closed inside Dispose(bool). The background loops see
            // disposed and stop on their next check.
            this.Dispose(true);

            // Use SupressFinalize in case a subclass
            // of this type implements a finalizer.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Raises the <see cref="E:ConnectionLost" /> event.
        /// </summary>
        /// <param name="ce">The <see cref="ConnectionException" /> instance containing the event data.</param>
        protected virtual void OnConnectionLost(ConnectionException ce)
        {
            // Once disposed, errors raised by the loops as the device closes are not reported to
            // subscribers.
            if (!disposed)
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
            if (!disposed)
            {
                disposed = true;
                if (disposing)
                {
                    try
                    {
                        // Setting the signal first wakes ReceiveLoop out of its 100 ms wait so it
                        // can notice shutdown sooner.
                        this.disposedSignal.Set();
                        if (this.ftdiUsbDevice != null && this.ftdiUsbDevice.IsOpen)
                        {
                            this.ftdiUsbDevice.Close();
                        }
                    }
                    finally
                    {
                        // Cleared even if Close throws, so this method never touches the device a
                        // second time.
                        this.ftdiUsbDevice = null;
                    }

                    this.disposedSignal.Dispose(); 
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
            if (disposed)
            {
                throw new ObjectDisposedException(this.GetType().Name);
            }
        }

        async Task ReceiveLoop()
        {
            try
            {
                while (!this.disposed)
                {
                    // The flag is cleared before each pass so Received fires only for lines
                    // completed during this pass, not for partial bytes.
                    this.receivedBytes.LinesAdded = false;
                    var bytesAdded = await this.ReadAvailable();

                    if (this.receivedBytes.LinesAdded)
                    {
                        this.OnReceived();
                    }

                    if (bytesAdded == 0)
                    {
                        // Sleeps for up to 100 ms while idle. Dispose setting the signal cuts this
                        // wait short.
                        this.disposedSignal.WaitOne(100);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // This HResult is reported as a lost connection even after disposal; every other
                // exception is reported only while the transport is still live.
                if (ex.HResult == -2147023901)
                {
                    OnConnectionLost(new ConnectionException("Error receiving", ex));
                }
                else
                {
                    if (!this.disposed)
                    {
                        OnConnectionLost(new ConnectionException("Error receiving", ex));

                    }
                }
            }
        }

        async Task<int> ReadAvailable()
        {
            int bytesAdded = 0;

            do
            {
                SizedBuffer buffer;
                while (this.usedBuffers.TryDequeue(out buffer))
                {
                    // Makes room for the whole block before enqueuing it. How space is made is up
                    // to the ring buffer.
                    this.receivedBytes.EnsureSpace(buffer.length);
                    bytesAdded += this.receivedBytes.Enqueue(buffer.data, 0, buffer.length);
                    buffer.length = 0;
                    this.emptyBuffers.Enqueue(buffer);

                    // this shouldn't happen since we're emptying as we fill, but we safeguard in case the comms drops out
                    // but we're still pushing data in via the keyboard
                    if (this.receivedBytes.Size * 0.7 < this.receivedBytes.Used)
                    {
                        break;
                    }
                }

                byte[] sendData;
                // Sends are written from this same loop, so device reads and writes are never
                // issued from two threads at the same time.
                while (this.sendQueue.Count > 0)
                {
                    if (this.sendQueue.TryDequeue(out sendData))
                    {
                        this.ftdiUsbDevice.Write(sendData);
                    }
                }

                // Waits 100 ms each pass, so a burst of incoming blocks is drained in 100 ms
                // steps.
                await Task.Delay(100);

                // loop in case the receiveBytes space constraint
                // wasn't triggered and we're waiting for usedBuffers
                // (a pass that added bytes returns, so Received is raised while the reader keeps sending)
            }
            while (bytesAdded == 0 && this.usedBuffers.Count > 0);

            return bytesAdded;
        }

        async Task MaintainBuffer()
        {
            try
            {
                // The initial pool is created inside the task, so for a short time after
                // construction the pool may be empty.
                for (int i = 0; i < preferredBufferCount; i++)
                {
                    this.emptyBuffers.Enqueue(new SizedBuffer());
                }

                var timer = new Stopwatch();

                while (!disposed)
                {
                    SizedBuffer active;
                    // Peeks rather than dequeues so the block stays in the free pool when the read
                    // returns no data. It is only moved across when it has been filled.
                    if (this.emptyBuffers.TryPeek(out active))
                    {
                        // QueueStatus can exceed one block; it is capped so at most 512 bytes go
                        // into a single block, and the rest is read on later passes.
                        int qBytes = Math.Min(this.ftdiUsbDevice.QueueStatus, maxDataByteCount);
                                timer.Restart();
                        active.length = this.ftdiUsbDevice.Read(active.data, qBytes);
                        if (active.length > 0)
                        {
                            // active buffer is now used
                            this.emptyBuffers.TryDequeue(out active);
                            this.usedBuffers.Enqueue(active);
                        }
                        else
                        {
                            // An idle read shrinks the pool back toward 12 blocks by dropping one
                            // surplus free block.
                            if (this.usedBuffers.Count + this.emptyBuffers.Count > preferredBufferCount)
                            {
                                this.emptyBuffers.TryDequeue(out active); //throw it away
                            }
                            // Polls about every 63 ms when there is no data.
                            await Task.Delay(63);
                        }
                    }
                    else
                    {
                        // The free pool is empty because every block is waiting to be drained, so
                        // a new block is added instead of stalling the device read.
                        this.emptyBuffers.Enqueue(new SizedBuffer());
                        if (this.usedBuffers.Count > this.debugMaxUsedCount)
                        {
                            this.debugMaxUsedCount = this.usedBuffers.Count;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                if (!disposed)
                {
                    OnConnectionLost(new ConnectionException("maintain buffer died", ex));
                }
            }
        }

        /// <summary>
        /// A fixed 512-byte array plus the count of valid bytes. Blocks are reused, so length is
        /// reset to 0 when a block returns to the free pool.
        /// </summary>
        class SizedBuffer
        {
            public int length;
            public byte[] data = new byte[BinarySerialTransportAndroidUsb.maxDataByteCount];
        }
    }
}
