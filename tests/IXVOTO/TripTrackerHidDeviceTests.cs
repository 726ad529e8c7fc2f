/*
 * Checks TripTrackerHidDevice, which splits one HID device into per-channel streams. The tests
 * cover what Open writes, how the handshake is answered and counted, which stream receives each
 * channel's reports, how recreating a stream ends a pending read, and how stream writes are cut
 * into reports. Each test plugs a fresh emulated device and asserts on what the emulator received
 * or what the streams return.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IXVOTO;
using Tests.Helpers;
using Xunit;

namespace Tests.IXVOTO
{
    public class TripTrackerHidDeviceTests : DeviceTestBase
    {
        public TripTrackerHidDeviceTests(DeviceEmulator emulator) : base(emulator) { }

        [Fact]
        public void HandshakeIsAnsweredAndNotPassedOn()
        {
            string path = Plug();
            var device = Open(new TripTrackerHidDevice(200), path);
            // Open writes exactly one 65-byte all-zero report before anything is sent.
            Assert.Equal(new[] { new byte[65] }, Emulator.Received(path));

            Emulator.Flush(path);
            // After Flush a second all-zero report appears, which is the handshake's answer, and
            // no handshake bytes reach ControlStream.
            Assert.Equal(2, Emulator.Received(path).Count(r => r.All(b => b == 0)));
            Assert.False(device.ControlStream.IsDataAvailable);
        }

        [Fact]
        public void RTSPacketMismatchReportsTheCountsBetweenHandshakes()
        {
            string path = Plug();
            var device = Open(new TripTrackerHidDevice(200), path);
            var raised = new List<int[]>();
            // The handler runs off the test thread, so the list is locked here and in the poll
            // below; unlike the linear device's event, this one carries no sender.
            device.RTSPacketMismatch += (previous, current) => { lock (raised) raised.Add(new[] { previous, current }); };

            // Reports up to each handshake, that one included: 1, 3, 3, 2.
            SendBetweenHandshakes(path, 0, 100, 100, 10);
            // Raised after the handshake is answered.
            WaitFor(() => { lock (raised) return raised.Count > 1; });
            // Only changes are reported: 1 to 3 gives (1, 3), 3 to 3 gives none, and 3 to 2 gives
            // (3, 2).
            Assert.Equal(new[] { new[] { 1, 3 }, new[] { 3, 2 } }, raised);
        }

        [Fact]
        public void EachStreamReadsOnlyItsOwnChannel()
        {
            string path = Plug();
            var device = Open(new TripTrackerHidDevice(200), path);
            // Only DataStream is started; ControlStream is read below without a StartReading call.
            device.DataStream.StartReading();

            Emulator.Send(path, 1, Bytes(5));
            Emulator.Send(path, 0, Bytes(3, 100));
            Emulator.Send(path, 3, Bytes(4));
            Emulator.Flush(path);

            byte[] buffer = new byte[10];
            // The 5-byte Data report reads as 2 bytes and then the remaining 3, though 10 were
            // asked for, and the Control and channel 3 reports do not show up on DataStream.
            Assert.Equal(2, device.DataStream.Read(buffer, 0, 2));
            Assert.Equal(3, device.DataStream.Read(buffer, 2, 10));
            Assert.Equal(Bytes(5), buffer.Take(5));
            Assert.Equal(3, device.ControlStream.GetBytesAvailable());
            Assert.Equal(3, device.ControlStream.Read(buffer, 0, 10));
            Assert.Equal(Bytes(3, 100), buffer.Take(3));
            // DebugStream stays empty even though a report was sent on channel 3.
            Assert.False(device.DebugStream.IsDataAvailable);
        }

        [Fact]
        public void RecreatingAStreamEndsAReadBlockedOnTheOldOne()
        {
            string path = Plug();
            var device = Open(new TripTrackerHidDevice(200), path);
            // The stream object is captured first, because DataStream names the new stream once it
            // has been recreated.
            DeviceStreamCompact old = device.DataStream;
            old.StartReading();
            var read = Task.Run(() => old.Read(new byte[10], 0, 10));
            Thread.Sleep(200);

            device.CloseAndRecreateStream(TripTrackerHidDevice.TripTrackerUsbStreamEnum.Data, true);
            // Recreating releases the blocked Read within 5 s, and that Read returns 0 bytes.
            Assert.True(read.Wait(5000));
            Assert.Equal(0, read.Result);
        }

        [Fact]
        public void StreamWriteSplitsInto63ByteReports()
        {
            string path = Plug();
            var device = Open(new TripTrackerHidDevice(200), path);

            device.DataStream.Write(Bytes(100), 0, 100);
            // The first report received is the one Open wrote. The 100 bytes then go out in two
            // reports of 63 and 37 bytes, whose second bytes are compared.
            Assert.Equal(new byte[] { 0x7F, 0x65 }, Emulator.Received(path).Skip(1).Select(r => r[1]));
            Assert.Equal(Bytes(100), Emulator.ReceivedBytes(path, 1));

            // a slice: count bytes from offset
            device.DataStream.Write(Bytes(100), 30, 5);
            // Payload accumulates, so the 5 bytes from offset 30 follow the earlier 100.
            Assert.Equal(Bytes(100).Concat(Bytes(5, 31)), Emulator.ReceivedBytes(path, 1));
        }
    }
}
