using System;

namespace APIConnector.Interfaces
{
    /// <summary>
    /// A fixed-size buffer that uploads fill chunk by chunk and send as one part once full. Bytes copied
    /// in beyond its size are kept as leftovers; Reset empties the buffer and moves the leftovers in.
    /// </summary>
    public class Part
    {
        private readonly byte[] _buffer;
        private int _count;
        private byte[] _leftOvers = new byte[0];

        public Part(int size)
        {
            _buffer = new byte[size];
        }

        public bool IsFull => _count == _buffer.Length;

        public bool HasBytes => _count > 0;

        public bool HasLeftOvers => _leftOvers.Length > 0;

        /// <summary>
        /// The bytes held, the whole buffer when full.
        /// </summary>
        public byte[] Bytes
        {
            get
            {
                var bytes = new byte[_count];
                Buffer.BlockCopy(_buffer, 0, bytes, 0, _count);
                return bytes;
            }
        }

        public void CopyIn(byte[] source, int count)
        {
            if (source == null || count <= 0)
                return;
            var toBuffer = Math.Min(count, _buffer.Length - _count);
            Buffer.BlockCopy(source, 0, _buffer, _count, toBuffer);
            _count += toBuffer;
            if (toBuffer < count)
            {
                var leftOvers = new byte[_leftOvers.Length + count - toBuffer];
                Buffer.BlockCopy(_leftOvers, 0, leftOvers, 0, _leftOvers.Length);
                Buffer.BlockCopy(source, toBuffer, leftOvers, _leftOvers.Length, count - toBuffer);
                _leftOvers = leftOvers;
            }
        }

        public void Reset()
        {
            _count = 0;
            var leftOvers = _leftOvers;
            _leftOvers = new byte[0];
            CopyIn(leftOvers, leftOvers.Length);
        }
    }
}
