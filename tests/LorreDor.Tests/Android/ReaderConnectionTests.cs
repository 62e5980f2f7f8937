using System;
using System.Linq;
using System.Threading.Tasks;
using ObleMex.Rfid.AsciiProtocol;
using ObleMex.Rfid.AsciiProtocol.Commands;
using ObleMex.Rfid.AsciiProtocol.Extensions;
using ObleMex.Rfid.AsciiProtocol.Transports;
using Xunit;

namespace LorreDor.Tests.Android
{
    /// <summary>
    /// The command exchange's error path, over the reader connection manager and the USB transport as CYNENIAReader
    /// connects them: a reply that ends in an error throws, and the commander answers the next command.
    /// </summary>
    [Collection("Simulated hardware")]
    public class ReaderConnectionTests : IDisposable
    {
        readonly IReaderConnectionManager rfid = new ReaderConnectionManager();

        public void Dispose() => rfid.Dispose();

        static InventoryCommand Configuring(int power) =>
            new InventoryCommand { TakeNoAction = true, ResetParameters = true, IncludeTransponderRssi = TriState.Yes, OutputPower = power };

        [Fact]
        public async Task AnErrorAnswerThrowsAndTheNextCommandIsAnswered()
        {
            await rfid.ConnectAsync((await rfid.ListAvailableReadersAsync()).Single(r => ((IAsciiTransport)r).Physical == PhysicalTransport.Usb));
            var commander = new AsciiCommander { Transport = rfid.ConnectionTransport };
            commander.AddSynchronousResponder();

            Assert.Contains("power", Assert.Throws<AsciiProtocolException>(() => commander.Execute(Configuring(40))).Message);
            Assert.Null(commander.Execute(Configuring(29)).Response.ErrorMessage);
        }
    }
}
