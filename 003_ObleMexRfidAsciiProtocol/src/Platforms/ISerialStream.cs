/*
 * A disposable serial byte stream whose async reads return a count and whose async writes send an
 * array range.
 */
using System;
using System.Threading.Tasks;

namespace ObleMex.Rfid.AsciiProtocol.Platforms
{
    public interface ISerialStream : IDisposable
    {
        Task<int> ReadAsync(byte[] buffer, int offset, int count);

        Task WriteAsync(byte[] buffer, int offset, int count);
    }
}
