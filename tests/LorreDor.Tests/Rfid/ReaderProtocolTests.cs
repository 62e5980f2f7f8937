using System.Text;
using ObleMex.Rfid.AsciiProtocol.Platforms;
using Xunit;

namespace LorreDor.Tests.Rfid
{
    /// <summary>The protocol library's line buffer, which every transport reads the reader's lines through.</summary>
    public class ReaderProtocolTests
    {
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
