/*
 * Drives TripTrackerHidDeviceLinear through the emulator. Each test plugs a device path, opens the
 * device on it, feeds reports tagged with a channel number through Emulator.Send, and then checks
 * what Read, PeekStreamData and the availability queries return, or what Write and Reset put on
 * the wire. Tests that assert right after sending call Flush first, and the others poll with
 * WaitFor. The assertions show how channel numbers map: 0 reads back as Control, 1 as Data and 3
 * as Debug.
 */
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using IXVOTO;
using Tests.Helpers;
using Xunit;
using Channel = IXVOTO.TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum;

namespace Tests.IXVOTO
{
    public class TripTrackerHidDeviceLinearTests : DeviceTestBase
    {
        public TripTrackerHidDeviceLinearTests(DeviceEmulator emulator) : base(emulator) { }

        [Fact]
        public void ReadReturnsTheHeadChannelAndStopsAtAnother()
        {
            string path = Plug();
            var device = Open(new TripTrackerHidDeviceLinear(200, 200), path);
            // Two Data reports with a Control report between them; the queue keeps report
            // boundaries, so the three are read back separately and in order.
            Emulator.Send(path, 1, Bytes(3));
            Emulator.Send(path, 0, Bytes(2, 100));
            Emulator.Send(path, 1, Bytes(1, 200));
            Emulator.Flush(path);

            Channel? head;
            // Peek gives the head report's full length, 3, and its channel without consuming
            // anything.
            Assert.Equal(3, device.PeekStreamData(out head));
            Assert.Equal(Channel.Data, head);
            Channel channel;
            byte[] buffer = new byte[10];
            // Reading 2 of the head's 3 bytes leaves 1 available. The next Read asks for 10 but
            // gets only that 1 byte, because it does not run past the head report into the Control
            // one.
            Assert.Equal(2, device.Read(out channel, buffer, 0, 2));
            Assert.Equal(1, device.GetBytesAvailable());
            Assert.Equal(1, device.Read(out channel, buffer, 2, 10));
            Assert.Equal(Bytes(3), buffer.Take(3));
            Assert.Equal(Channel.Data, channel);
            // With the first Data report used up, the Control report is the head: its 2 bytes come
            // next, then the last Data report's single byte.
            Assert.Equal(2, device.Read(out channel, buffer, 0, 10));
            Assert.Equal(Channel.Control, channel);
            Assert.Equal(1, device.Read(out channel, buffer, 0, 10));
            Assert.Equal(new byte[] { 200 }, buffer.Take(1));

            // On an empty queue Read returns 0 and the assertion expects channel to be Control,
            // while Peek returns 0 with a null head.
            Assert.Equal(0, device.Read(out channel, buffer, 0, 10));
            Assert.Equal(Channel.Control, channel);
            Assert.Equal(0, device.PeekStreamData(out head));
            Assert.Null(head);
        }

        [Fact]
        public void DisabledChannelsAreDropped()
        {
            string path = Plug();
            var device = Open(new TripTrackerHidDeviceLinear(200, 200), path);
            // Channels 3 and 2 are sent while not enabled, so neither reaches the queue.
            Emulator.Send(path, 3, Bytes(4));
            Emulator.Send(path, 2, Bytes(4));
            Emulator.Flush(path);
            Assert.False(device.IsDataAvailable);

            // Once Debug is enabled, a report on channel 3 is queued and heads the queue with its
            // 4 bytes.
            device.SetStreamEnabled(Channel.Debug, true);
            Emulator.Send(path, 3, Bytes(4));
            Emulator.Flush(path);
            Channel? head;
            Assert.Equal(4, device.PeekStreamData(out head));
            Assert.Equal(Channel.Debug, head);
        }

        [Fact]
        public void WriteSplitsIntoReports()
        {
            string path = Plug();
            var device = Open(new TripTrackerHidDeviceLinear(200, 200), path);

            // 100 bytes on Reserved leave as two reports. Skip(1) leaves out the first report the
            // emulator received, and r[1] is each later report's second byte.
            device.Write(Channel.Reserved, Bytes(100), 0, 100);
            Assert.Equal(new byte[] { 0xBF, 0xA5 }, Emulator.Received(path).Skip(1).Select(r => r[1]));
            Assert.Equal(Bytes(100), Emulator.ReceivedBytes(path, 2));

            // a slice: count bytes from offset
            device.Write(Channel.Reserved, Bytes(100), 30, 5);
            // ReceivedBytes keeps what earlier writes sent, so the 5-byte slice taken from offset
            // 30 appears after the first 100 bytes.
            Assert.Equal(Bytes(100).Concat(Bytes(5, 31)), Emulator.ReceivedBytes(path, 2));
        }

        [Fact]
        public void ResetSendsTheResetCommandAndClearsTheQueue()
        {
            string path = Plug();
            var device = Open(new TripTrackerHidDeviceLinear(200, 200), path);
            // One byte of a 3-byte report is read first, so the queue holds a partly read report
            // when Reset runs.
            Emulator.Send(path, 1, Bytes(3));
            WaitFor(() => device.IsDataAvailable);
            Channel channel;
            byte[] buffer = new byte[10];
            Assert.Equal(1, device.Read(out channel, buffer, 0, 1));

            device.Reset();
            // Reset's command is compared as raw payload bytes, and the queue is empty right
            // after.
            Assert.Equal(new byte[] { 0x02, 0x55, 0x10, 0x00 }, Emulator.ReceivedBytes(path, 0));
            Assert.False(device.IsDataAvailable);

            // the next report is read from its start
            Emulator.Send(path, 1, Bytes(3, 50));
            // No Flush here: Read waits for the report, and all 3 bytes come back from offset 0,
            // so no read position from the discarded report carries over.
            Assert.Equal(3, device.Read(out channel, buffer, 0, 10));
            Assert.Equal(Bytes(3, 50), buffer.Take(3));
        }

        [Fact]
        public void ReadWokenWithTheQueueEmptyReturnsZero()
        {
            string path = Plug();
            // The first constructor argument is 5000 here, not 200, and the Read is expected to be
            // still blocked when PulseAll wakes it after the 200 ms sleep.
            var device = Open(new TripTrackerHidDeviceLinear(5000, 200), path);
            // the state a Read wakes to when Reset clears the queue between the enqueue and the wake
            object queue = typeof(TripTrackerHidDeviceLinear).GetField("m_DataQueue",
                BindingFlags.NonPublic | BindingFlags.Instance).GetValue(device);
            Channel channel;
            var read = Task.Run(() => device.Read(out channel, new byte[10], 0, 10));
            Thread.Sleep(200);
            lock (queue)
                Monitor.PulseAll(queue);
            // The woken Read finds the queue still empty and returns 0.
            Assert.Equal(0, read.Result);
        }

        [Fact]
        public void RTSPacketMismatchReportsTheCountsBetweenHandshakes()
        {
            string path = Plug();
            var device = Open(new TripTrackerHidDeviceLinear(200, 200), path);
            var raised = new List<int[]>();
            // The handler can run off the test thread, so the list is locked both here and where
            // the test polls it.
            device.RTSPacketMismatch += (sender, previous, current) => { lock (raised) raised.Add(new[] { previous, current }); };

            // Reports up to each handshake, that one included: 1, 2, 2, 3.
            SendBetweenHandshakes(path, 1, 3, 3, 100);
            WaitFor(() => { lock (raised) return raised.Count > 1; });
            // Events fire only where the count changes: 1 to 2 gives (1, 2), 2 to 2 gives none,
            // and 2 to 3 gives (2, 3).
            Assert.Equal(new[] { new[] { 1, 2 }, new[] { 2, 3 } }, raised);
        }

        [Fact]
        public void WriteFailsWhenTheDeviceTakesNothingOrIsClosed()
        {
            string path = Plug();
            var device = Open(new TripTrackerHidDeviceLinear(200, 200), path);
            // With the emulator stalled nothing is accepted, and Write reports zero packets and
            // zero bytes sent.
            Emulator.Stall(path, true);
            var ex = Assert.Throws<IOException>(() => device.Write(Channel.Data, Bytes(3), 0, 3));
            Assert.Equal("Could not write data. Sent 0 packets equating to 0 bytes.", ex.Message);

            // After Close the write fails with a different message, which is checked by prefix
            // only.
            device.Close();
            ex = Assert.Throws<IOException>(() => device.Write(Channel.Data, Bytes(3), 0, 3));
            Assert.StartsWith("Underlying stream closed.", ex.Message);
        }
    }
}
