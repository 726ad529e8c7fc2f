using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests.Helpers
{
    /// <summary>
    /// Drives stubs/triptracker.py, the TripTracker devices behind the HID stand-ins. One per test
    /// run (collection "Device"), as every device shows up in HidDevice.GetAllDevicePaths.
    /// Devices are named by the path Plug returns.
    /// </summary>
    public sealed class DeviceEmulator : IDisposable
    {
        private readonly Process _process;

        public DeviceEmulator()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "triptracker.py")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            _process = Process.Start(new ProcessStartInfo("python3", Path.Combine(dir, "stubs", "triptracker.py"))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            if (_process.StandardOutput.ReadLine() != "ok ready")
                throw new InvalidOperationException("Device emulator did not start.");
        }

        /// <summary>Sends one command line and returns the answer after "ok".</summary>
        public string Command(string line)
        {
            lock (_process)
            {
                _process.StandardInput.WriteLine(line);
                _process.StandardInput.Flush();
                string answer = _process.StandardOutput.ReadLine() ?? "err emulator ended";
                if (!answer.StartsWith("ok"))
                    throw new InvalidOperationException(line + ": " + answer);
                return answer.Substring(2).Trim();
            }
        }

        /// <summary>Plugs a device in (a new serial each time) and returns its device path.</summary>
        public string Plug(int vendorId = 0x248d, int productId = 0, int inputLength = 65, int outputLength = 65)
        {
            return Command(string.Format("plug {0} {1:x4} {2:x4} {3} {4}", Guid.NewGuid().ToString("N").Substring(0, 8),
                vendorId, productId, inputLength, outputLength));
        }

        public void Unplug(string path) { Command("unplug " + path); }

        public void Send(string path, int channel, byte[] data) { Command(string.Format("send {0} {1} {2}", path, channel, Hex(data))); }

        public void SendMessage(string path, byte type, byte[] body) { Command(string.Format("msg {0} {1} {2}", path, type, Hex(body))); }

        public void SendHandshake(string path) { Command("rts " + path); }

        public void Stall(string path, bool stalled) { Command("stall " + path + (stalled ? " on" : " off")); }

        /// <summary>
        /// Sends a handshake and waits until the host has answered it (the TripTracker classes do):
        /// the host's read thread has then taken every report sent before.
        /// </summary>
        public void Flush(string path)
        {
            int answers = Received(path).Count(r => r[1] == 0);
            SendHandshake(path);
            if (!System.Threading.SpinWait.SpinUntil(() => Received(path).Count(r => r[1] == 0) > answers, 5000))
                throw new TimeoutException("The host did not answer the handshake.");
        }

        /// <summary>Every output report the device has taken, in order.</summary>
        public List<byte[]> Received(string path)
        {
            return Command("received " + path).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(h => Enumerable.Range(0, h.Length / 2).Select(i => Convert.ToByte(h.Substring(2 * i, 2), 16)).ToArray())
                .ToList();
        }

        /// <summary>The payload bytes the device has taken on one channel.</summary>
        public byte[] ReceivedBytes(string path, int channel)
        {
            return Received(path).Where(r => r[1] >> 6 == channel).SelectMany(r => r.Skip(2).Take(r[1] & 0x3f)).ToArray();
        }

        private static string Hex(byte[] data)
        {
            return BitConverter.ToString(data ?? new byte[0]).Replace("-", "");
        }

        public void Dispose()
        {
            try
            {
                _process.StandardInput.WriteLine("quit");
                _process.StandardInput.Close();
                if (!_process.WaitForExit(5000))
                    _process.Kill();
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    [CollectionDefinition("Device")]
    public class DeviceCollection : ICollectionFixture<DeviceEmulator>
    {
    }
}
