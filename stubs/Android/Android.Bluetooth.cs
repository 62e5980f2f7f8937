// Stand-in for Android.Bluetooth of Mono.Android: the adapter's bonded devices hold the simulated RFID reader,
// and a socket to it carries its bytes (Simulated.RfidReader).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using Simulated;

namespace Android.Bluetooth
{
    public enum Bond
    {
        None = 10,
        Bonding = 11,
        Bonded = 12,
    }

    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        /// <summary>
        /// Never null in this stub; on Android, DefaultAdapter is null on a device without
        /// Bluetooth.
        /// </summary>
        public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();

        /// <summary>The paired devices: the simulated reader.</summary>
        public ICollection<BluetoothDevice> BondedDevices { get; } = new[] { new BluetoothDevice("RFID Reader 1001", "00:1A:7D:10:10:01") };
    }

    public sealed class BluetoothDevice : Java.Lang.Object, IParcelable
    {
        public const string ActionBondStateChanged = "android.bluetooth.device.action.BOND_STATE_CHANGED";
        public const string ExtraDevice = "android.bluetooth.device.extra.DEVICE";
        public const string ExtraBondState = "android.bluetooth.device.extra.BOND_STATE";
        public const string ExtraPreviousBondState = "android.bluetooth.device.extra.PREVIOUS_BOND_STATE";

        internal BluetoothDevice(string name, string address)
        {
            Name = name;
            Address = address;
        }

        public string Name { get; }

        public string Address { get; }

        /// <summary>
        /// The UUID is ignored in this stub and every socket reaches the one simulated reader,
        /// while Android looks up the service by that UUID when connecting.
        /// </summary>
        public BluetoothSocket CreateInsecureRfcommSocketToServiceRecord(Java.Util.UUID uuid) => new BluetoothSocket();
    }

    public sealed class BluetoothSocket : Java.Lang.Object
    {
        private RfidReader.Connection connection;
        private bool closed;

        /// <summary>Opens the serial link to the reader.</summary>
        public Task ConnectAsync() => Task.Run(() => connection = RfidReader.Instance.Connect());

        public Stream InputStream => new Input(connection.Input, this);

        public Stream OutputStream => new Output(connection.Output);

        public void Close()
        {
            closed = true;
            connection?.Dispose();
        }

        protected override void Dispose(bool disposing) => Close();

        /// <summary>A link the reader ended while the socket is open fails the read, as Android's socket stream does.</summary>
        private sealed class Input : Stream
        {
            private readonly Stream link;
            private readonly BluetoothSocket socket;

            public Input(Stream link, BluetoothSocket socket)
            {
                this.link = link;
                this.socket = socket;
            }

            public override bool CanRead => true;

            public override bool CanSeek => false;

            public override bool CanWrite => false;

            public override long Length => throw new NotSupportedException();

            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int read = link.Read(buffer, offset, count);
                return read > 0 || count == 0 || socket.closed ? read : throw new IOException("bt socket closed, read return: -1");
            }

            public override void Flush() { }

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

            public override void SetLength(long value) => throw new NotSupportedException();

            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }

        /// <summary>Writing to the link never waits, so its async forms finish at once instead of queueing on the thread pool.</summary>
        private sealed class Output : Stream
        {
            private readonly Stream link;

            public Output(Stream link)
            {
                this.link = link;
            }

            public override bool CanRead => false;

            public override bool CanSeek => false;

            public override bool CanWrite => true;

            public override long Length => throw new NotSupportedException();

            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

            public override void Write(byte[] buffer, int offset, int count) => link.Write(buffer, offset, count);

            public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                Write(buffer, offset, count);
                return Task.CompletedTask;
            }

            public override void Flush() => link.Flush();

            /// <summary>
            /// Completes without flushing the link, unlike Stream's default FlushAsync, which runs
            /// Flush.
            /// </summary>
            public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;

            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
