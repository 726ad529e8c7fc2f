using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SyncApp;
using SyncApp.Interface;
using SyncApp.Logging;
using Tests.Helpers;
using Xunit;
using StoredSettings = SyncApp.Properties.Settings;

namespace Tests.Bridge
{
    /// <summary>
    /// Each test plugs an emulated TripTracker in and joins it to a DeviceConnectionManager as
    /// MainForm does, against the sync server stand-in. The class stands in for MainForm's
    /// IEnvironmentManager and records what it is told.
    /// </summary>
    [Collection("Device")]
    public class BridgeTests : IEnvironmentManager, ILog, IDisposable, IClassFixture<BridgeTests.UiThread>
    {
        private readonly DeviceEmulator _emu;
        private readonly ConcurrentQueue<string> _told = new ConcurrentQueue<string>();
        private SyncServer _server;
        private DeviceConnectionManager _dcm;
        private string _path;
        private volatile bool _network = true;
        private object[] _saved;
        private readonly UiThread _ui;

        /// <summary>
        /// A UI thread for the class's tests, as MainForm's, with a context of its own (mono's
        /// WindowsFormsSynchronizationContext goes to the first thread that made a control). It
        /// ends with the class, its forms closed: mono's X11 forms are not safe on two UI threads
        /// (its XFilterEvent crashed as a later test's dialog made its input context). It runs a
        /// main form, as without one mono sends the quit to the first UI thread.
        /// </summary>
        public sealed class UiThread : IDisposable
        {
            private readonly Thread _Thread;
            public SynchronizationContext Context;

            public UiThread()
            {
                var ready = new ManualResetEvent(false);
                _Thread = new Thread(() =>
                {
                    var form = new Form { ShowInTaskbar = false };
                    form.CreateControl();
                    SynchronizationContext.SetSynchronizationContext(Context = new UiContext(form));
                    ready.Set();
                    Application.Run(form);
                }) { IsBackground = true };
                _Thread.Start();
                ready.WaitOne();
            }

            public void Dispose()
            {
                Context.Send(state =>
                {
                    foreach (Form form in Application.OpenForms.OfType<Form>().Where(f => !f.InvokeRequired).ToArray())
                        form.Close();
                }, null);
                _Thread.Join();
            }
        }

        private class UiContext : SynchronizationContext
        {
            private readonly Control _Control;

            public UiContext(Control control) { _Control = control; }

            public override void Post(SendOrPostCallback d, object state) { _Control.BeginInvoke(d, state); }

            public override void Send(SendOrPostCallback d, object state) { _Control.Invoke(d, state); }
        }

        public BridgeTests(DeviceEmulator emu, UiThread ui)
        {
            _emu = emu;
            _ui = ui;
        }

        private void Connect(bool tls = false)
        {
            _server = new SyncServer(tls);
            _saved = new object[] { "localhost", _server.Port, tls };
            SwapServerSettings();
            _path = _emu.Plug();
            // Made on a UI thread, as MainForm makes it, so what it posts runs there in order.
            _ui.Context.Send(state => _dcm = new DeviceConnectionManager(_path.ToUpper(), this, this), null);
            _dcm.UsbConnect();
            Assert.True(SyncServer.WaitFor(() => Told("status True True")));
            // The server's greeting asks the device for its version; its answer, and the host's
            // answer to the handshake that follows the reset, end the start.
            Await(0x11);
            Assert.True(SyncServer.WaitFor(() => _emu.Received(_path).Count(r => r[1] == 0) >= 2));
        }

        /// <summary>Puts the _saved values in ServerName/ServerPort/UseSSL and keeps the old ones there.</summary>
        private void SwapServerSettings()
        {
            string[] names = { "ServerName", "ServerPort", "UseSSL" };
            for (int i = 0; i < names.Length; i++)
            {
                object old = StoredSettings.Default[names[i]];
                StoredSettings.Default[names[i]] = _saved[i];
                _saved[i] = old;
            }
            typeof(Settings).TypeInitializer.Invoke(null, null);
        }

        private bool Told(string what)
        {
            return _told.Contains(what);
        }

        /// <summary>Waits for the server to receive a message of the type and returns its body.</summary>
        private byte[] Await(int type, int client = 1, int timeoutMs = 10000)
        {
            SyncServer.Message msg = null;
            Assert.True(SyncServer.WaitFor(() => (msg = _server.Received().FirstOrDefault(m => m.Type == type && m.Client == client)) != null, timeoutMs), "no message " + type);
            _server.Command("clear");
            return msg.Body;
        }

        private byte[] DeviceGot(int channel)
        {
            return _emu.ReceivedBytes(_path, channel);
        }

        private static bool Holds(byte[] data, params byte[] part)
        {
            return Enumerable.Range(0, data.Length - part.Length + 1).Any(i => data.Skip(i).Take(part.Length).SequenceEqual(part));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ConnectResetsTheDeviceAndTalksToTheServer(bool tls)
        {
            Connect(tls);
            Assert.True(Holds(DeviceGot(0), 0x02, 0x55, 0x10, 0x00));
            Assert.True(_dcm.IsServerConnected);
            Assert.Equal(1, _server.Clients);
        }

        [Fact]
        public void DeviceMessagesAndChannelBytesReachTheServer()
        {
            Connect();
            // Two frames and half of a third in one report, the data/reserved/debug channels,
            // then the rest of the third.
            _emu.Send(_path, 0, new byte[] { 2, 0x55, 0x21, 1, 0xA1, 2, 0x55, 0x22, 0, 2, 0x55, 0x23, 3, 0xC1 });
            _emu.Send(_path, 1, new byte[] { 0xD1, 0xD2 });
            _emu.Send(_path, 2, new byte[] { 0xE1 });
            _emu.Send(_path, 3, new byte[] { 0xF9 });
            _emu.Send(_path, 0, new byte[] { 0xC2, 0xC3 });
            SyncServer.WaitFor(() => _server.Received().Count >= 6);
            Assert.Equal(new[] { "21:A1", "22:", "FD:D1D2", "FE:E1", "FF:F9", "23:C1C2C3" },
                _server.Received().Select(m => m.Type.ToString("X2") + ":" + BitConverter.ToString(m.Body).Replace("-", "")));
        }

        [Fact]
        public void ServerMessagesReachTheDevice()
        {
            Connect();
            _server.Send(0x21, 1, 2, 3);
            _server.Send(0xFD, 0xD1);
            _server.Send(0xFE, 0xE1);
            _server.Send(0xFF, 0xF9);
            Assert.True(SyncServer.WaitFor(() => DeviceGot(3).Length > 0));
            Assert.True(Holds(DeviceGot(0), 2, 0x55, 0x21, 3, 1, 2, 3));
            Assert.Equal(new byte[] { 0xD1 }, DeviceGot(1));
            Assert.Equal(new byte[] { 0xE1 }, DeviceGot(2));
            Assert.Equal(new byte[] { 0xF9 }, DeviceGot(3));
        }

        [Fact]
        public void VersionAnswerUpdatesVersionInfo()
        {
            Connect();
            Assert.True(SyncServer.WaitFor(() => Told("version")));
            Assert.Equal(1, _dcm.VersionInfo.FirmwareMajorVersion);
            Assert.Equal(2, _dcm.VersionInfo.FirmwareMinorVersion);
            Assert.NotEqual(Guid.Empty, _dcm.VersionInfo.SerialNumber);
        }

        [Fact]
        public void SyncMessagesAreAnswered()
        {
            AutoUpdate.SetLog(this);
            Connect();
            Action<int, string, string> check = (type, body, reply) =>
            {
                _server.Command(string.Format("send {0} \"{1}\"", type, body));
                Assert.Equal(reply, BitConverter.ToString(Await(type)));
            };
            check(0xF5, "", "00-" + BitConverter.ToString(Encoding.ASCII.GetBytes("WIN" + AutoUpdate.CurrentVersion)));
            check(0xF1, "not a url", "02");
            check(0xF1, "ftp://localhost/x", "02");
            // Mono 6.8 cannot start a URL on Linux (Process.Start fails even with xdg-open), so
            // the failure path runs: the URL is shown for copying and 0x01 answered.
            check(0xF1, "http://localhost/x", "01");
            Form shown = null;
            Assert.True(SyncServer.WaitFor(() => (shown = Application.OpenForms.OfType<PresentURLForm>().FirstOrDefault()) != null));
            shown.Invoke((Action)shown.Close);
            check(0xF2, "", "01");
            check(0xF6, "http://localhost/update", "00");
            Assert.True(SyncServer.WaitFor(() => Told("log Update check")));
            check(0xF4, "", "00");
            Assert.True(SyncServer.WaitFor(() => Told("idle")));
            check(0xF0, "", "02");
        }

        [Fact]
        public void TransferDetailsShowProgressBothWays()
        {
            Connect();
            // Download of 10 bytes on the data stream: 4 + 4 count, a 4 that would pass 10 does
            // not, the last 2 reach 10.
            _server.Command("send SetTransferDetails 01 00 0000000A \"Downloading\"");
            Assert.Equal(new byte[] { 0 }, Await(0xF3));
            // Each chunk waits for the progress before it, as what is shown is read when the UI
            // thread runs it.
            Assert.True(SyncServer.WaitFor(() => Told("progress False 0/10 Downloading")));
            foreach (var chunk in new[] { Tuple.Create(4, "4/10 "), Tuple.Create(4, "8/10 "), Tuple.Create(4, "8/10 "), Tuple.Create(2, "10/10 ") })
            {
                _server.Send(0xFD, new byte[chunk.Item1]);
                Assert.True(SyncServer.WaitFor(() => Told("progress False " + chunk.Item2)));
            }
            Assert.Equal(new[] { "progress False 0/10 Downloading", "progress False 4/10 ", "progress False 8/10 ", "progress False 10/10 " },
                _told.Where(t => t.StartsWith("progress")));
            // Upload of 3 bytes from the device's data channel.
            _server.Command("send SetTransferDetails 01 01 00000003 \"Uploading\"");
            Await(0xF3);
            _emu.Send(_path, 1, new byte[] { 1, 2, 3 });
            Assert.True(SyncServer.WaitFor(() => Told("progress True 3/3 ")));
        }

        [Fact]
        public void FirmwareUpdateWaitsForResetThenReconnects()
        {
            Connect();
            _emu.SendMessage(_path, 19, new byte[0]);
            Await(19);
            // The status window counts the 10 seconds down.
            Assert.True(SyncServer.WaitFor(() => _told.Any(t => t.StartsWith("progress False") && t.EndsWith("/10 GPS Log Book updated. Waiting for reset..."))));
            Assert.True(SyncServer.WaitFor(() => _told.Any(t => t.StartsWith("progress False ") && t.EndsWith("/10 ") && !t.Contains(" 0/"))));
            // After the 10-second wait the server connection is closed and opened again.
            Await(0x11, client: 2, timeoutMs: 15000);
        }

        [Fact]
        public void LossAndReturn()
        {
            Connect();
            int port = _server.Port;
            _server.Dispose();
            Assert.True(SyncServer.WaitFor(() => Told("status True False")));
            _server = new SyncServer(port: port);
            // Retried every 5 seconds.
            Await(0x11);

            _network = false;
            _dcm.NetworkAvailabilityChanged(false);
            Assert.True(SyncServer.WaitFor(() => _server.Clients == 0));
            _network = true;
            _dcm.NetworkAvailabilityChanged(true);
            Await(0x11, client: 2);

            _emu.Unplug(_path);
            _dcm.UsbDisconnect();
            Assert.True(SyncServer.WaitFor(() => _server.Clients == 0));
            Assert.True(Told("status False False"));
            Assert.True(Told("message Connection: GPS Log Book Disconnected."));
        }

        [Fact]
        public void FramingErrorsAndOversizedFramesResetTheConnection()
        {
            Connect();
            // A bad tail byte: the processor gives up and the manager connects again.
            _server.Command("raw 02 21 00 01 AA 04");
            Await(0x11, client: 2);
            // 251 body bytes fit the device's one-byte length; 252 do not, and the failed message
            // resets the server connection.
            _server.Send(0x21, new byte[251]);
            _server.Send(0x22, new byte[252]);
            Await(0x11, client: 3);
            Assert.True(Holds(DeviceGot(0), 2, 0x55, 0x21, 251));
            Assert.False(Holds(DeviceGot(0), 2, 0x55, 0x22));
        }

        #region IEnvironmentManager, ILog

        public void ConnectionStatus(object sender, bool usbConnected, bool serverConnected) { _told.Enqueue(string.Format("status {0} {1}", usbConnected, serverConnected)); }

        public void PostMessage(string title, string message) { _told.Enqueue(string.Format("message {0}: {1}", title, message)); }

        public void UpdateProgressBar(object sender, bool isUpload, int bytesSent, int totalBytes, string displayMessage) { _told.Enqueue(string.Format("progress {0} {1}/{2} {3}", isUpload, bytesSent, totalBytes, displayMessage)); }

        public void NotifyIdle(object sender) { _told.Enqueue("idle"); }

        public void NotifyVersionUpdate(object sender) { _told.Enqueue("version"); }

        public bool IsNetworkAvailable { get { return _network; } }

        public void Log(LogLevel logLevel, string message) { Log(logLevel, message, null); }

        public void Log(LogLevel logLevel, string message, byte[] data)
        {
            if (message.StartsWith("Update check"))
                _told.Enqueue("log Update check");
        }

        #endregion

        public void Dispose()
        {
            if (_dcm != null && _dcm.IsUsbConnected)
            {
                _emu.Unplug(_path);
                _dcm.UsbDisconnect();
            }
            if (_server != null)
                _server.Dispose();
            if (_saved != null)
                SwapServerSettings();
        }
    }
}
