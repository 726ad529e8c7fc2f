using System;
using System.IO;
using SyncApp.Logging;

namespace SyncApp.Interface
{
    /// <summary>
    /// Frames messages on a stream both ways. onMessage gets the type, the body's start and length
    /// and the buffer holding it; onClosing is called when the stream ends; onException on errors.
    /// </summary>
    public interface IMessageStreamProcessor
    {
        int HeaderSize { get; }
        int TailSize { get; }
        void SetProcessingFunctions(Action<byte, int, int, byte[]> onMessage, Action onClosing, Action<Exception> onException);
        void SetStream(Stream stream, int bufferSize, ILog log, bool ownsStream);
        void StartReceiving();
        void CloseStream();
        void SendMessage(byte messageType, byte[] body);
    }
}
