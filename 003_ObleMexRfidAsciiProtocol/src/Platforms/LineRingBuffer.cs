using System;
using System.Collections.Generic;
using System.Text;

namespace ObleMex.Rfid.AsciiProtocol.Platforms
{
    /// <summary>
    /// Byte ring buffer whose lines end with CR, LF or CRLF; a CR is a complete ending, and an LF
    /// that follows it later belongs to it.
    /// </summary>
    public sealed class LineRingBuffer : ILineRingBuffer
    {
        private const byte Cr = 13;
        private const byte Lf = 10;

        private readonly byte[] data;
        private int head;
        /// <summary>
        /// The last byte taken out was a CR, so an LF at the head only finishes that line ending.
        /// </summary>
        private bool afterCr;

        private LineRingBuffer(int size, Encoding encoding)
        {
            data = new byte[size];
            Encoding = encoding;
        }

        /// <summary>
        /// A buffer for the ASCII lines a reader sends.
        /// </summary>
        public static ILineRingBuffer LineRingBufferResponse(int size)
        {
            return new LineRingBuffer(size, Encoding.ASCII);
        }

        public Encoding Encoding { get; private set; }

        public bool LinesAdded { get; set; }

        public int Size { get { return data.Length; } }

        public int Used { get; private set; }

        public int Free { get { return Size - Used; } }

        public int NumberOfLines
        {
            get
            {
                var lines = 0;
                for (var i = afterCr && Used > 0 && Peek(0) == Lf ? 1 : 0; i < Used; i++)
                {
                    var value = Peek(i);
                    if (value == Cr || value == Lf)
                    {
                        lines++;
                        if (value == Cr && i + 1 < Used && Peek(i + 1) == Lf)
                        { i++; }
                    }
                }
                return lines;
            }
        }

        public int Dequeue(byte[] destination, int offset, int count)
        {
            count = Math.Min(count, Used);
            for (var i = 0; i < count; i++)
            { destination[offset + i] = Take(); }
            return count;
        }

        public int Enqueue(byte[] source, int offset, int count)
        {
            var lines = NumberOfLines;
            count = Math.Min(count, Free);
            for (var i = 0; i < count; i++)
            { data[(head + Used + i) % Size] = source[offset + i]; }
            Used += count;
            if (NumberOfLines > lines)
            { LinesAdded = true; }
            return count;
        }

        /// <summary>
        /// Makes room by dropping the oldest lines, or everything if that is not enough.
        /// </summary>
        public void EnsureSpace(int count)
        {
            while (Free < count && NumberOfLines > 0)
            { ReadLine(); }
            if (Free < count)
            { Reset(); }
        }

        public int Peek(int offset)
        {
            return data[(head + offset) % Size];
        }

        public void Reset()
        {
            head = 0;
            Used = 0;
            afterCr = false;
        }

        public string ReadLine()
        {
            if (NumberOfLines == 0)
            { throw new InvalidOperationException("No lines available to read"); }
            if (afterCr && Peek(0) == Lf)
            { Take(); }

            var line = new List<byte>();
            byte value;
            while ((value = Take()) != Cr && value != Lf)
            { line.Add(value); }
            if (value == Cr && Used > 0 && Peek(0) == Lf)
            { Take(); }
            return Encoding.GetString(line.ToArray());
        }

        public void WriteLine(string line)
        {
            var bytes = Encoding.GetBytes(Transport.TerminateLine(line));
            EnsureSpace(bytes.Length);
            Enqueue(bytes, 0, bytes.Length);
        }

        private byte Take()
        {
            var value = data[head];
            head = (head + 1) % Size;
            Used--;
            afterCr = value == Cr;
            return value;
        }
    }
}
