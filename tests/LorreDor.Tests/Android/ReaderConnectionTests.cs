using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using ObleMex.Rfid.AsciiProtocol;
using ObleMex.Rfid.AsciiProtocol.Commands;
using ObleMex.Rfid.AsciiProtocol.Extensions;
using ObleMex.Rfid.AsciiProtocol.Platforms;
using ObleMex.Rfid.AsciiProtocol.Transports;
using Simulated;
using Xunit;

namespace LorreDor.Tests.Android
{
    /// <summary>
    /// The reader connection manager and the USB transport as CYNENIAReader connects them: the command exchange's error
    /// path, lines of a reader that keeps sending, a link lost while suspended, and a reader plugged in again.
    /// </summary>
    [Collection("Simulated hardware")]
    public class ReaderConnectionTests : IDisposable
    {
        readonly IReaderConnectionManager rfid = new ReaderConnectionManager();

        /// <summary>The pool has threads enough for the transports' blocking waits, as on the host's phone.</summary>
        public ReaderConnectionTests() => ThreadPool.SetMinThreads(16, 16);

        public void Dispose() => rfid.Dispose();

        static InventoryCommand Configuring(int power) =>
            new InventoryCommand { TakeNoAction = true, ResetParameters = true, IncludeTransponderRssi = TriState.Yes, OutputPower = power };

        async Task<AsciiTransport> Usb() =>
            (AsciiTransport)(await rfid.ListAvailableReadersAsync()).Single(r => ((IAsciiTransport)r).Physical == PhysicalTransport.Usb);

        [Fact]
        public async Task AnErrorAnswerThrowsAndTheNextCommandIsAnswered()
        {
            await rfid.ConnectAsync(await Usb());
            var commander = new AsciiCommander { Transport = rfid.ConnectionTransport };
            commander.AddSynchronousResponder();

            Assert.Contains("power", Assert.Throws<AsciiProtocolException>(() => commander.Execute(Configuring(40))).Message);
            Assert.Null(commander.Execute(Configuring(29)).Response.ErrorMessage);
        }

        [Fact]
        public async Task LinesArriveWhileTheReaderKeepsReading()
        {
            await rfid.ConnectAsync(await Usb());
            var received = 0;
            rfid.ConnectionTransport.Received += (sender, e) => Interlocked.Increment(ref received);

            // The trigger is held for two seconds: the reader reports pass after pass.
            var end = DateTime.UtcNow.AddSeconds(2);
            while (DateTime.UtcNow < end)
            {
                RfidReader.Instance.Trigger();
                await Task.Delay(5);
            }
            // The lines were handed on as they came (about every 100 ms), not once the reader stopped.
            Assert.True(received >= 5, "received " + received + " times");
        }

        [Fact]
        public async Task ALinkLostWhileSuspendedIsReportedOnResume()
        {
            var reader = await Usb();
            await rfid.ConnectAsync(reader);
            reader.Suspend(true);
            // Another phone takes the reader, which serves one link at a time: the app's link ends.
            RfidReader.Instance.Connect().Dispose();
            for (var i = 0; i < 100 && reader.Connection != null; i++)
            {
                await Task.Delay(20);
            }

            // The loss waits, while suspended, for Resume to report it.
            Assert.Null(reader.Connection);
            Assert.Equal((ConnectionState.Connected, true), (reader.State, rfid.IsConnected));
            reader.Resume();
            Assert.Equal((ConnectionState.Lost, false), (reader.State, rfid.IsConnected));
        }

        [Fact]
        public async Task AReaderPluggedInAgainOnAndroid12IsAddedOnceTheUserAllowsIt()
        {
            var reader = await Usb();
            // It was available: it is again once unplugged and added anew.
            var added = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            reader.StateChanged += (sender, e) => { if (reader.State == ConnectionState.Available) { added.TrySetResult(true); } };
            Build.VERSION.SdkInt = BuildVersionCodes.S;
            try
            {
                Phone.ReplugUsbReader();
                // The app asks for the permission 200 ms after the attach; the user allows.
                await added.Task.WaitAsync(TimeSpan.FromSeconds(5));
                await rfid.ConnectAsync(reader);
                Assert.True(rfid.IsConnected);
            }
            finally
            {
                Build.VERSION.SdkInt = BuildVersionCodes.R;
            }
        }
    }
}
