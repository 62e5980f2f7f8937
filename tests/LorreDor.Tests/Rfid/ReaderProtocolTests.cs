using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using ObleMex.Rfid.AsciiProtocol;
using ObleMex.Rfid.AsciiProtocol.Commands;
using ObleMex.Rfid.AsciiProtocol.Connections;
using ObleMex.Rfid.AsciiProtocol.Platforms;
using Simulated;
using Xunit;

namespace LorreDor.Tests.Rfid
{
    /// <summary>
    /// The protocol library against the simulated reader, wired as the app wires it: the
    /// synchronous responder first, then a monitored inventory command for trigger passes.
    /// </summary>
    [Collection("Simulated hardware")]
    public class ReaderProtocolTests : IDisposable
    {
        readonly StreamAsciiConnection connection;
        readonly AsciiCommander commander = new AsciiCommander();
        readonly InventoryCommand monitored = new InventoryCommand();
        readonly List<TransponderData> seen = new List<TransponderData>();
        readonly ManualResetEventSlim passEnded = new ManualResetEventSlim();

        public ReaderProtocolTests()
        {
            var link = RfidReader.Instance.Connect();
            connection = new StreamAsciiConnection(link.Input, link.Output);
            commander.Transport = connection;
            commander.AddSynchronousResponder();
            commander.AddResponder(monitored.Responder);
            monitored.TransponderReceived += (s, e) => seen.Add(e.Transponder);
            monitored.Response.CommandComplete += (s, e) => passEnded.Set();
            TagField.Set(new[] { "E2000001:-40", "E2000002:-75", "E2000003" });
        }

        public void Dispose() => connection.Dispose();

        static InventoryCommand Configuring(TriState rssi, int power) =>
            new InventoryCommand { TakeNoAction = true, ResetParameters = true, IncludeTransponderRssi = rssi, OutputPower = power };

        List<(string, int?)> TriggerPass()
        {
            RfidReader.Instance.Trigger();
            Assert.True(passEnded.Wait(5000), "the pass did not end");
            return seen.Select(t => (t.Epc, t.Rssi)).ToList();
        }

        [Fact]
        public void ConfiguredPassReportsEachTagWithRssiShapedByPower()
        {
            var command = commander.Execute(Configuring(TriState.Yes, 23));

            Assert.Null(command.Response.ErrorMessage);
            Assert.False(passEnded.IsSet, "the configuring reply reached the monitor");
            // 6 dB below full power: each RSSI drops by 6, and the tag at -75 falls below the reader's reach.
            Assert.Equal(new (string, int?)[] { ("E2000001", -46), ("E2000003", -56) }, TriggerPass());
        }

        [Fact]
        public void PassWithoutRssiRequestedCarriesNone()
        {
            commander.Execute(Configuring(TriState.No, 29));

            Assert.Equal(new (string, int?)[] { ("E2000001", null), ("E2000002", null), ("E2000003", null) }, TriggerPass());
        }

        [Fact]
        public void ErrorAnswerThrowsAndKeepsTheEarlierSettings()
        {
            commander.Execute(Configuring(TriState.Yes, 29));

            var error = Assert.Throws<AsciiProtocolException>(() => commander.Execute(Configuring(TriState.No, 40)));
            Assert.Contains("power", error.Message);
            Assert.Equal(-40, TriggerPass()[0].Item2);
        }

        [Fact]
        public void LineRingBufferSplitsCrLfAndCrlfLines()
        {
            var buffer = LineRingBuffer.LineRingBufferResponse(8);
            void Enqueue(string text) => buffer.Enqueue(Encoding.ASCII.GetBytes(text), 0, text.Length);

            Enqueue("a\rb\nc\r");
            Assert.Equal(3, buffer.NumberOfLines);
            Assert.Equal("a", buffer.ReadLine());
            Assert.Equal("b", buffer.ReadLine());
            // The LF finishing "c\r" arrives later and wraps round the end of the buffer.
            Enqueue("\nd\r\ne");
            Assert.Equal(new[] { "c", "d" }, new[] { buffer.ReadLine(), buffer.ReadLine() });
            Assert.Equal(0, buffer.NumberOfLines);
        }
    }
}
