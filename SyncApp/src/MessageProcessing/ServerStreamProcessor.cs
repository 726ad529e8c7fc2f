/*
 * SetProcessingFunctions and SetStream are called before StartReceiving, whose background thread
 * runs Receive. Receive reads into _Buffer, cuts out every whole frame and passes its type, body
 * offset, body length and the buffer itself to onMessage. SendMessage may be called from other
 * threads at the same time, and _SendLock keeps their frames apart. _Closed, set by CloseStream,
 * tells the receive thread that the ending was asked for, so it then reports nothing.
 */
using System;
using System.IO;
using System.Threading;
using SyncApp.Interface;
using SyncApp.Logging;

namespace SyncApp.MessageProcessing
{
    /// <summary>
    /// The server link's framing, both ways: 02 | type | body length (2 bytes, big-endian) | body |
    /// 03. A receive thread hands each message on; a frame that breaks the framing or does not fit
    /// the buffer is reported through onException and ends the stream. onClosing is called when
    /// the stream ends by itself, not after CloseStream.
    /// </summary>
    public class ServerStreamProcessor : IMessageStreamProcessor
    {
        private const byte START_BYTE = 0x02;
        private const byte END_BYTE = 0x03;

        private Action<byte, int, int, byte[]> _OnMessage;
        private Action _OnClosing;
        private Action<Exception> _OnException;
        private Stream _Stream;
        private byte[] _Buffer;
        private ILog _Log;
        private bool _OwnsStream;
        /// <summary>
        /// Volatile because CloseStream writes it on one thread while Receive reads it on the
        /// receive thread.
        /// </summary>
        private volatile bool _Closed;
        private object _SendLock = new object();

        public int HeaderSize { get { return 4; } }
        public int TailSize { get { return 1; } }

        public void SetProcessingFunctions(Action<byte, int, int, byte[]> onMessage, Action onClosing, Action<Exception> onException)
        {
            _OnMessage = onMessage;
            _OnClosing = onClosing;
            _OnException = onException;
        }

        public void SetStream(Stream stream, int bufferSize, ILog log, bool ownsStream)
        {
            _Stream = stream;
            _Buffer = new byte[bufferSize];
            _Log = log;
            _OwnsStream = ownsStream;
        }

        public void StartReceiving()
        {
            Thread thread = new Thread(Receive);
            thread.IsBackground = true;
            thread.Name = "ServerStreamProcessorReceive";
            thread.Start();
        }

        private void Receive()
        {
            int count = 0;
            try
            {
                int read;
                // Each read fills the space after the count bytes left over from the last pass,
                // and a return of 0 ends the loop as the end of the stream.
                while ((read = _Stream.Read(_Buffer, count, _Buffer.Length - count)) > 0)
                {
                    count += read;
                    int start = 0;
                    while (count - start >= HeaderSize)
                    {
                        // The length is big-endian, so bytes 0x01 0x2C give 300.
                        int length = (_Buffer[start + 2] << 8) | _Buffer[start + 3];
                        // A frame longer than the whole buffer could never be completed, so it is
                        // rejected before any wait for it.
                        if (_Buffer[start] != START_BYTE || HeaderSize + length + TailSize > _Buffer.Length)
                            throw new InvalidDataException(string.Format("Framing error: start 0x{0:X2}, length {1}.", _Buffer[start], length));
                        // Only part of this frame has arrived, so it is kept and more is read.
                        if (count - start < HeaderSize + length + TailSize)
                            break;
                        if (_Buffer[start + HeaderSize + length] != END_BYTE)
                            throw new InvalidDataException(string.Format("Framing error: tail 0x{0:X2}.", _Buffer[start + HeaderSize + length]));
                        if (_OnMessage != null)
                            _OnMessage(_Buffer[start + 1], start + HeaderSize, length, _Buffer);
                        // For a 3-byte body the next frame starts 8 bytes on.
                        start += HeaderSize + length + TailSize;
                    }
                    Array.Copy(_Buffer, start, _Buffer, 0, count - start);
                    count -= start;
                }
            }
            catch (Exception ex)
            {
                // Errors after CloseStream are neither logged nor passed on.
                if (!_Closed)
                {
                    if (_Log != null)
                        _Log.Log(LogLevel.Error, "Server stream: " + ex.Message);
                    if (_OnException != null)
                        _OnException(ex);
                }
            }
            // This is reached both at the end of the stream and after an error.
            if (!_Closed)
            {
                CloseStream();
                if (_OnClosing != null)
                    _OnClosing();
            }
        }

        public void CloseStream()
        {
            _Closed = true;
            if (_OwnsStream && _Stream != null)
                _Stream.Close();
        }

        public void SendMessage(byte messageType, byte[] body)
        {
            if (body == null)
                body = new byte[0];
            // The length must fit in the two length bytes, so 65535 at most; a null body is sent
            // as an empty 5-byte frame.
            if (body.Length > 0xFFFF)
                throw new ArgumentException("Message body too long.");

            byte[] frame = new byte[HeaderSize + body.Length + TailSize];
            frame[0] = START_BYTE;
            frame[1] = messageType;
            frame[2] = (byte)(body.Length >> 8);
            frame[3] = (byte)body.Length;
            Array.Copy(body, 0, frame, HeaderSize, body.Length);
            frame[frame.Length - 1] = END_BYTE;
            lock (_SendLock)
            {
                _Stream.Write(frame, 0, frame.Length);
                // Flushing pushes each frame out before the lock is released.
                _Stream.Flush();
            }
        }
    }
}
