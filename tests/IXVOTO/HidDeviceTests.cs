/*
 * Tests HidDevice and the TripTracker classes against devices emulated through DeviceTestBase.
 * They cover listing and filtering device paths by vendor and product ID, and opening a device
 * with report lengths taken from it. They also cover the read thread, and output report writes
 * under timeouts, two threads, Close and unplugging. The last tests cover the report-length and
 * payload checks in the stream classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using IXVOTO;
using Tests.Helpers;
using Xunit;

namespace Tests.IXVOTO
{
    public class HidDeviceTests : DeviceTestBase
    {
        public HidDeviceTests(DeviceEmulator emulator) : base(emulator) { }

        [Fact]
        public void ListingKeepsOnlyDevicesWhoseAttributesMatch()
        {
            string tripTracker = Plug();
            string other = Plug(0x046d, 0xc077);

            // The listing may also hold devices from other tests, so the test checks only that
            // both plugged paths are in it.
            Assert.Subset(new HashSet<string>(HidDevice.GetAllDevicePaths()), new HashSet<string> { tripTracker, other });
            // The vendor 0x248d, product 0 filter and both TripTracker classes must list the
            // TripTracker device and leave out the device with other IDs.
            foreach (string[] paths in new[] { HidDevice.GetDevicePaths(0x248d, 0), TripTrackerHidDevice.GetDevicePaths(), TripTrackerHidDeviceLinear.GetDevicePaths() })
            {
                Assert.Contains(tripTracker, paths);
                Assert.DoesNotContain(other, paths);
            }
            Assert.Contains(other, HidDevice.GetDevicePaths(0x046d, 0xc077));

            Emulator.Unplug(tripTracker);
            Assert.DoesNotContain(tripTracker, HidDevice.GetAllDevicePaths());
        }

        [Fact]
        public void IsTripTrackerDevicePath()
        {
            string path = Plug(), other = Plug(0x046d, 0xc077);

            Assert.True(TripTrackerHidDevice.IsTripTrackerDevicePath(path));
            Assert.True(TripTrackerHidDevice.IsTripTrackerDevicePath(path.ToUpper()));
            Assert.False(TripTrackerHidDevice.IsTripTrackerDevicePath(other));
            // A null path gives false rather than an exception.
            Assert.False(TripTrackerHidDevice.IsTripTrackerDevicePath(null));
            // MainForm upper-cases the path before DeviceConnectionManager gets it.
            Assert.True(TripTrackerHidDeviceLinear.IsTripTrackerDevicePath(path.ToUpper()));
            Assert.False(TripTrackerHidDeviceLinear.IsTripTrackerDevicePath(other.ToUpper()));
        }

        [Fact]
        public void OpenDeviceTakesReportLengthsFromCapabilitiesAndFailsOnMissingDevice()
        {
            // Lengths 33 and 9 differ from the default 65, so matching them shows they come from
            // the device's capabilities.
            string path = Plug(inputLength: 33, outputLength: 9);
            HidDevice device = Open(new HidDevice(), path);
            Assert.True(device.IsDeviceConnected);
            Assert.Equal(33, device.InputReportLength);
            Assert.Equal(9, device.OutputReportLength);

            Emulator.Unplug(path);
            // Opening an unplugged path, or a null path, returns false instead of throwing.
            Assert.False(new HidDevice().OpenDevice(path));
            Assert.False(new HidDevice().OpenDevice(null));
        }

        [Fact]
        public void ReadThreadRaisesEachReportThenNullWhenPulledOut()
        {
            string path = Plug();
            HidDevice device = Open(new HidDevice(), path);
            var reports = new List<byte[]>();
            device.DataReceived += data => { lock (reports) reports.Add(data); };
            device.StartReadingInputReports(200);

            // The 70 bytes on channel 1 arrive as two 65-byte reports. Byte 0 is 0, byte 1 holds
            // the channel in its top two bits and the payload length in its low six, and the
            // payload follows. This gives 0x40|63 with bytes 1 to 63, then 0x40|7 with bytes 64 to
            // 70.
            Emulator.Send(path, 1, Bytes(70));
            WaitFor(() => { lock (reports) return reports.Count == 2; });
            Assert.All(reports, r => Assert.Equal(65, r.Length));
            Assert.Equal(new byte[] { 0, 0x40 | 63 }.Concat(Bytes(63)), reports[0]);
            // Only the first 9 bytes are compared, because the rest of the report is not part of
            // the payload.
            Assert.Equal(new byte[] { 0, 0x40 | 7 }.Concat(Bytes(7, 64)), reports[1].Take(9));

            Emulator.Unplug(path);
            WaitFor(() => { lock (reports) return reports.Count == 3; });
            // Pulling the device out raises one last DataReceived with null.
            Assert.Null(reports[2]);
            // The read thread closes the device after raising null.
            WaitFor(() => !device.IsDeviceConnected);
        }

        [Fact]
        public void WriteOutputReportSendsOneWholeReport()
        {
            string path = Plug();
            HidDevice device = Open(new HidDevice(), path);
            // Byte 1 is 0x43, which means channel 1 with a 3-byte payload, padded out to the full
            // 65-byte report.
            byte[] report = new byte[] { 0, 0x43, 1, 2, 3 }.Concat(new byte[60]).ToArray();

            Assert.True(device.WriteOutputReport(report, 1000));
            // A 64-byte array, one short of the report length, is refused, and the emulator shows
            // only the first report arrived.
            Assert.False(device.WriteOutputReport(new byte[64], 1000));
            Assert.Equal(new[] { report }, Emulator.Received(path));

            device.Close();
            Assert.False(device.WriteOutputReport(report, 1000));
        }

        [Fact]
        public void WritesFromTwoThreadsAllComplete()
        {
            // As the read thread answers a handshake while the pump writes a message.
            string path = Plug();
            HidDevice device = Open(new HidDevice(), path);
            int failed = 0;
            // Two threads make 50 writes each, so the device must take exactly 100 reports.
            var writers = Enumerable.Range(0, 2).Select(i => new Thread(() =>
            {
                for (int j = 0; j < 50; j++)
                    if (!device.WriteOutputReport(new byte[65], 1000))
                        Interlocked.Increment(ref failed);
            })).ToList();
            writers.ForEach(t => t.Start());
            writers.ForEach(t => t.Join());
            Assert.Equal(0, failed);
            Assert.Equal(100, Emulator.Received(path).Count);
        }

        [Fact]
        public void WriteTimesOutWhenTheDeviceTakesNothing()
        {
            string path = Plug();
            HidDevice device = Open(new HidDevice(), path);
            // While stalled, the device takes no reports, so writes can only time out.
            Emulator.Stall(path, true);

            Assert.False(device.WriteOutputReport(new byte[65], 200));
            var ex = Assert.Throws<IOException>(() => new DeviceStreamCompact(device, 1, 200, 200, false).Write(Bytes(70), 0, 70));
            Assert.Equal("Could not write data. Sent 0 packets equating to 0 bytes.", ex.Message);

            Emulator.Stall(path, false);
            // The single received report shows that the timed-out writes were not delivered later.
            Assert.True(device.WriteOutputReport(new byte[65], 200));
            Assert.Single(Emulator.Received(path));
        }

        [Fact]
        public void CloseEndsAWritePendingOnAnotherThread()
        {
            string path = Plug();
            HidDevice device = Open(new HidDevice(), path);
            Emulator.Stall(path, true);
            var writer = new Thread(() => { try { device.WriteOutputReport(new byte[65], 5000); } catch (Exception) { } });
            writer.Start();
            // The sleep gives the writer time to get its write pending before Close.
            Thread.Sleep(300);

            // Close frees the write's OVERLAPPED, so the write must be over by then, not
            // completed later (here when the device is pulled out after the test).
            device.Close();
            Assert.True(writer.Join(1000));
        }

        [Fact]
        public void WriteOnPulledDeviceThrowsHIDException()
        {
            string path = Plug();
            HidDevice device = Open(new HidDevice(), path);
            Emulator.Unplug(path);

            // The unplug may be noticed only later, so the test polls until a write throws
            // HIDException.
            WaitFor(() => { try { device.WriteOutputReport(new byte[65], 200); return false; } catch (HIDException) { return true; } });
        }

        /// <summary>
        /// Report lengths of 66 and 2 fall outside the 65-byte protocol, so the constructor throws
        /// ArgumentException.
        /// </summary>
        [Theory]
        [InlineData(66, 65)]
        [InlineData(65, 66)]
        [InlineData(2, 65)]
        public void StreamsRefuseReportLengthsOutsideTheProtocol(int inputLength, int outputLength)
        {
            HidDevice device = Open(new HidDevice(), Plug(inputLength: inputLength, outputLength: outputLength));
            Assert.Throws<ArgumentException>(() => new DeviceStreamCompact(device, 0));
        }

        [Fact]
        public void LinearWriteRefusesPayloadsAboveSixBits()
        {
            var device = Open(new TripTrackerHidDeviceLinear(200, 200), Plug(inputLength: 65, outputLength: 66));
            // With 66-byte output reports, a report could hold 64 payload bytes, one more than the
            // six-bit length field can count, so even a 3-byte write throws.
            var ex = Assert.Throws<Exception>(() => device.Write(TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.Data, Bytes(3), 0, 3));
            Assert.Equal("Data payload exceeds maximum[63].", ex.Message);
        }
    }
}
