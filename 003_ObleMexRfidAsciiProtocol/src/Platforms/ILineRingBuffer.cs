/*
 * Adds line-based text reads and writes to the byte ring buffer, using the Encoding it exposes.
 */
using System.Text;

namespace ObleMex.Rfid.AsciiProtocol.Platforms
{
    public interface ILineRingBuffer : IRingBuffer
    {
        Encoding Encoding { get; }
        bool LinesAdded { get; set; }
        int NumberOfLines { get; }
        string ReadLine();
        void WriteLine(string line);
    }
}
