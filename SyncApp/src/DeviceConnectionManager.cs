/*
 * Bridges a USB HID device and a terminal server by relaying messages in both directions through
 * one shared queue. A background pump thread runs a state machine that waits for the device, then
 * the network, then opens the server connection. While connected, it drains the queue, sending
 * ToServer entries to the server and writing ToDevice entries to the device. A device reader
 * thread feeds the queue from device reads, and server event callbacks feed it from server
 * messages, answering sync-range types (high nibble 0xF) locally. PnP, network and server
 * notifications wake the pump through an AutoResetEvent or by pulsing the queue's monitor, and UI
 * updates go out through the captured SynchronizationContext.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;
using SyncApp.Logging;
using System.Diagnostics;
using SyncApp.MessageProcessing;
using IXVOTO;
using SyncApp.MessageProcessing.SyncMessage;
using SyncApp.Interface;
using System.Windows.Forms;
using System.Runtime.Remoting.Messaging;
using TripTrackerUsbStreamEnum = IXVOTO.TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum;

namespace SyncApp
{
    /// <summary>
    /// Owns one device path, one server connection and the two worker threads, and is driven from
    /// outside by UsbConnect, UsbDisconnect and NetworkAvailabilityChanged.
    /// </summary>
    internal class DeviceConnectionManager
    {
        #region Definitions

        private class DeviceStreamBuffer
        {
            public SyncMessageEnum StreamType { get; set; }

            public Byte[] Buffer { get; set; }

            public Stream Stream { get; set; }
        }

        /// <summary>
        /// Progress state for one transfer. The server's SetTransferDetails request and the
        /// firmware reset wait replace it, and the pump thread adds to BytesTransferred as data on
        /// the matching stream and direction passes through.
        /// </summary>
        private class TransferDetail
        {
            public TripTrackerUsbStreamEnum Stream { get; set; }

            public int ExpectedSize { get; set; }

            public int BytesTransferred { get; set; }

            public bool IsUpload { get; set; }
        }

        /// <summary>
        /// Every value has 0xF in its high nibble, which is what the (type &amp; 0xF0) == 0xF0
        /// tests throughout the class rely on to tell sync messages from plain device messages.
        /// </summary>
        private enum SyncMessageEnum : byte
        {
            DeviceData = 0xFD,
            ReservedData = 0xFE,
            DebugData = 0xFF,
            OpenUrl = 0xF1,
            EnableDisableStream = 0xF2,
            SetTransferDetails = 0xF3,
            NotifyIdleState = 0xF4,
            SyncAppVersion = 0xF5,
            SyncAppUpdate = 0xF6,
        }

        /// <summary>
        /// The zero value Disconnected is the initial state of _state, so the pump's first pass
        /// signals _DisconnectEventWaitHandle and moves to WaitingForHIDDevice.
        /// </summary>
        private enum DeviceConnectionStateEnum
        {
            Disconnected,
            Disconnecting,
            ConnectingToServer,
            DisconnectingServer,
            RetryingServerConnection,
            WaitingForNetwork,
            WaitingForHIDDevice,
            Connected,
            WaitingForReset
        }

        #endregion

        #region Fields

        /// <summary>
        /// Milliseconds. Used both as the pause between failed server connects and as the longest
        /// wait on an empty queue before the Connected state rechecks its links.
        /// </summary>
        private const int SERVER_RECONNECT_TIMEOUT = 5000;

        private VersionDataMessage _VersionInfo = new VersionDataMessage();

        // MessageQueue
        private AutoResetEvent _MessageEventWaitHandle;
        /// <summary>
        /// Set by the pump each time it passes through the Disconnected state.
        /// </summary>
        private AutoResetEvent _DisconnectEventWaitHandle;
        /// <summary>
        /// Holds messages for both directions in arrival order, and also serves as the monitor
        /// object that PostMessage and the disconnect notifications pulse to wake the pump.
        /// </summary>
        private Queue<MessageDetail> _MessageQueue = new Queue<MessageDetail>();
        private TransferDetail _TransferDetail;

        private string _DevicePath;
        /// <summary>
        /// Counts ToDevice and ToServer messages handed to the pump; these two fields are only
        /// incremented.
        /// </summary>
        private int _iDeviceMessageCount;
        private int _iServerMessageCount;
        /// <summary>
        /// Volatile because the pump thread writes it while the PnP, network and server callback
        /// threads read it to decide whether to wake the pump.
        /// </summary>
        private volatile DeviceConnectionStateEnum _state;
        private ServerConnection _serverConn;
        private TripTrackerHidDeviceLinear _device;
        private IEnvironmentManager _environment;
        private ILog _log;
        /// <summary>
        /// Seconds to wait after a message of type 19 before the server link is torn down and
        /// rebuilt; it is also the progress bar's full scale during that wait.
        /// </summary>
        private const int DEVICE_FIRMWARE_UPDATE_WAIT_TIMER = 10;
        /// <summary>
        /// Set when a message of type 19 is sent and cleared after each successful server connect;
        /// WaitingForReset measures elapsed time from it.
        /// </summary>
        private DateTime? _lastFirmwareUpdate;

        // Threads
        private Thread _MessagePumpThread;
        private Thread _DeviceReadThread;

        // Synchronizing with UI
        private SynchronizationContext _SyncContext;
        /// <summary>
        /// Last status pair reported to the environment. It is read and written only inside lambdas
        /// run on _SyncContext, so changes are reported once per transition.
        /// </summary>
        private bool _lastConnectionStatusUSB;
        private bool _lastConnectionStatusServer;

        #endregion

        #region Constructor (Main thread)

        /// <summary>
        /// Construction starts the pump thread at once. No device is opened here, so the pump stays
        /// in WaitingForHIDDevice until UsbConnect succeeds.
        /// </summary>
        public DeviceConnectionManager(string devicePath, IEnvironmentManager environment, ILog log)
        {
            _environment = environment;
            _DevicePath = devicePath;

            // Captured on the constructing thread so that later Post and Send calls run on it;
            // with no current context, the base SynchronizationContext posts to the thread pool
            // instead.
            _SyncContext = SynchronizationContext.Current;

            if (_SyncContext == null)
            {
                _SyncContext = new SynchronizationContext();
            }

            // The handlers below can fire on the connection's own threads; they only enqueue work
            // or pulse the queue, leaving state changes to the pump.
            _serverConn = new ServerConnection(Settings.TerminalServerHost, Settings.TerminalServerPort, Settings.UseSSL, log);
            _serverConn.ConnectionStatusChanged += new ServerConnection.ConnectionStatusChangedHandler(ServerConn_ConnectionStatusChanged);
            _serverConn.ExceptionOccured += new ServerConnection.ExceptionOccuredHandler(ServerConn_ExceptionOccured);
            _serverConn.MessageReceived += new ServerConnection.MessageReceivedHandler(ServerConn_MessageReceived);

            _log = log;

            _MessageEventWaitHandle = new AutoResetEvent(false);
            _DisconnectEventWaitHandle = new AutoResetEvent(false);

            // Background thread, so it does not keep the process alive; the loop never exits on
            // its own.
            _MessagePumpThread = new Thread(MessagePump);
            _MessagePumpThread.IsBackground = true;
            _MessagePumpThread.Name = "DeviceConnMessagePump";
            _MessagePumpThread.Start();
        }

        #endregion

        #region Message Pump (MessagePumpThread)

        /// <summary>
        /// States that end with continue are re-evaluated at once, while states that break fall
        /// through to the blocking WaitOne at the bottom. Because the event is auto-reset, a Set
        /// that arrives before the pump reaches WaitOne is kept and lets exactly one wait pass.
        /// </summary>
        private void MessagePump()
        {
            while (true)
            {
                LogFormat(LogLevel.Verbose, "MessagePump: {0:HH:mm:ss.fff} - {1}", DateTime.Now, _state);

                if ((_SyncContext != null) && (_environment != null))
                {
                    // Post is asynchronous, so the comparison runs later on the UI context and
                    // reads the properties at that time, not when this iteration ran.
                    _SyncContext.Post(state =>
                        {
                            if ((_lastConnectionStatusServer != IsServerConnected) || (_lastConnectionStatusUSB != IsUsbConnected))
                            {
                                // Read once: a status changing between report and record was never reported.
                                _lastConnectionStatusServer = IsServerConnected;
                                _lastConnectionStatusUSB = IsUsbConnected;
                                _environment.ConnectionStatus(this, _lastConnectionStatusUSB, _lastConnectionStatusServer);
                            }
                        }
                        , null);
                }

                switch (_state)
                {
                    case DeviceConnectionStateEnum.Disconnected:
                        _DisconnectEventWaitHandle.Set();  //notify that disconnect has processed.
                        // From here the pump blocks until UsbConnect opens the device and sets the
                        // event.
                        _state = DeviceConnectionStateEnum.WaitingForHIDDevice;
                        continue;

                    case DeviceConnectionStateEnum.WaitingForHIDDevice:
                        //nothing hids connected, just wait.
                        if (IsUsbConnected)
                        {
                            _state = DeviceConnectionStateEnum.WaitingForNetwork;
                            continue;
                        }
                        break;

                    // With the device present but no network, the pump blocks until
                    // NetworkAvailabilityChanged(true) sets the event, which it only does while
                    // the state is WaitingForNetwork.
                    case DeviceConnectionStateEnum.WaitingForNetwork:
                        if (!IsUsbConnected)
                        {
                            _state = DeviceConnectionStateEnum.Disconnecting; //hid pulved while we are waiting for network
                            continue;
                        }
                        else if (_environment.IsNetworkAvailable)
                        {
                            _state = DeviceConnectionStateEnum.ConnectingToServer;
                            continue;
                        }
                        break;

                    case DeviceConnectionStateEnum.ConnectingToServer:

                        // Losing either the network or the device sends the pump back through
                        // WaitingForNetwork, which routes a missing device on to Disconnecting.
                        if (!(_environment.IsNetworkAvailable && IsUsbConnected))
                        {
                            _state = DeviceConnectionStateEnum.WaitingForNetwork;
                        }
                        else
                        {
                            //try and connect to server.
                            try
                            {
                                // On success, stale device-to-server messages are dropped before
                                // the readers restart, so the server only sees data from after the
                                // device reset in SetupDeviceReaders. Queued ToDevice messages are
                                // kept and are sent once Connected starts draining.
                                if (_serverConn.OpenSynchronously())
                                {
                                    ClearToServerMessagesFromQueue();
                                    SetupDeviceReaders();
                                    _state = DeviceConnectionStateEnum.Connected;

                                    _lastFirmwareUpdate = null;
                                }
                                else
                                {
                                    // Example: a refused connect moves here, sleeps 5000 ms, and
                                    // returns to ConnectingToServer, giving one attempt every five
                                    // seconds plus the time the attempt itself takes.
                                    _state = DeviceConnectionStateEnum.RetryingServerConnection;
                                }
                            }
                            catch (Exception ex)
                            {
                                //check error
                               LogFormat(LogLevel.Error, "MessagePumpError State={0}: {1}", _state, ex.Message);
                                // An exception, unlike a plain failed open, closes the connection
                                // first through DisconnectingServer, which then returns to
                                // ConnectingToServer.
                                _state = DeviceConnectionStateEnum.DisconnectingServer;
                            }
                        }
                        continue;

                    case DeviceConnectionStateEnum.RetryingServerConnection:
                        Thread.Sleep(SERVER_RECONNECT_TIMEOUT);
                        _state = DeviceConnectionStateEnum.ConnectingToServer;
                        continue;

                    // Teardown order is reset the device while it is still present, stop the
                    // reader so it stops queuing, drop every queued message, then close the server
                    // in a finally so the close runs even when the steps before it throw.
                    case DeviceConnectionStateEnum.DisconnectingServer:

                        try
                        {
                            try
                            {
                                //clean up server level
                                //send reset message.
                                if (IsUsbConnected)
                                {
                                    SendDeviceResetMessage();
                                }
                                StopDeviceReaders();
                                ClearMessageQueue();
                            }
                            catch (Exception ex)
                            {
                                //check error
                                LogFormat(LogLevel.Error, "MessagePumpError State={0}: {1}", _state, ex.Message);
                            }
                        }
                        finally
                        {
                            _serverConn.Close();
                        }
                        // Going back to ConnectingToServer rather than waiting lets that state
                        // decide: reconnect if both links are still up, otherwise fall back to
                        // WaitingForNetwork.
                        _state = DeviceConnectionStateEnum.ConnectingToServer;
                        continue;

                    case DeviceConnectionStateEnum.Disconnecting:
                        _state = DeviceConnectionStateEnum.Disconnected;
                        continue;

                    case DeviceConnectionStateEnum.Connected:
                        //check if we need to disconnect.
                        if (!(_environment.IsNetworkAvailable && IsServerConnected && IsUsbConnected))
                        {
                            _state = DeviceConnectionStateEnum.DisconnectingServer;
                            continue;
                        }

                        //connected and message pump may peek,dispatch and dequeue.
                        lock (_MessageQueue)
                        {
                            bool timedOut = false;

                            if (_MessageQueue.Count == 0)
                            {
                                timedOut = !Monitor.Wait(_MessageQueue, SERVER_RECONNECT_TIMEOUT);
                            }

                            // A timeout or an empty wake goes back to the loop top, which re-posts
                            // the status check and re-tests the links before waiting again.
                            if (timedOut || (_MessageQueue.Count == 0))
                            {
                                continue;
                            }

                            //typical connection error. Try to reconnect.
                            if (!(IsServerConnected && IsUsbConnected))
                            {
                                _state = DeviceConnectionStateEnum.DisconnectingServer;
                                continue;
                            }
                            
                            // Peek, not Dequeue: the lock is held from here to the Dequeue, and
                            // PostMessage only adds at the tail, so the head is still this message
                            // when it is removed after a successful send.
                            MessageDetail msg = _MessageQueue.Peek();
                            //handle message request
                            try
                            {
                                switch (msg.Direction)
                                {
                                    case MessageDetail.MessageDirection.ToServer:

                                        _iDeviceMessageCount++;

                                        //get VersionInfo
                                        if (msg.MessageType == 17)
                                        {
                                            GetVersionInformation(msg);
                                        }

                                        //update progress bar if it is a stream data message
                                        //We do not acknowledge when it is acknowledged at this stage. 
                                        //We depend on accurate recording of expected size and then number of received to update the UI
                                        if (((msg.MessageType & 0xF0) == 0xF0) &&
                                            (msg.MessageType != (byte)SyncMessageEnum.SetTransferDetails) &&
                                            (msg.MessageType != (byte)SyncMessageEnum.OpenUrl) &&
                                            (msg.MessageType != (byte)SyncMessageEnum.NotifyIdleState)
                                            )
                                        {
                                            TripTrackerUsbStreamEnum stream = GetTripTrackerStreamEnum((SyncMessageEnum)msg.MessageType);
                                            if (stream != TripTrackerUsbStreamEnum.NotAStream)
                                            {
                                                UpdateTransferDetails(stream, (msg.Body == null) ? 0 : msg.Body.Length, true, null);
                                            }
                                        }

                                        _serverConn.SendMessage(msg.MessageType, msg.Body);

                                        //need to wait for a reboot after firmware update
                                        if (msg.MessageType == 19)
                                        {
                                            // ExpectedSize here is seconds, not bytes, because the
                                            // progress bar counts down the reset wait. Stream
                                            // NotAStream and IsUpload false must match the call
                                            // below and the one in WaitingForReset for
                                            // UpdateTransferDetails to accept them.
                                            _TransferDetail = new TransferDetail()
                                            {
                                                BytesTransferred = 0,
                                                ExpectedSize = DEVICE_FIRMWARE_UPDATE_WAIT_TIMER,
                                                IsUpload = false,
                                                Stream = TripTrackerUsbStreamEnum.NotAStream
                                            };

                                            // Length 0 adds nothing but matches the detail built
                                            // just above, so the UI shows 0 of 10 with the waiting
                                            // text.
                                            UpdateTransferDetails(TripTrackerUsbStreamEnum.NotAStream, 0, false, "GPS Log Book updated. Waiting for reset...");
                                            //the server will acknowledge and then machine will disconnect.
                                            //The app will then update the firmware on the load and reset it again.
                                            _state = DeviceConnectionStateEnum.WaitingForReset;
                                            // From here WaitingForReset takes over, and the queue
                                            // is not drained until the teardown and reconnect that
                                            // follow.
                                            _lastFirmwareUpdate = DateTime.Now;
                                        }
                                        break;

                                    case MessageDetail.MessageDirection.ToDevice:

                                        _iServerMessageCount++;

                                        // Sync-range types bound for the device are raw stream
                                        // data, written unframed to the stream the type maps to.
                                        if ((msg.MessageType & 0xF0) == 0xF0)
                                        {
                                            //send to right streamSend message to device
                                            TripTrackerUsbStreamEnum stream = GetTripTrackerStreamEnum((SyncMessageEnum)msg.MessageType);
                                            // Control carries framed messages and NotAStream has
                                            // no stream, so raw data for either is rejected. The
                                            // throw leaves the message queued and resets the
                                            // server connection.
                                            if ((stream == TripTrackerUsbStreamEnum.Control) || (stream == TripTrackerUsbStreamEnum.NotAStream))
                                            {
                                                throw new Exception("Invalid stream.");
                                            }

                                            _device.Write(stream, msg.Body, 0, msg.Body.Length);
                                            // Counted as a download (isUpload false) against the
                                            // same stream, so it only advances a detail the server
                                            // set up in the ToDevice direction.
                                            UpdateTransferDetails(stream, (msg.Body == null) ? 0 : msg.Body.Length, false, null);
                                        }
                                        else
                                        {
                                            // Types below 0xF0 are wrapped in a serial frame and
                                            // written to the Control stream.
                                            SendDeviceMessage(msg.MessageType, msg.Body);
                                        }
                                        break;

                                    default:
                                        throw new Exception("Invalid Message direction!");
                                }
                                // Reached only when the send did not throw; on a throw the message
                                // stays at the head until DisconnectingServer clears the queue.
                                _MessageQueue.Dequeue(); //processed ok. 
                            }
                            catch (Exception ex)
                            {
                                Log(LogLevel.Error, string.Format("MessagePumpError State={0}: {1}", _state, ex.Message));
                                _state = DeviceConnectionStateEnum.DisconnectingServer;
                            }
                        }
                        continue;

                    // Polls about twice a second without checking the network or the server, then
                    // tears down after ten seconds so the device is reset and the server link
                    // rebuilt.
                    case DeviceConnectionStateEnum.WaitingForReset:

                        if (_lastFirmwareUpdate == null)
                        {
                            _state = DeviceConnectionStateEnum.DisconnectingServer;
                            continue;
                        }

                        TimeSpan ts = DateTime.Now - _lastFirmwareUpdate.Value;
                        // Example: at 10.1 s elapsed the state moves to DisconnectingServer, whose
                        // reset and reconnect follow the device's own reboot.
                        if (ts.TotalSeconds >= DEVICE_FIRMWARE_UPDATE_WAIT_TIMER)
                        {
                            _state = DeviceConnectionStateEnum.DisconnectingServer;
                            continue;
                        }
                        else if (_TransferDetail.BytesTransferred < (DateTime.Now - _lastFirmwareUpdate.Value).TotalSeconds)
                        {
                            UpdateTransferDetails(TripTrackerUsbStreamEnum.NotAStream, 1, false, "");
                        }
                        
                        Thread.Sleep(490);
                        continue;

                    default:
                        //invalid state;
                        break;
                }

                // Reached by WaitingForHIDDevice, by WaitingForNetwork without network, and by any
                // unknown state. It is released by UsbConnect, UsbDisconnect or
                // NetworkAvailabilityChanged(true).
                _MessageEventWaitHandle.WaitOne(); //wait for state to change. can block.
                
            } //end while
        }

        /// <summary>
        /// Parse errors are swallowed so that bad version data never stops the message from being
        /// forwarded; only a successful parse notifies the UI.
        /// </summary>
        private void GetVersionInformation(MessageDetail msg)
        {
            if ((msg.Body != null) && (msg.Body.Length == 23))
            {
                try
                {
                    _VersionInfo.FromBuffer(msg.Body, 0);
                    UpdateVersionInfo();
                }
                catch 
                { 
                }
            }
        }

        /// <summary>
        /// Frames the message with CreateMessage and writes it whole to the Control stream, the
        /// only stream that carries framed messages.
        /// </summary>
        private void SendDeviceMessage(byte messageType, byte[] body)
        {
            byte[] buffer = CreateMessage(messageType, body);
            _device.Write(TripTrackerUsbStreamEnum.Control, buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Frame layout is start byte 0x02, 'U', type, body length, body. Example: type 0x20 with
        /// body AA BB gives 02 55 20 02 AA BB, six bytes; a null body gives a four-byte frame.
        /// </summary>
        private byte[] CreateMessage(byte messageType, byte[] messageBody)
        {
            if (messageBody == null)
            {
                messageBody = new byte[0];
            }

            const byte SERIAL_MESSSGE_TYPE = (byte)'U';
            const byte SERIAL_START_BYTE = 0x02;

            // The length must fit in the one-byte header field, and 251 keeps the whole frame at
            // most 255 bytes; a longer body throws before anything is written.
            if (messageBody.Length > 251)
            {
                throw new Exception(string.Format("Messagebody for message[0x{0:X2}] to large.", messageType));
            }

            byte messageLength = (byte)messageBody.Length;
            byte[] buffer = new byte[4 + messageLength];

            buffer[0] = SERIAL_START_BYTE;
            buffer[1] = SERIAL_MESSSGE_TYPE;
            buffer[2] = messageType;
            buffer[3] = messageLength;

            if (messageLength > 0)
            {
                Array.Copy(messageBody, 0, buffer, 4, messageLength);
            }

            return buffer;
        }

        private void SendDeviceResetMessage()
        {
            _device.Reset();
        }

        /// <summary>
        /// Rebuilds the queue in order without the ToServer entries. Example: S1, D1, S2, D2
        /// becomes D1, D2, and the log reports 2 discarded; an empty queue is left alone and
        /// nothing is logged.
        /// </summary>
        private void ClearToServerMessagesFromQueue()
        {
            lock (_MessageQueue)
            {
                if (_MessageQueue.Count > 0)
                {
                    Queue<MessageDetail> buffer = new Queue<MessageDetail>(_MessageQueue.Count);  //copy buffer
                    int removed = 0;
                    while (_MessageQueue.Count > 0)
                    {
                        MessageDetail msg = _MessageQueue.Dequeue();
                        if (msg.Direction != MessageDetail.MessageDirection.ToServer)
                        {
                            buffer.Enqueue(msg);
                        }
                        else
                        {
                            removed++;
                        }
                    }

                    while (buffer.Count > 0)
                    {
                        _MessageQueue.Enqueue(buffer.Dequeue());
                    }

                    LogFormat(LogLevel.Verbose, "{0} device messages discarded.", removed);
                }
            }
        }

        public void Close()
        {

        }

        /// <summary>
        /// Resets the device, enables the three data streams and starts input reports before the
        /// reader thread exists, so the first reads see the post-reset state. A reader thread that
        /// is already running is reused rather than duplicated.
        /// </summary>
        private void SetupDeviceReaders()
        {
            SendDeviceResetMessage();

            _device.SetStreamEnabled(TripTrackerUsbStreamEnum.Data, true);
            _device.SetStreamEnabled(TripTrackerUsbStreamEnum.Reserved, true);
            _device.SetStreamEnabled(TripTrackerUsbStreamEnum.Debug, true);
            _device.StartReadingInputReports();

            if (_DeviceReadThread == null)
            {
                _DeviceReadThread = new Thread(ReadDeviceStream);
                _DeviceReadThread.IsBackground = true;
                _DeviceReadThread.Name = "DevoceConnManagerDeviceReadThread";
                _DeviceReadThread.Start();
            }
        }

        /// <summary>
        /// Thread.Abort raises ThreadAbortException in ReadDeviceStream, which rethrows it to end
        /// the thread quietly; the field is cleared so the next SetupDeviceReaders starts a new
        /// reader.
        /// </summary>
        private void StopDeviceReaders()
        {
            if (_DeviceReadThread != null)
            {
                _DeviceReadThread.Abort();
                _DeviceReadThread = null;
            }
        }

        /// <summary>
        /// Same mapping as GetTripTrackerStreamEnum but against TripTrackerHidDevice's enum, and it
        /// throws for any other type instead of returning NotAStream.
        /// </summary>
        private TripTrackerHidDevice.TripTrackerUsbStreamEnum GetTripTrackerStream(SyncMessageEnum streamType)
        {
            switch (streamType)
            {
                case SyncMessageEnum.DeviceData:
                    return TripTrackerHidDevice.TripTrackerUsbStreamEnum.Data;

                case SyncMessageEnum.ReservedData:
                    return TripTrackerHidDevice.TripTrackerUsbStreamEnum.Reserved;

                case SyncMessageEnum.DebugData:
                    return TripTrackerHidDevice.TripTrackerUsbStreamEnum.Debug;

                default:
                    throw new Exception(String.Format("Invalid Stream[{0}].", streamType));
            }
        }


        #endregion

        #region PnP (PnPNotificationThread)

        /// <summary>
        /// Creates the device object once and reuses it across reconnects. When the open fails, the
        /// object is unhooked and dropped so that IsUsbConnected reads false and the next call
        /// starts fresh; errors are logged, not rethrown.
        /// </summary>
        internal void UsbConnect()
        {
            LogFormat(LogLevel.Info, "DevConn: Device connected [{0}]", _DevicePath);

            try
            {
                if (_device == null)
                {
                    _device = new TripTrackerHidDeviceLinear();                    
                    _device.RTSPacketMismatch += Device_RTSPacketMismatch;
                }

                if (_device.OpenDevice(_DevicePath))
                {
                    // Wakes the pump from WaitingForHIDDevice; an open device alone does not move
                    // the state.
                    _MessageEventWaitHandle.Set();
                }
                else
                {
                    LogFormat(LogLevel.Error, "Failed to open device[{0}].", _DevicePath);
                    _device.RTSPacketMismatch -= Device_RTSPacketMismatch;
                    _device = null;
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "Error on USB connection. " + ex.ToString());
            }
        }

        void Device_RTSPacketMismatch(TripTrackerHidDeviceLinear sender, int previousPacketCount, int currentPacketCount)
        {
            // The handler's current count fills "Counted" and its previous count fills "expected".
            LogFormat(LogLevel.Warning, "RTS Packet count mismatch. Counted {0} and expected {1}.", currentPacketCount, previousPacketCount);
        }

        /// <summary>
        /// Blocks the caller until the pump has finished its teardown, then reports the final
        /// status to the UI synchronously.
        /// </summary>
        internal void UsbDisconnect()
        {

            LogFormat(LogLevel.Info, "DevConn: Device disconnected [{0}]", _DevicePath);

            //stop the read thread so it doesn't keep making calls to disconnected device.
            StopDeviceReaders();

            if (_device != null)
            {
                _device.RTSPacketMismatch -= Device_RTSPacketMismatch;
                _device.Close();
                _device = null;
            }

            // Pulse and Set together reach the pump whether it is waiting on the queue in
            // Connected or blocked on the event in another state.
            lock (_MessageQueue)
            {
                Monitor.PulseAll(_MessageQueue);
            }

            _MessageEventWaitHandle.Set(); //notify disconnect in message pump. It will be in the wait state.

            // Polls once a second, up to 1000 times, until the pump reaches Disconnected or
            // WaitingForHIDDevice. From Connected the path is DisconnectingServer,
            // ConnectingToServer, WaitingForNetwork, Disconnecting, Disconnected,
            // WaitingForHIDDevice.
            for (int i = 0; i < 1000; i++)
            {
                if ((_state == DeviceConnectionStateEnum.Disconnected) || (_state == DeviceConnectionStateEnum.WaitingForHIDDevice))
                {
                    break;
                }

                // DoEvents processes the calling thread's pending window messages between checks
                // while this method keeps waiting.
                Application.DoEvents();
                Thread.Sleep(1000);
            }

            if ((_SyncContext != null) && (_environment  != null))
            {
                // Send, unlike the Post calls elsewhere, blocks until the lambda has run on the
                // context, so the disconnect is shown before this method returns.
                _SyncContext.Send(state =>
                    {  
                        _environment.ConnectionStatus(this, IsUsbConnected, IsServerConnected);
                        _environment.PostMessage("Connection", string.Format("{0} Disconnected.", Properties.Resources.DeviceName));
                    }
                    , null);
            }
        } 

        public bool IsUsbConnected
        {
            get
            {
                // _device can be set to null by UsbConnect or UsbDisconnect on another thread
                // while the pump is reading this property.
                return ((_device != null) && (_device.IsDeviceConnected));
            }
        }

        public bool IsServerConnected
        {
            get
            {
                return ((_serverConn != null) && (_serverConn.Connected));
            }
        }

        /// <summary>
        /// Returns the same instance that the pump thread fills in through GetVersionInformation,
        /// not a copy.
        /// </summary>
        public VersionDataMessage VersionInfo
        {
            get
            {
                return _VersionInfo;
            }
        }

        #endregion

        #region Network Notification Thread

        /// <summary>
        /// Wakes the pump only where this change decides what happens next. Gaining the network
        /// matters in WaitingForNetwork; losing it matters in Connected, where the pulse ends the
        /// queue wait so the pump sees IsNetworkAvailable false and tears down.
        /// </summary>
        internal void NetworkAvailabilityChanged(bool isAvailable)
        {
            if (isAvailable)
            {
                if (_state == DeviceConnectionStateEnum.WaitingForNetwork)
                {
                    
                    _MessageEventWaitHandle.Set();
                }
            }
            else
            {
                if (_state == DeviceConnectionStateEnum.Connected)
                {
                    lock (_MessageQueue)
                    {
                        Monitor.PulseAll(_MessageQueue);
                    }
                }
            }
        }

        #endregion

        #region Server Notification(SSLConnectThread)

        /// <summary>
        /// Only a drop matters here; the pump sets up the connection itself, and a drop seen while
        /// Connected ends its queue wait early.
        /// </summary>
        private void ServerConn_ConnectionStatusChanged(bool connected)
        {
            if (!connected)
            {
                if (_state == DeviceConnectionStateEnum.Connected)
                {
                    //the message pump is waiting in QueueMessage. wake it up.
                    lock (_MessageQueue)
                    {
                        Monitor.PulseAll(_MessageQueue);
                    }
                }
            }
        }

        private void ServerConn_ExceptionOccured(string source, string message, Exception ex)
        {
            LogFormat(LogLevel.Error, @"{3}:ServerConnectionError[{0}] - {1} = {2}", source, message, ex.Message, Thread.CurrentThread.Name);
        }

        /// <summary>
        /// Sync-range types are answered on this thread with a one-byte status queued back to the
        /// server: 0x00 when handled, 0x01 on an exception or an unsupported request, and 0x02 for
        /// a rejected URL or an unknown type. All other types are queued for the device.
        /// </summary>
        private void ServerConn_MessageReceived(byte messageType, int bodyStartIndex, int bodyLength, byte[] buffer)
        {
            //local or device sync
            if ((messageType & 0xF0) == 0xF0)
            {
                //sync messages.
                try
                {
                    switch ((SyncMessageEnum)messageType)
                    {
                        case SyncMessageEnum.OpenUrl:
                            string url = null;
                            try
                            {
                                //ensure proper url
                                url = Encoding.ASCII.GetString(buffer, bodyStartIndex, bodyLength);

                                LogFormat(LogLevel.Info, "Got URL: {0}", url);

                                Uri uri;
                                if (Uri.TryCreate(url, UriKind.Absolute, out uri) &&
                                    ((uri.Scheme == Uri.UriSchemeHttp) || (uri.Scheme == Uri.UriSchemeHttps)))
                                {
                                    Process.Start(uri.AbsoluteUri);
                                    SendMessageToServer(messageType, 0x00);
                                }
                                else
                                {
                                    SendMessageToServer(messageType, 0x02);
                                }
                            }
                            catch
                            {
                                // url is still null when the decode itself threw, so the dialog
                                // only appears when a string was obtained but could not be opened.
                                if (url != null)
                                {
                                    PresentURL("Could not automatically open URL.\r\nPlease copy the following link into your browser and open it.", url);
                                }
                                SendMessageToServer(messageType, 0x01);
                            }
                            break;

                        case SyncMessageEnum.SyncAppVersion:

                            // Reply body is a 0x00 status byte followed by the ASCII version text.
                            // Example: if CurrentVersion renders as 1.2, the body is 00 'W' 'I'
                            // 'N' '1' '.' '2', seven bytes.
                            string version = "WIN" + AutoUpdate.CurrentVersion;
                            byte[] ver = new byte[version.Length + 1];
                            Encoding.ASCII.GetBytes(version, 0, version.Length, ver, 1);
                            ver[0] = 0x00;
                            SendMessageToServer(messageType, ver);
                            break;

                        case SyncMessageEnum.SyncAppUpdate:

                            string updateUrl = Encoding.ASCII.GetString(buffer, bodyStartIndex, bodyLength);

                            // After a recent auto-update failure, the download link is shown only
                            // when the last check is more than two days old; otherwise, and
                            // whenever no recent failure is recorded, a new update check runs.
                            if (AutoUpdate.AutoUpdateRecentlyFailed)
                            {
                                //check again in 2 days and only if the app doesn't auto update anymore...
                                TimeSpan ts = DateTime.Now - AutoUpdate.LastCheckedForUpdate;
                                if (ts.TotalDays > 2)
                                {
                                    PresentURL("A newer version of the sync application is available.\r\nPlease download it from the link below.", updateUrl);
                                }
                                else
                                {
                                    AutoUpdate.Check(true);
                                }
                            }
                            else
                            {
                                AutoUpdate.Check(true);
                            }

                            //suppress update
                            SendMessageToServer(messageType, 0x00);

                            break;

                        case SyncMessageEnum.EnableDisableStream:
                            //suppress update server requests because the HID does not support it.
                            SendMessageToServer(messageType, 0x01);
                            break;

                        case SyncMessageEnum.SetTransferDetails:
                            //api call. set fields to display progress updates.
                            SetTransferDetailsRequest req = new SetTransferDetailsRequest();
                            req.FromBuffer(buffer, bodyStartIndex, bodyLength);

                            // Replaces any previous detail and restarts the count at zero. The
                            // reply is queued before the UI update, and the zero-length update
                            // matches the new detail, so the bar shows 0 of DataLength with the
                            // request's message.
                            _TransferDetail = new TransferDetail()
                            {
                                BytesTransferred = 0,
                                ExpectedSize = req.DataLength,
                                IsUpload = (req.Direction == SetTransferDetailsRequest.DirectionEnum.ToServer),
                                Stream = req.GetTripTrackerStream()
                            };

                            SendMessageToServer(messageType, 0x00);
                            UpdateTransferDetails(req.GetTripTrackerStream(), 0, (req.Direction == SetTransferDetailsRequest.DirectionEnum.ToServer), req.Message);

                            break;


                        case SyncMessageEnum.NotifyIdleState:
                            SendMessageToServer(messageType, 0x00);
                            NotifyIdle();
                            break;

                        // Data for the three streams is queued only while Connected with a device
                        // present; otherwise it is dropped without a reply.
                        case SyncMessageEnum.DeviceData:
                            if (IsUsbConnected && (_device != null) && (_state == DeviceConnectionStateEnum.Connected))
                            {
                                SendMessageToDevice(messageType, buffer, bodyStartIndex, bodyLength);
                            }
                            break;

                        case SyncMessageEnum.ReservedData:
                            if (IsUsbConnected && (_device != null) && (_state == DeviceConnectionStateEnum.Connected))
                            {
                                SendMessageToDevice(messageType, buffer, bodyStartIndex, bodyLength);
                            }
                            break;

                        case SyncMessageEnum.DebugData:
                            if (IsUsbConnected && (_device != null) && (_state == DeviceConnectionStateEnum.Connected))
                            {
                                SendMessageToDevice(messageType, buffer, bodyStartIndex, bodyLength);
                            }
                            break;

                        default:
                            SendMessageToServer(messageType, 0x02);
                            LogFormat(LogLevel.Error, "Unknown Sync message detected = 0x{0:X2}", messageType);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    SendMessageToServer(messageType, 0x01);
                    LogFormat(LogLevel.Error, "Error processing sync message[0x{0:X2}] from server. {1}", messageType, ex);
                }
            }
            else
            {
                //device messages received from server.
                try
                {
                    // Unlike the stream data above, plain device messages are queued whenever a
                    // device is present, whatever the pump state, and wait in the queue until
                    // Connected drains it.
                    if ((_device != null) && IsUsbConnected)
                    {
                        SendMessageToDevice(messageType, buffer, bodyStartIndex, bodyLength);
                    }
                }
                catch (Exception ex)
                {
                    LogFormat(LogLevel.Error, "Error processing device message[0x{0:X2}] from server. {1}", messageType, ex);
                }
            }
        }

        /// <summary>
        /// Called from the pump thread for stream traffic and the reset countdown, and from the
        /// server thread when a new transfer starts.
        /// </summary>
        private void UpdateTransferDetails(TripTrackerUsbStreamEnum stream, int length, bool isUpload, string displayMessage)
        {
            // Only updates matching the current transfer's direction and stream are counted. The
            // firmware reset wait passes NotAStream and false so that it matches the detail created
            // for it.
            if ((_TransferDetail != null) &&
                (_TransferDetail.IsUpload == isUpload) &&
                (_TransferDetail.Stream == stream))
            {
                // A chunk that would pass ExpectedSize is ignored whole rather than clipped.
                // Example: with 1000 expected and 900 counted, a 200-byte chunk leaves the count
                // at 900.
                if ((_TransferDetail.ExpectedSize >= (_TransferDetail.BytesTransferred + length)))
                {
                    _TransferDetail.BytesTransferred += length;

                    if ((_SyncContext != null) && (_environment != null))
                    {
                        // The posted lambda reads _TransferDetail when it runs, so the UI may show
                        // a later count, or a detail that replaced this one.
                        _SyncContext.Post(state =>
                            {
                                _environment.UpdateProgressBar(this, _TransferDetail.IsUpload, _TransferDetail.BytesTransferred, _TransferDetail.ExpectedSize, displayMessage);
                            }
                            , null);
                    }
                }
            }
        }

        /// <summary>
        /// Shown asynchronously on the UI context so the server callback thread is not held up by
        /// the dialog.
        /// </summary>
        private void PresentURL(string message, string url)
        {
            if (_SyncContext != null)
            {
                _SyncContext.Post(state =>
                    {
                        PresentURLForm.ShowUrl(message, url);
                    }
                    ,null);
            }
        }

        private void UpdateVersionInfo()
        {
            if ((_SyncContext != null) && (_environment != null))
            {
                _SyncContext.Post(state =>
                    {
                        _environment.NotifyVersionUpdate(this);
                    }
                    , null);
            }
        }

        private void NotifyIdle()
        {
            if ((_SyncContext != null) && (_environment != null))
            {
                _SyncContext.Post(state =>
                    {
                        _environment.NotifyIdle(this);
                    }
                    , null);
            }
        }

        /// <summary>
        /// Wraps a single status byte as a one-byte body.
        /// </summary>
        private void SendMessageToServer(byte messageType, byte data)
        {
            SendMessageToServer(messageType, new byte[] { data });
        }

        /// <summary>
        /// Copies the slice into a fresh array because callers such as ReadDeviceStream reuse their
        /// buffer for the next read while this message is still queued.
        /// </summary>
        private void SendMessageToServer(byte messageType, byte[] buffer, int offset, int length)
        {
            byte[] messageBody = new byte[length];
            Array.Copy(buffer, offset, messageBody, 0, length);
            SendMessageToServer(messageType, messageBody);
        }

        private void SendMessageToServer(byte messageType, byte[] body)
        {
            PostMessage(MessageDetail.MessageDirection.ToServer, messageType, body);
        }

        private void SendMessageToDevice(byte messageType, byte data)
        {
            SendMessageToDevice(messageType, new byte[] { data });
        }

        /// <summary>
        /// Copies the slice out of the server's receive buffer for the same reason: the queued body
        /// must not change after the callback returns.
        /// </summary>
        private void SendMessageToDevice(byte messageType, byte[] buffer, int offset, int length)
        {
            byte[] messageBody = new byte[length];
            Array.Copy(buffer, offset, messageBody, 0, length);
            SendMessageToDevice(messageType, messageBody);
        }

        private void SendMessageToDevice(byte messageType, byte[] body)
        {
            PostMessage(MessageDetail.MessageDirection.ToDevice, messageType, body);
        }

        /// <summary>
        /// Enqueue and PulseAll happen under one lock, so the Connected state's Wait cannot miss
        /// the pulse. In any other state the message simply waits in the queue.
        /// </summary>
        private void PostMessage(MessageDetail.MessageDirection messageDirection, byte messageType, byte[] body)
        {
            lock (_MessageQueue)
            {
                MessageDetail msg = new MessageDetail()
                {
                    Direction = messageDirection,
                    MessageType = messageType,
                    Body = body
                };

                _MessageQueue.Enqueue(msg);
                LogFormat(LogLevel.Verbose, "POSTING:{0}", msg);
                //notify the message pump.
                Monitor.PulseAll(_MessageQueue);
            }
        }

        /// <summary>
        /// Drops queued messages in both directions, unlike ClearToServerMessagesFromQueue.
        /// </summary>
        private void ClearMessageQueue()
        {
            lock (_MessageQueue)
            {
                _MessageQueue.Clear();
            }
        }

        #endregion

        #region Device Reader Thread

        /// <summary>
        /// Copies the device's message body and queues it for the server, logging rather than
        /// propagating any error, with the thread name in the log line.
        /// </summary>
        private void DeviceMessageReceived(byte messageType, int bodyStartIndex, int bodyLength, byte[] buffer)
        {
            try
            {
                SendMessageToServer(messageType, buffer, bodyStartIndex, bodyLength);
            }
            catch (Exception ex)
            {
                LogFormat(LogLevel.Error, "{2}:Error processing message[0x{0:X2}] from device. {1}", messageType, ex.Message, Thread.CurrentThread.Name);
            }
        }

        /// <summary>
        /// Runs until aborted or until an exception ends it. Control stream bytes are reassembled
        /// into framed messages, since one read may hold part of a frame or several frames, while
        /// the three data streams are forwarded raw under their sync message type.
        /// </summary>
        private void ReadDeviceStream()
        {
            try
            {
                MessageStreamBuffer serialInputStream = new MessageStreamBuffer(4096);
                Byte[] buffer = new Byte[2000];
                TripTrackerUsbStreamEnum stream;

                while (true)
                {
                    // Returns the byte count and the stream the bytes came from; a count of 0 just
                    // retries.
                    int cnt = _device.Read(out stream, buffer, 0, buffer.Length);

                    if (cnt == 0)
                    {
                        continue;
                    }

                    switch (stream)
                    {
                        case TripTrackerUsbStreamEnum.Control:
                            serialInputStream.Write(buffer, 0, cnt);

                            // Drains every complete frame from this read; a partial frame stays
                            // buffered until a later read completes it.
                            while (serialInputStream.HasCompleteMessage())
                            {
                                byte messageType;
                                byte[] messageBody;

                                if (serialInputStream.GetMessage(out messageType, out messageBody))
                                {
                                    SendMessageToServer(messageType, messageBody);
                                }
                            }

                            break;

                        case TripTrackerUsbStreamEnum.Data:
                            SendMessageToServer((byte)SyncMessageEnum.DeviceData, buffer, 0, cnt);
                            break;

                        case TripTrackerUsbStreamEnum.Reserved:
                            SendMessageToServer((byte)SyncMessageEnum.ReservedData, buffer, 0, cnt);
                            break;

                        case TripTrackerUsbStreamEnum.Debug:
                            SendMessageToServer((byte)SyncMessageEnum.DebugData, buffer, 0, cnt);
                            break;

                        default:
                            // An unknown stream throws out of the loop, which is logged below and
                            // ends the reader thread.
                            throw new Exception("Unknown stream encountered. " + stream.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // The abort from StopDeviceReaders is rethrown so that a normal stop is not logged
                // as an error.
                if (ex is ThreadAbortException)
                {
                    throw;
                }

                LogFormat(LogLevel.Error, "Error on device reader thread:{0}", ex.Message);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Formatting happens only when a logger is present, so a null _log skips the string.Format
        /// cost as well as the output.
        /// </summary>
        private void LogFormat(LogLevel logLevel, string message, params object[] data)
        {
            if (_log != null)
            {
                _log.Log(logLevel, string.Format(message, data));
            }
        }

        private void Log(LogLevel logLevel, string message)
        {
            if (_log != null)
            {
                _log.Log(logLevel, message);
            }
        }


        /// <summary>
        /// Returns NotAStream for any type without a data stream; callers test for it.
        /// </summary>
        private static TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum GetTripTrackerStreamEnum(SyncMessageEnum syncMessage)
        {
            // Example: 0xFE maps to Reserved, while OpenUrl (0xF1) and every other type map to
            // NotAStream.
            switch (syncMessage)
            {
                case SyncMessageEnum.DeviceData:
                    return TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.Data;

                case SyncMessageEnum.ReservedData:
                    return TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.Reserved;

                case SyncMessageEnum.DebugData:
                    return TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.Debug;

                default:
                    return TripTrackerHidDeviceLinear.TripTrackerUsbStreamEnum.NotAStream;
            }
        }

        #endregion
    }
}
