/*
 * Byte ring buffer: Enqueue and Dequeue copy array ranges and return counts, while Free, Used and
 * Size report capacity.
 */
namespace ObleMex.Rfid.AsciiProtocol.Platforms
{
    public interface IRingBuffer
    {
        int Free { get; }
        int Size { get; }
        int Used { get; }

        int Dequeue(byte[] destination, int offset, int count);
        int Enqueue(byte[] source, int offset, int count);
        void EnsureSpace(int count);
        int Peek(int offset);
        void Reset();
    }
}
