/*
 * Connects a ServerStreamProcessor to a loopback socket that the test plays as the server, and
 * checks the frames it sends and receives. A frame is 02, a type byte, a two-byte length high byte
 * first, the body and 03. Each received message, close and exception is posted as text to a
 * blocking collection that Next drains.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using SyncApp.MessageProcessing;
using Xunit;

namespace Tests.App
{
    /// <summary>
    /// The processor on one end of a loopback connection, the test as the server on the other.
    /// </summary>
    public class ServerStreamProcessorTests : IDisposable
    {
        readonly Socket _server;
        readonly ServerStreamProcessor _processor = new ServerStreamProcessor();
        readonly BlockingCollection<string> _events = new BlockingCollection<string>();

        /// <summary>
        /// xUnit builds a new instance, and so a new connection, for each test; port 0 lets the
        /// system pick a free port.
        /// </summary>
        public ServerStreamProcessorTests()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new TcpClient();
            client.Connect((IPEndPoint)listener.LocalEndpoint);
            _server = listener.AcceptSocket();
            // The one accepted connection is all the test needs, so the listener stops.
            listener.Stop();
            _processor.SetProcessingFunctions(
                (type, start, length, buffer) => _events.Add(string.Format("{0:X2}:{1}", type, BitConverter.ToString(buffer, start, length))),
                () => _events.Add("closing"),
                ex => _events.Add("exception"));
            _processor.SetStream(client.GetStream(), 64, null, true);
            _processor.StartReceiving();
        }

        string Next()
        {
            string e;
            Assert.True(_events.TryTake(out e, 5000), "nothing received");
            return e;
        }

        [Fact]
        public void SendsFramedMessages()
        {
            _processor.SendMessage(0xF5, new byte[] { 0x00, 0x57 });
            _processor.SendMessage(0x11, null);
            var frames = new byte[12];
            for (int got = 0; got < frames.Length; )
                got += _server.Receive(frames, got, frames.Length - got, SocketFlags.None);
            // F5 with body 00 57 gives 02 F5 00 02 00 57 03, and a null body is sent with length
            // 00 00.
            Assert.Equal("02-F5-00-02-00-57-03-02-11-00-00-03", BitConverter.ToString(frames));
        }

        [Fact]
        public void ReceivesWholeAndSplitFrames()
        {
            _server.Send(new byte[] { 0x02, 0xF4, 0x00, 0x00, 0x03, 0x02, 0x10, 0x00, 0x01, 0xAA, 0x03, 0x02, 0xFD, 0x00 });
            Assert.Equal("F4:", Next());
            Assert.Equal("10:AA", Next());
            // The third frame stopped after its first length byte; the rest arrives in this second
            // send and completes it.
            _server.Send(new byte[] { 0x02, 0xBB, 0xCC, 0x03 });
            Assert.Equal("FD:BB-CC", Next());
            // Ending the server's send side ends the processor's stream, which it reports as
            // closing.
            _server.Shutdown(SocketShutdown.Send);
            Assert.Equal("closing", Next());
        }

        /// <summary>
        /// The first frame starts with 05 instead of 02, the second ends with 04 instead of 03, and
        /// the third announces a 60-byte body that never follows.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 0x05, 0x11, 0x00, 0x00, 0x03 })]
        [InlineData(new byte[] { 0x02, 0x11, 0x00, 0x01, 0xAA, 0x04 })]
        [InlineData(new byte[] { 0x02, 0x11, 0x00, 0x3C })]
        public void AFramingErrorIsReportedAndCloses(byte[] frame)
        {
            _server.Send(frame);
            Assert.Equal("exception", Next());
            Assert.Equal("closing", Next());
        }

        public void Dispose()
        {
            _processor.CloseStream();
            _server.Close();
        }
    }
}
