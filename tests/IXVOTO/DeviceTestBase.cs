/*
 * Base class for tests against emulated HID devices. Plug and Open record each device path and
 * device object they hand out, and Dispose cleans up after every test. Dispose first closes every
 * opened device, then unplugs only the recorded paths that the emulator's "list" answer still
 * contains, so a path that a test already unplugged is not unplugged a second time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IXVOTO;
using Tests.Helpers;
using Xunit;

namespace Tests.IXVOTO
{
    /// <summary>Plugs devices in through the emulator; closes and unplugs them after each test.</summary>
    [Collection("Device")]
    public abstract class DeviceTestBase : IDisposable
    {
        protected readonly DeviceEmulator Emulator;
        private readonly List<string> _plugged = new List<string>();
        private readonly List<HidDevice> _opened = new List<HidDevice>();

        protected DeviceTestBase(DeviceEmulator emulator)
        {
            Emulator = emulator;
        }

        protected string Plug(int vendorId = 0x248d, int productId = 0, int inputLength = 65, int outputLength = 65)
        {
            string path = Emulator.Plug(vendorId, productId, inputLength, outputLength);
            _plugged.Add(path);
            return path;
        }

        protected T Open<T>(T device, string path) where T : HidDevice
        {
            // The device is recorded before OpenDevice is asserted, so Dispose still closes it
            // when the open fails.
            _opened.Add(device);
            Assert.True(device.OpenDevice(path));
            return device;
        }

        /// <summary>A handshake, then for each count that many bytes on the channel and a handshake.</summary>
        protected void SendBetweenHandshakes(string path, int channel, params int[] counts)
        {
            // Each Flush returns only after the host has answered a handshake, so the host has
            // read every batch before the next one is sent. This needs a device class that answers
            // handshakes.
            Emulator.Flush(path);
            foreach (int count in counts)
            {
                Emulator.Send(path, channel, Bytes(count));
                Emulator.Flush(path);
            }
        }

        protected static void WaitFor(Func<bool> condition)
        {
            Assert.True(SpinWait.SpinUntil(condition, 5000));
        }

        protected static byte[] Bytes(int count, int seed = 1)
        {
            // The values count up from seed and wrap through the byte cast: Bytes(3) gives 1, 2,
            // 3, and Bytes(7, 64) gives 64 to 70.
            return Enumerable.Range(seed, count).Select(i => (byte)i).ToArray();
        }

        public void Dispose()
        {
            foreach (HidDevice device in _opened)
                device.Close();
            // The comparison ignores case because both strings are lower-cased first.
            foreach (string path in _plugged)
                if (Emulator.Command("list").ToLower().Contains(path.ToLower()))
                    Emulator.Unplug(path);
        }
    }
}
