using System;
using System.Reflection;

namespace IXVOTO
{
    /// <summary>
    /// Handles one trip-logging device over HID and keeps one DeviceStreamCompact per channel,
    /// indexed by the TripTrackerUsbStreamEnum value.
    /// </summary>
    public class TripTrackerHidDevice : HidDevice
    {
        // Used to build all Device Path strings due to devicce changing product IDs when updating firmware
        // Also means that VID&PID tests for equality so the TripTrackerHidDevice.IsTripTrackerDevicePath() is used instead
        public const uint VENDOR_ID = 0x248d;
        public const uint PRODUCT_ID = 0x0;
        public static readonly string DEVICE_PATH_SNIPPET = "HID#VID_248D&PID_0000#";

        /// <summary>
        /// The values 0 to 3 are the array indexes in m_Streams and the channel id cast to a byte
        /// for each DeviceStreamCompact.
        /// </summary>
        public enum TripTrackerUsbStreamEnum {Control, Data, Reserved, Debug}

        public const int DEFAULT_REPORTREADTIMEOUT = 5000;

        public delegate void RTSPacketMismatchDelegate(int previousPacketCount, int currentPacketCount);

        public event RTSPacketMismatchDelegate RTSPacketMismatch
        {
            add { _RTSPacketMismatchEvent += value; }
            remove { _RTSPacketMismatchEvent -= value; }
        }
        private event RTSPacketMismatchDelegate _RTSPacketMismatchEvent;

        /// <summary>
        /// Counts every report received since the previous handshake (or the last reset), handshakes
        /// included.
        /// </summary>
        private int m_RTSPacketCounter;
        /// <summary>
        /// Holds the count of reports up to the previous handshake, or 0 if none has arrived since
        /// the reset.
        /// </summary>
        private int m_RTSPreviousPacketCount;

        private DeviceStreamCompact[] m_Streams;
        
        private int m_ReportReadTimeout;

        byte[] m_RTSResponseBuffer;

        public TripTrackerHidDevice() : this(DEFAULT_REPORTREADTIMEOUT)
        {
        }

        public TripTrackerHidDevice(int reportReadTimeout)
        {
            m_ReportReadTimeout = reportReadTimeout;

            // Streams
            m_Streams = new DeviceStreamCompact[4];
            // Only the control channel starts reading at construction; the other three are created
            // idle.
            CloseAndRecreateStream(TripTrackerUsbStreamEnum.Control, true);
            CloseAndRecreateStream(TripTrackerUsbStreamEnum.Data, false);
            CloseAndRecreateStream(TripTrackerUsbStreamEnum.Reserved, false);
            CloseAndRecreateStream(TripTrackerUsbStreamEnum.Debug, false);
        }
        
        /// <summary>
        /// Replaces the stream for one channel and returns the new one. Any stream already in that
        /// slot is closed.
        /// </summary>
        public DeviceStreamCompact CloseAndRecreateStream(TripTrackerUsbStreamEnum streamId, bool startReading)
        {
            if (!Enum.IsDefined(typeof(TripTrackerUsbStreamEnum), streamId))
                throw new ArgumentException("Invalid stream id.", "streamId");

            DeviceStreamCompact stream = m_Streams[(int)streamId];
            if (stream != null)
            {
                // The slot is cleared before Close so the stream getters never hand out a stream
                // that is being closed.
                m_Streams[(int)streamId] = null;
                stream.Close();
            }

            // make a new stream
            stream = new DeviceStreamCompact(this, (byte)streamId, 60000, 60000, startReading);
            m_Streams[(int)streamId] = stream;

            return stream;
        }

        public override bool OpenDevice(string devicePath)
        {
            return OpenDevice(devicePath, true);
        }

        public bool OpenDevice(string devicePath, bool startReading)
        {
            // we aren't restarting the read thread yet; call StartReadingInputReports
            bool opened = base.OpenDevice(devicePath);
            if (opened)
            {
                if(startReading)
                    StartReadingInputReports();
            }
            return opened;
        }

        public void StartReadingInputReports()
        {
            // Does nothing if reading is already running, so calling it twice sends no second
            // handshake reply.
            if (!ReadingStarted)
            {
                // OutputReportLength is known only after the device is open, so the reply buffer
                // is allocated here, once.
                if (m_RTSResponseBuffer == null)
                    m_RTSResponseBuffer = new byte[OutputReportLength];
                // Replies to the device's handshake before the read loop starts, then zeroes the
                // counters so reports from before this point are not compared.
                SendRTSResponse();
                ResetRTSCounters();
                StartReadingInputReports(m_ReportReadTimeout);
            }
        }

        private void ResetRTSCounters()
        {
            m_RTSPacketCounter = 0;
            m_RTSPreviousPacketCount = 0;
        }

        /// <summary>
        /// Raises RTSPacketMismatch when the count up to the previous handshake differs from the
        /// count since it. Nothing is raised for the first handshake after a reset, because the
        /// stored count is still 0.
        /// </summary>
        private void CheckRTSPacketCounters()
        {
            if (m_RTSPreviousPacketCount > 0 &&
                m_RTSPreviousPacketCount != m_RTSPacketCounter &&
                _RTSPacketMismatchEvent != null)
            {
                _RTSPacketMismatchEvent(m_RTSPreviousPacketCount, m_RTSPacketCounter);
            }
            m_RTSPreviousPacketCount = m_RTSPacketCounter;
            m_RTSPacketCounter = 0;
        }

        public void SendRTSResponse()
        {
            WriteOutputReport(m_RTSResponseBuffer, 1000);
        }

        protected override void OnDataReceived(byte[] data)
        {
            ++m_RTSPacketCounter;
            // A header byte of 0 marks a ready-to-send handshake. It is answered at once and not
            // passed on as data.
            if (data != null && data[1] == 0)
            {
                SendRTSResponse();
                CheckRTSPacketCounters();
            }
            else
                base.OnDataReceived(data);
        }

        public static bool IsTripTrackerDevicePath(string devicePath)
        {
            return (devicePath ?? "").ToUpper().Contains(DEVICE_PATH_SNIPPET);
        }

        public DeviceStreamCompact ControlStream
        {
            get { return m_Streams[(int)TripTrackerUsbStreamEnum.Control]; }
        }

        public DeviceStreamCompact DataStream
        {
            get { return m_Streams[(int)TripTrackerUsbStreamEnum.Data]; }
        }

        public DeviceStreamCompact DebugStream
        {
            get { return m_Streams[(int)TripTrackerUsbStreamEnum.Debug]; }
        }

        public DeviceStreamCompact ReservedStream
        {
            get { return m_Streams[(int)TripTrackerUsbStreamEnum.Reserved]; }
        }

        public static string[] GetDevicePaths()
        {
            return HidDevice.GetDevicePaths(VENDOR_ID, PRODUCT_ID);
        }
    }
}
