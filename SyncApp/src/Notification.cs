using System;
using System.Collections.Generic;
using System.Threading;
using IXVOTO;

namespace SyncApp
{
    /// <summary>
    /// Raises HIDDeviceAdded and HIDDeviceRemoved as HID device paths come and go, by comparing
    /// HidDevice.GetAllDevicePaths every half second with the paths seen before (Windows'
    /// device-change message never reaches a Mono window). Devices present when it starts are not
    /// reported. The events are raised on the creating thread's SynchronizationContext, if it
    /// has one.
    /// </summary>
    internal class Notification : IDisposable
    {
        private const int POLL_INTERVAL = 500;

        public delegate void NameDelegate(string devicePath);
        public event NameDelegate HIDDeviceAdded;
        public event NameDelegate HIDDeviceRemoved;

        private SynchronizationContext _SyncContext;
        private ManualResetEvent _Stop = new ManualResetEvent(false);
        private HashSet<string> _Paths;

        public Notification()
        {
            _SyncContext = SynchronizationContext.Current;
            _Paths = GetPaths();
            Thread thread = new Thread(Poll);
            thread.IsBackground = true;
            thread.Name = "HIDNotification";
            thread.Start();
        }

        private static HashSet<string> GetPaths()
        {
            return new HashSet<string>(HidDevice.GetAllDevicePaths() ?? new string[0], StringComparer.OrdinalIgnoreCase);
        }

        private void Poll()
        {
            while (!_Stop.WaitOne(POLL_INTERVAL))
            {
                HashSet<string> paths;
                try
                {
                    paths = GetPaths();
                }
                catch
                {
                    continue;
                }
                foreach (string path in _Paths)
                    if (!paths.Contains(path))
                        Raise(HIDDeviceRemoved, path);
                foreach (string path in paths)
                    if (!_Paths.Contains(path))
                        Raise(HIDDeviceAdded, path);
                _Paths = paths;
            }
        }

        private void Raise(NameDelegate handler, string devicePath)
        {
            SendOrPostCallback call = state =>
            {
                if (handler != null && !_Stop.WaitOne(0))
                    handler(devicePath);
            };
            if (_SyncContext != null)
                _SyncContext.Post(call, null);
            else
                call(null);
        }

        public void Dispose()
        {
            _Stop.Set();
        }
    }
}
