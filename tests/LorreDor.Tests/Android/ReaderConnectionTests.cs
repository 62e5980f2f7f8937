using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObleMex.Rfid.AsciiProtocol;
using ObleMex.Rfid.AsciiProtocol.Commands;
using ObleMex.Rfid.AsciiProtocol.Extensions;
using ObleMex.Rfid.AsciiProtocol.Transports;
using Simulated;
using Xunit;

namespace LorreDor.Tests.Android
{
    /// <summary>
    /// The Android reader connection manager as CYNENIAReader uses it, against the simulated reader
    /// behind the Bluetooth socket and the FTDI USB device.
    /// </summary>
    [Collection("Simulated hardware")]
    public class ReaderConnectionTests : IDisposable
    {
        readonly IReaderConnectionManager rfid = new ReaderConnectionManager();
        readonly AsciiCommander commander = new AsciiCommander();
        readonly InventoryCommand monitored = new InventoryCommand();
        readonly List<TransponderData> seen = new List<TransponderData>();
        readonly ManualResetEventSlim passEnded = new ManualResetEventSlim();

        public ReaderConnectionTests()
        {
            commander.AddSynchronousResponder();
            commander.AddResponder(monitored.Responder);
            monitored.TransponderReceived += (s, e) => seen.Add(e.Transponder);
            monitored.Response.CommandComplete += (s, e) => passEnded.Set();
            TagField.Set(new[] { "E2000001:-40", "E2000002" });
        }

        public void Dispose() => rfid.Dispose();

        async Task<INamedReader> Reader(PhysicalTransport physical) =>
            (await rfid.ListAvailableReadersAsync()).Single(r => ((IAsciiTransport)r).Physical == physical);

        async Task ConnectAndConfigure(INamedReader reader)
        {
            await rfid.ConnectAsync(reader);
            commander.Transport = rfid.ConnectionTransport;
            var configured = commander.Execute(new InventoryCommand { TakeNoAction = true, ResetParameters = true, IncludeTransponderRssi = TriState.Yes, OutputPower = 25 });
            Assert.Null(configured.Response.ErrorMessage);
        }

        [Fact]
        public async Task ListsTheReaderOverUsbAndBluetooth()
        {
            var readers = await rfid.ListAvailableReadersAsync();

            Assert.Equal(new[] { ("CYNENIA Reader: RR1001", "USB Serial Port"), ("RFID Reader 1001", "00:1A:7D:10:10:01") },
                readers.Select(r => (r.DisplayName, r.DisplayInfoLine)));
        }

        [Theory]
        [InlineData(PhysicalTransport.Usb)]
        [InlineData(PhysicalTransport.Bluetooth)]
        public async Task ConfiguresReadsAPassAndReconnects(PhysicalTransport physical)
        {
            var reader = await Reader(physical);
            await ConnectAndConfigure(reader);

            RfidReader.Instance.Trigger();
            Assert.True(passEnded.Wait(5000), "the pass did not end");
            // 4 dB below full power: each RSSI drops by 4.
            Assert.Equal(new (string, int?)[] { ("E2000001", -44), ("E2000002", -54) }, seen.Select(t => (t.Epc, t.Rssi)));

            rfid.Disconnect();
            Assert.Null(rfid.ConnectedReader);
            await ConnectAndConfigure(await Reader(physical));
            Assert.True(rfid.IsConnected);
        }
    }
}
