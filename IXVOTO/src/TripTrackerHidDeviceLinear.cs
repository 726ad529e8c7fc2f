/*
 * Carries several logical streams over fixed-size HID reports, where byte 1 holds a two-bit stream
 * id in its top bits and a six-bit payload length below, with the payload starting at byte 2.
 * Incoming reports arrive in OnDataReceived: those with byte 1 equal to 0 are handshakes, which
 * are answered and counted, and the rest are queued if their stream is enabled. Read drains that
 * queue under its lock, waiting on the monitor that QueueData pulses, and keeps the partly read
 * head report's offset in m_BytesReadFromFirstMessage. Write splits an outgoing buffer into as
 * many reports as needed.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace IXVOTO
{
    public class TripTrackerHidDeviceLinear : HidDevice
    {
        // Used to build all Device Path strings due to devicce changing product IDs when updating firmware
        // Also means that VID&PID tests for equality so the TripTrackerHidDevice.IsTripTrackerDevicePath() is used instead
        public const uint VENDOR_ID = 0x248d;
        public const uint PRODUCT_ID = 0x0;
        public static readonly string DEVICE_PATH_SNIPPET = "HID#VID_248D&PID_0000#";
        /// <summary>
        /// NotAStream is only a sentinel in GetBytesAvailable; two header bits can encode ids 0 to
        /// 3 only.
        /// </summary>
        public enum TripTrackerUsbStreamEnum { Control, Data, Reserved, Debug, NotAStream = 0xff }

        public const int DEFAULT_REPORTREADTIMEOUT = 5000;
        /// <summary>
        /// Applied to each single output report in Write, not to the whole buffer.
        /// </summary>
        public const int DEFAULT_REPORTWRITETIMEOUT = 5000;

        public delegate void RTSPacketMismatchDelegate(TripTrackerHidDeviceLinear sender, int previousPacketCount, int currentPacketCount);

        public event RTSPacketMismatchDelegate RTSPacketMismatch
        {
            add { _RTSPacketMismatchEvent += value; }
            remove { _RTSPacketMismatchEvent -= value; }
        }
        private event RTSPacketMismatchDelegate _RTSPacketMismatchEvent;

        /// <summary>
        /// Used both as the base reader's timeout and as the wait limit in Read when the queue is
        /// empty.
        /// </summary>
        int m_ReportReadTimeout;
        int m_ReportWriteTimeout;

        /// <summary>
        /// Allocated once in StartReadingInputReports at OutputReportLength and sent unchanged as
        /// every handshake reply.
        /// </summary>
        byte[] m_RTSResponseBuffer;

        int m_RTSPacketCounter;
        int m_RTSPreviousPacketCount;

        // stuff for stream interleaving
        int m_BytesReadFromFirstMessage;
        /// <summary>
        /// Indexed by the two-bit stream id; reports for disabled streams are dropped in QueueData
        /// and never reach Read.
        /// </summary>
        bool[] m_StreamEnabled;

        /// <summary>
        /// Shared between OnDataReceived, which fills it, and the Read and peek callers; it is also
        /// the lock and the monitor that QueueData pulses.
        /// </summary>
        Queue<ReportData> m_DataQueue;
        

        public TripTrackerHidDeviceLinear() : this(DEFAULT_REPORTREADTIMEOUT, DEFAULT_REPORTWRITETIMEOUT)
        {

        }

        public TripTrackerHidDeviceLinear(int reportReadTimeout, int reportWriteTimeout)
        {
            m_ReportReadTimeout = reportReadTimeout;
            m_ReportWriteTimeout = reportWriteTimeout;

            m_StreamEnabled = new bool[4];
            m_StreamEnabled[(int)TripTrackerUsbStreamEnum.Control] = true;
            m_StreamEnabled[(int)TripTrackerUsbStreamEnum.Data] = true;
            m_StreamEnabled[(int)TripTrackerUsbStreamEnum.Debug] = false;
            m_StreamEnabled[(int)TripTrackerUsbStreamEnum.Reserved] = false;

            m_DataQueue = new Queue<ReportData>();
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
                if (startReading)
                    StartReadingInputReports();
            }
            return opened;
        }

        public void StartReadingInputReports()
        {
            if (!ReadingStarted)
            {
                if (m_RTSResponseBuffer == null)
                    m_RTSResponseBuffer = new byte[OutputReportLength];
                // The reply goes out and the counters are cleared before reading starts, so
                // counting begins fresh with the new session.
                SendRTSResponse();
                ResetRTSCounters();
                StartReadingInputReports(m_ReportReadTimeout);
            }
        }

        public bool GetStreamEnabled(TripTrackerUsbStreamEnum stream)
        {
            if (!Enum.IsDefined(typeof(TripTrackerUsbStreamEnum), stream))
                throw new ArgumentException("Undefined stream.", "stream");
            return m_StreamEnabled[(int)stream];
        }

        public void SetStreamEnabled(TripTrackerUsbStreamEnum stream, bool value)
        {
            if (!Enum.IsDefined(typeof(TripTrackerUsbStreamEnum), stream))
                throw new ArgumentException("Undefined stream.", "stream");
            m_StreamEnabled[(int)stream] = value;
        }

        public void SendRTSResponse()
        {
            // Fixed 1000 ms timeout; the write result is not checked.
            WriteOutputReport(m_RTSResponseBuffer, 1000);
        }

        protected override void OnDataReceived(byte[] data)
        {
            // Incremented before the handshake test, so each handshake counts toward the total
            // between handshakes.
            ++m_RTSPacketCounter;
            // Byte 1 of 0 means stream Control with length 0, which no data report uses, so it can
            // mark a handshake.
            if (data != null && data[1] == 0)
            {
                SendRTSResponse();
                CheckRTSPacketCounters();
            }
            else
            {
                // Queue all validated data inside TripTrackerHidDeviceLinear
                QueueData(data);
            }
        }

        public static bool IsTripTrackerDevicePath(string devicePath)
        {
            // Case-sensitive substring test against the uppercase snippet.
            return devicePath.Contains(DEVICE_PATH_SNIPPET);
        }

        public static string[] GetDevicePaths()
        {
            return HidDevice.GetDevicePaths(VENDOR_ID, PRODUCT_ID);
        }

        /// <summary>
        /// One queued report; Data keeps the whole raw report, so the payload starts at index 2 and
        /// runs for DataLength bytes.
        /// </summary>
        private class ReportData
        {
            public ReportData(TripTrackerUsbStreamEnum stream, int dataLength, byte[] data)
            {
                Stream = stream;
                DataLength = dataLength;
                Data = data;
                ArrivalTime = DateTime.Now;
            }


            public TripTrackerUsbStreamEnum Stream { get; private set; }

            public int DataLength { get; private set; }

            public byte[] Data { get; private set; }

            public DateTime ArrivalTime { get; private set; }

            public int MillisecondAge { get { return (int)((DateTime.Now - ArrivalTime).TotalMilliseconds); } }
        }

        private void ResetRTSCounters()
        {
            m_RTSPacketCounter = 0;
            m_RTSPreviousPacketCount = 0;
        }

        /// <summary>
        /// Example: 10 reports from handshake A up to and including B give previous = 10; 9 more up
        /// to C differ, so the event is raised with (10, 9) and previous becomes 9.
        /// </summary>
        private void CheckRTSPacketCounters()
        {
            if (m_RTSPreviousPacketCount > 0 &&
                m_RTSPreviousPacketCount != m_RTSPacketCounter &&
                _RTSPacketMismatchEvent != null)
            {
                _RTSPacketMismatchEvent(this, m_RTSPreviousPacketCount, m_RTSPacketCounter);
            }
            m_RTSPreviousPacketCount = m_RTSPacketCounter;
            m_RTSPacketCounter = 0;
        }

        private void QueueData(byte[] data)
        {
            // Reports of two bytes or fewer have no payload position and are ignored.
            if (data != null && data.Length > 2)
            {
                // Example: byte 1 = 0x85 gives stream 0x85 >> 6 = 2 (Reserved) and length 0x85 &
                // 0x3f = 5.
                int stream = data[1] >> 6;
                int dataLength = data[1] & 0x3f;
                if (m_StreamEnabled[stream] && dataLength > 0)
                {
                    lock (m_DataQueue)
                    {
                        m_DataQueue.Enqueue(new ReportData((TripTrackerUsbStreamEnum)stream, dataLength, data));
                        // Wakes a Read blocked in Monitor.Wait on an empty queue.
                        Monitor.PulseAll(m_DataQueue);
                    }
                }
            }
        }
            
        /// <summary>
        /// Each report gets byte 0 = 0 and byte 1 = stream &lt;&lt; 6 | chunk length. Example:
        /// OutputReportLength 65 gives 63-byte chunks, so count 100 is sent as 63 then 37 bytes.
        /// </summary>
        public void Write(TripTrackerUsbStreamEnum stream, byte[] buffer, int offset, int count)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");
            if (!Enum.IsDefined(typeof(TripTrackerUsbStreamEnum), stream))
                throw new ArgumentException("Undefined stream.", "stream");

            if (!IsDeviceConnected)
                throw new System.IO.IOException("Underlying stream closed. Device not connected.");

            byte[] outDataBuf = new byte[OutputReportLength];
            outDataBuf[0] = 0;

            byte outStreamByte = (byte)((byte)stream << 6);
            byte messageLen = 0;
            int packageSize = OutputReportLength - 2;

            // The chunk length must fit the six-bit field, so OutputReportLength above 65 is
            // refused.
            if (packageSize > 63)   // 6 bit max
                throw new Exception("Data payload exceeds maximum[63].");

            // handle packages larger than BUF_LEN by breaking up into multiple reports
            // to get around this would require protocol change
            int len = count;
            int bufferIndex = 0;    // offset into input buffer
            while (len > 0)
            {
                messageLen = (byte)Math.Min(len, packageSize);
                outDataBuf[1] = (byte)(outStreamByte | messageLen);
                // After a shorter last chunk, bytes left from the previous chunk stay past
                // messageLen; the length field in byte 1 bounds what counts as payload.
                Array.Copy(buffer, offset + packageSize * bufferIndex, outDataBuf, 2, messageLen);
                // write report to device
                if (!WriteOutputReport(outDataBuf, m_ReportWriteTimeout))
                {
                    // bufferIndex is the number of reports already accepted and count - len the
                    // bytes they carried.
                    throw new System.IO.IOException(String.Format("Could not write data. Sent {0} packets equating to {1} bytes.", 
                        bufferIndex, 
                        count - len));
                }
                ++bufferIndex;
                len -= Math.Min(len, packageSize);
            }
        }

        /// <summary>
        /// True when any report is queued, even if its stream differs from a previous Read.
        /// </summary>
        public bool IsDataAvailable
        {
            get
            {
                bool retVal;
                lock (m_DataQueue)
                {
                    retVal = m_DataQueue.Count > 0;
                }
                return retVal;
            }
        }

        /// <summary>
        /// Sums the leading run of reports sharing the head's stream, less what was already read
        /// from the head. Example: queue Data 10, Data 5, Control 3 with 4 read gives 10 + 5 - 4 =
        /// 11.
        /// </summary>
        public int GetBytesAvailable()
        {
            int bytesAvailable;
            TripTrackerUsbStreamEnum myStream;

            lock (m_DataQueue)
            {
                bytesAvailable = 0;
                myStream = TripTrackerUsbStreamEnum.NotAStream;
                foreach (ReportData report in m_DataQueue)
                {
                    if (myStream == TripTrackerUsbStreamEnum.NotAStream)
                        myStream = report.Stream;
                    if (myStream != report.Stream)
                        break;
                    bytesAvailable += report.DataLength;
                }
                bytesAvailable -= m_BytesReadFromFirstMessage;
            }
            return bytesAvailable;
        }

        /// <summary>
        /// Returns 0 with a null stream when empty; otherwise the head's stream and the bytes one
        /// Read could return for it.
        /// </summary>
        public int PeekStreamData(out TripTrackerUsbStreamEnum? stream)
        {
            int length;
            lock (m_DataQueue)
            {
                if (m_DataQueue.Count == 0)
                {
                    stream = null;
                    length = 0;
                }
                else
                {
                    stream = m_DataQueue.Peek().Stream;
                    // Called inside the lock; Monitor locks are re-entrant, so the nested lock in
                    // GetBytesAvailable does not block.
                    length = GetBytesAvailable();
                }
            }
            return length;
        }

        /// <summary>
        /// Waits at most once for the read timeout, then copies payload from consecutive reports of
        /// the head's stream until count bytes are read or the stream changes. Example: count 8,
        /// reports Data 5 then Data 6: copies 5 and dequeues the first, copies 3 of the second and
        /// keeps offset 3 for the next Read.
        /// </summary>
        public int Read(out TripTrackerUsbStreamEnum stream, byte[] buffer, int offset, int count)
        {
            int bytesRead;
            bool timedOut;
            ReportData report;
            TripTrackerUsbStreamEnum messageStream;
            int messageLength, myStreamLength;

            lock (m_DataQueue)
            {
                bytesRead = 0;
                timedOut = false;
                // Control is reported on a 0 return too, so a return of 0 means no data whatever
                // the stream value.
                stream = TripTrackerUsbStreamEnum.Control;
                if (m_DataQueue.Count == 0)
                {
                    // Wait releases the lock while blocked, so QueueData can enqueue and pulse.
                    timedOut = !Monitor.Wait(m_DataQueue, m_ReportReadTimeout);
                }
                // Also empty after a pulse when Reset cleared the queue before this Read woke.
                if(m_DataQueue.Count == 0)
                {
                    return 0;
                }
                stream = m_DataQueue.Peek().Stream;
                
                while (count > bytesRead && m_DataQueue.Count > 0)
                {
                    report = m_DataQueue.Peek();
                    messageLength = report.DataLength;
                    messageStream = report.Stream;
                    // Stops at a stream change, so one call returns bytes of a single stream only.
                    if (messageStream != stream)
                    {
                        // this will likely mess up the stream mapping in the calling definition portion of the code
                        // the calling code will need to check the validity of the parsed structures to catch this problem
                        // using a crc or some other means
                        break;
                    }
                    myStreamLength = messageLength - m_BytesReadFromFirstMessage;
                    int nCopy = Math.Min(count - bytesRead, myStreamLength);
                    // The + 2 skips the two header bytes; the offset skips what earlier calls
                    // already took from this report.
                    Array.Copy(report.Data, m_BytesReadFromFirstMessage + 2, buffer, offset + bytesRead, nCopy);
                    bytesRead += nCopy;
                    if (nCopy < myStreamLength)
                    {
                        m_BytesReadFromFirstMessage += nCopy;
                    }
                    else
                    {
                        m_BytesReadFromFirstMessage = 0;
                        m_DataQueue.Dequeue();
                    }
                }
            }
            return bytesRead;
        }

        /// <summary>
        /// Sends a fixed command on the control channel, then clears the counters and drops all
        /// queued reports, with the part already read of the head report.
        /// </summary>
        public void Reset()
        {
            // Reset the device
            Write(TripTrackerUsbStreamEnum.Control, new byte[] { 0x02, 0x55, 0x10, 0x00 }, 0, 4);

            // reset the RTS counters
            ResetRTSCounters();

            // clear the queue
            lock (m_DataQueue)
            {
                // Cleared together under one lock so the partial-read offset never applies to a
                // different head report.
                m_DataQueue.Clear();
                m_BytesReadFromFirstMessage = 0;
            }
        }
    }
}
