using System.IO;
using System.Linq;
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
            Emulator.Send(path, 1, Bytes(3));
            Emulator.Send(path, 0, Bytes(2, 100));
            Emulator.Send(path, 1, Bytes(1, 200));
            Emulator.Flush(path);

            Channel? head;
            Assert.Equal(3, device.PeekStreamData(out head));
            Assert.Equal(Channel.Data, head);
            Channel channel;
            byte[] buffer = new byte[10];
            Assert.Equal(2, device.Read(out channel, buffer, 0, 2));
            Assert.Equal(1, device.GetBytesAvailable());
            Assert.Equal(1, device.Read(out channel, buffer, 2, 10));
            Assert.Equal(Bytes(3), buffer.Take(3));
            Assert.Equal(Channel.Data, channel);
            Assert.Equal(2, device.Read(out channel, buffer, 0, 10));
            Assert.Equal(Channel.Control, channel);
            Assert.Equal(1, device.Read(out channel, buffer, 0, 10));
            Assert.Equal(new byte[] { 200 }, buffer.Take(1));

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
            Emulator.Send(path, 3, Bytes(4));
            Emulator.Send(path, 2, Bytes(4));
            Emulator.Flush(path);
            Assert.False(device.IsDataAvailable);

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

            device.Write(Channel.Reserved, Bytes(100), 0, 100);
            Assert.Equal(new byte[] { 0xBF, 0xA5 }, Emulator.Received(path).Skip(1).Select(r => r[1]));
            Assert.Equal(Bytes(100), Emulator.ReceivedBytes(path, 2));
        }

        [Fact]
        public void ResetSendsTheResetCommandAndClearsTheQueue()
        {
            string path = Plug();
            var device = Open(new TripTrackerHidDeviceLinear(200, 200), path);
            Emulator.Send(path, 1, Bytes(3));
            WaitFor(() => device.IsDataAvailable);

            device.Reset();
            Assert.Equal(new byte[] { 0x02, 0x55, 0x10, 0x00 }, Emulator.ReceivedBytes(path, 0));
            Assert.False(device.IsDataAvailable);
        }

        [Fact]
        public void WriteFailsWhenTheDeviceTakesNothingOrIsClosed()
        {
            string path = Plug();
            var device = Open(new TripTrackerHidDeviceLinear(200, 200), path);
            Emulator.Stall(path, true);
            var ex = Assert.Throws<IOException>(() => device.Write(Channel.Data, Bytes(3), 0, 3));
            Assert.Equal("Could not write data. Sent 0 packets equating to 0 bytes.", ex.Message);

            device.Close();
            ex = Assert.Throws<IOException>(() => device.Write(Channel.Data, Bytes(3), 0, 3));
            Assert.StartsWith("Underlying stream closed.", ex.Message);
        }
    }
}
