using System;

namespace SyncApp.MessageProcessing
{
    /// <summary>
    /// Collects the bytes of the device's control channel and cuts them into the frames
    /// 02 'U' type length body that DeviceConnectionManager.CreateMessage makes. Bytes before a
    /// frame start are dropped.
    /// </summary>
    public class MessageStreamBuffer
    {
        private const byte START_BYTE = 0x02;
        private const byte MESSAGE_TYPE = (byte)'U';
        private const int HEADER_SIZE = 4;

        private byte[] _Buffer;
        private int _Count;

        public MessageStreamBuffer(int capacity)
        {
            _Buffer = new byte[capacity];
        }

        /// <summary>
        /// Throws InvalidOperationException when the bytes do not fit beside those held.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            if (count > _Buffer.Length - _Count)
                throw new InvalidOperationException("Message stream buffer full.");
            Array.Copy(buffer, offset, _Buffer, _Count, count);
            _Count += count;
        }

        public bool HasCompleteMessage()
        {
            // Drop bytes up to the next 02 'U' (or a 02 at the end, which may still become one).
            int start = 0;
            while (start < _Count && !(_Buffer[start] == START_BYTE && (start + 1 == _Count || _Buffer[start + 1] == MESSAGE_TYPE)))
                start++;
            Remove(start);
            return _Count >= HEADER_SIZE && _Count >= HEADER_SIZE + _Buffer[3];
        }

        public bool GetMessage(out byte messageType, out byte[] messageBody)
        {
            messageType = 0;
            messageBody = null;
            if (!HasCompleteMessage())
                return false;

            messageType = _Buffer[2];
            messageBody = new byte[_Buffer[3]];
            Array.Copy(_Buffer, HEADER_SIZE, messageBody, 0, messageBody.Length);
            Remove(HEADER_SIZE + messageBody.Length);
            return true;
        }

        private void Remove(int count)
        {
            Array.Copy(_Buffer, count, _Buffer, 0, _Count - count);
            _Count -= count;
        }
    }
}
