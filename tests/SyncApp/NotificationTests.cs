/*
 * Checks that Notification raises HIDDeviceAdded and then HIDDeviceRemoved with the device's path
 * when the emulator plugs and unplugs a device.
 */
using System.Collections.Concurrent;
using SyncApp;
using Tests.Helpers;
using Xunit;

namespace Tests.App
{
    [Collection("Device")]
    public class NotificationTests
    {
        readonly DeviceEmulator _emulator;

        /// <summary>
        /// xUnit passes in the DeviceEmulator fixture of the "Device" collection.
        /// </summary>
        public NotificationTests(DeviceEmulator emulator)
        {
            _emulator = emulator;
        }

        [Fact]
        public void RaisesAddedAndRemovedAsDevicesComeAndGo()
        {
            // Handlers may run on another thread; the blocking collection hands each event to the
            // test, which waits up to 5 seconds for it.
            var events = new BlockingCollection<string>();
            using (var notification = new Notification())
            {
                notification.HIDDeviceAdded += path => events.Add("added " + path);
                notification.HIDDeviceRemoved += path => events.Add("removed " + path);
                string device = _emulator.Plug();
                string e;
                Assert.True(events.TryTake(out e, 5000));
                Assert.Equal("added " + device, e, ignoreCase: true);
                _emulator.Unplug(device);
                Assert.True(events.TryTake(out e, 5000));
                Assert.Equal("removed " + device, e, ignoreCase: true);
            }
        }
    }
}
