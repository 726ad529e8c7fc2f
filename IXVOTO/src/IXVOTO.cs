/*
 * Carries a simple byte-stream protocol over Windows HID reports. HidDevice opens one device path
 * with separate overlapped read and write handles, runs a background thread that reads batches of
 * input reports and raises DataReceived once per report-sized chunk, and writes single output
 * reports under a lock. DeviceStreamCompact subscribes to that event and keeps only reports whose
 * header byte carries its 2-bit stream id. Read drains those reports' payloads, keeping a
 * partial-read offset into the head report, and Write splits a buffer into packets whose header
 * holds the id and a 6-bit length. A stream sees data only after OpenDevice succeeds and
 * StartReadingInputReports has started the read thread.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace IXVOTO
{
    /// <summary>
    /// A Stream over one HidDevice that carries up to four logical channels. Every report is laid
    /// out as: byte 0 is the report id (sent as 0), byte 1 holds the stream id in its top two bits
    /// and the payload length in its low six bits, and the payload starts at byte 2. For example,
    /// stream 2 sending 10 bytes uses header 0x80 | 0x0A = 0x8A.
    /// </summary>
    public class DeviceStreamCompact : Stream
    {
        /// <summary>
        /// Monitor.Wait treats -1 as an infinite wait, so passing this as the read timeout makes
        /// Read block until a report arrives or the queue is pulsed.
        /// </summary>
        public static readonly int InfiniteReadTimeout = -1;

        /// <summary>
        /// Both defaults are in milliseconds. The write timeout is passed to WriteOutputReport for
        /// each packet, and the read timeout is passed to Monitor.Wait in Read.
        /// </summary>
        public const int DEFAULT_WRITE_TIMEOUT = 5000;
        public const int DEFAULT_READ_TIMEOUT = 10000;

        /// <summary>
        /// Uses the default timeouts and starts queuing reports at once.
        /// </summary>
        public DeviceStreamCompact(HidDevice device, byte streamId) : this(device,streamId,DEFAULT_READ_TIMEOUT,DEFAULT_WRITE_TIMEOUT,true)
        { }

        private HidDevice m_Device;
        private byte m_StreamId;
        private int m_WriteTimeout;
        private int m_ReadTimeout;
        /// <summary>
        /// While false, reports for this stream are dropped instead of queued.
        /// </summary>
        private bool m_Reading;

        /// <summary>
        /// Each entry is a whole input report, header included. The queue is also the lock and
        /// monitor object that guards m_BytesReadFromFirstMessage and lets Read wait for data.
        /// </summary>
        private Queue<byte[]> m_DataQueue = new Queue<byte[]>();

        /// <summary>
        /// Holds how many payload bytes of the head report an earlier Read already consumed. It is
        /// nonzero only when a Read stopped partway through a packet.
        /// </summary>
        private int m_BytesReadFromFirstMessage;

        public DeviceStreamCompact(HidDevice device, byte streamId, int readTimeout, int writeTimeout, bool immediatelyStartReading)
        {
            // The id is stored in the top two bits of the header byte, so only 0 to 3 can be
            // encoded.
            if (streamId > 3)
                throw new ArgumentException("Stream Id exceeds maximum value of 3.", "streamId");
            // 65 is one report id byte, one header byte and 63 payload bytes, which is the most
            // the 6-bit length field can describe.
            if ((device.OutputReportLength > 65) || (device.InputReportLength > 65))
                throw new ArgumentException("Hid Device report length exceeds maximum of 65.", "device");
            // Report lengths come from GetDeviceCapabilities during OpenDevice and are still zero
            // on a device that was never opened, so the lower bound is checked only for a
            // connected device.
            if (device.IsDeviceConnected)
            {
                // Each report needs room for the report id, the header and at least one payload
                // byte.
                if ((device.OutputReportLength < 3) || (device.InputReportLength < 3))
                    throw new ArgumentException("Hid Device report length to small to support stream protocol.", "device");
            }

            m_Device = device;
            m_StreamId = streamId;
            m_ReadTimeout = readTimeout;
            m_WriteTimeout = writeTimeout;
            m_Reading = immediatelyStartReading;
            // The subscription is made here rather than when reading starts, so reports from
            // HidDevice's read thread reach this stream from construction on. Close removes it.
            m_Device.DataReceived += new InputReportDelegate(m_Device_DataReceived);
        }

        public byte StreamId
        {
            get { return m_StreamId; }
        }

        /// <summary>
        /// The top two bits give the id; for example 0x8A &gt;&gt; 6 = 2.
        /// </summary>
        private byte GetStreamId(byte data)
        {
            return (byte)(data >> 6);
        }

        /// <summary>
        /// Index 1 is the header; index 0 is the report id.
        /// </summary>
        private byte GetStreamId(byte[] data)
        {
            return GetStreamId(data[1]);
        }

        /// <summary>
        /// The low six bits give the payload length, 0 to 63; for example 0x8A &amp; 0x3F = 10.
        /// </summary>
        private byte GetPacketLength(byte data)
        {
            return (byte)(data & 0x3F);
        }

        private byte GetPacketLength(byte[] data)
        {
            return GetPacketLength(data[1]);
        }

        /// <summary>
        /// This is called from the hid device even if this is not reading.
        /// </summary>
        private void m_Device_DataReceived(byte[] abData)
        {
            // HidDevice passes null to signal a disconnect. That, reports too short to hold a
            // header, and reports for other stream ids are ignored here.
            if ( abData != null && abData.Length > 2
                && GetStreamId(abData) == m_StreamId
                && !Closed)
            {
                lock(m_DataQueue)
                {
                    // m_Reading is tested under the lock, so StopReadingAndClear cannot clear the
                    // queue between this test and the enqueue.
                    if (m_Reading)
                    {
                        m_DataQueue.Enqueue(abData);
                        // Wakes a Read that is blocked in Monitor.Wait on an empty queue.
                        System.Threading.Monitor.PulseAll(m_DataQueue);
                    }
                }
            }
        }

        /// <summary>
        /// Stream interface.
        /// </summary>
        public override bool CanRead { get { return true; } }

        public override bool CanSeek { get { return false; } }

        public override bool CanWrite { get { return true; } }

        /// <summary>
        /// Set by Close; after that, incoming reports are ignored even if m_Reading is set again.
        /// </summary>
        public bool Closed { get; private set; }

        /// <summary>
        /// Only reports arriving after this call are queued; earlier ones were dropped.
        /// </summary>
        public void StartReading()
        {
            m_Reading = true;
        }

        /// <summary>
        /// The queue and the partial offset are cleared together, so a later Read never applies an
        /// old offset to a new report. PulseAll wakes a blocked Read, which finds the queue empty
        /// and returns 0.
        /// </summary>
        public void StopReadingAndClear()
        {
            lock (m_DataQueue)
            {
                m_Reading = false;
                m_DataQueue.Clear();
                m_BytesReadFromFirstMessage = 0;
                System.Threading.Monitor.PulseAll(m_DataQueue);
            }
        }

        public bool ReadingEnabled
        {
            get { return m_Reading; }
        }

        public override void Flush()
        {
            throw new NotImplementedException();
        }

        public override long Length
        {
            get { throw new NotImplementedException(); }
        }

        public override long Position
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotImplementedException();
        }

        public override void SetLength(long value)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Sends count bytes as packets of at most OutputReportLength - 2 bytes, each as one full
        /// output report. For example, with a 65-byte report, 100 bytes go out as a 63-byte packet
        /// and then a 37-byte packet.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");
            if (!m_Device.IsDeviceConnected)
                throw new IOException("Underlying stream closed. Device not connected.");

            // Writes count bytes, starting at offset.
            byte[] abData = new byte[m_Device.OutputReportLength];
            // The report id byte is 0 in every packet.
            abData[0] = 0;

            // The stream id is shifted into the top two bits and ORed with each packet's size
            // below.
            byte streamData = (byte)(m_StreamId << 6);
            byte packetSize = 0;
            int maxPacketData = m_Device.OutputReportLength - 2;
            
            // The header's length field has only six bits, so a larger payload per report could
            // not be encoded.
            if (maxPacketData > 63)
                throw new Exception("Data payload exceeds maximum[63].");

            int bytesToSend = count;
            int iPackets = 0;

            // Break it down into packets and send.
            while (bytesToSend > 0)
            {
                packetSize = (byte)Math.Min(bytesToSend, maxPacketData);

                abData[1] = (byte)(streamData | packetSize);
                // Every packet except the last is full, so packet n starts at offset + n *
                // maxPacketData in the source buffer.
                Array.Copy(buffer, offset + maxPacketData * iPackets, abData, 2, packetSize);
                // Send
                if (!m_Device.WriteOutputReport(abData, m_WriteTimeout))
                {
                    // The message reports how many packets and bytes were already sent, because
                    // those cannot be taken back.
                    throw new IOException(string.Format("Could not write data. Sent {0} packets equating to {1} bytes.", iPackets, count - bytesToSend));
                }

                iPackets++;
                bytesToSend -= Math.Min(bytesToSend, maxPacketData);
            }
        }

        /// <summary>
        /// Waits at most once, and only when the queue is empty, for up to m_ReadTimeout. It then
        /// copies payload from as many queued reports as fit into count bytes and returns how many
        /// were copied, which may be fewer than count. It returns 0 on timeout, or when it is woken
        /// by StopReadingAndClear or Close with nothing queued.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int iBytesRead = 0;
            lock (m_DataQueue)
            {
                bool timedOut = false;

                if ((m_DataQueue.Count == 0) && !timedOut)
                {
                    // InfiniteReadTimeout will lead to Wait blocking until the value is signalled by
                    //   m_Device_DataReceived running in some other thread.
                    timedOut = !Monitor.Wait(m_DataQueue, m_ReadTimeout);
                }

                if ((m_DataQueue.Count > 0) || !timedOut)
                {
                    while ((count > iBytesRead) && (m_DataQueue.Count > 0))
                    {
                        byte[] msgData = m_DataQueue.Peek();
                        // This is the payload still unread in the head report; for example, header
                        // length 10 with 4 bytes already read leaves 6.
                        int packetSize = GetPacketLength(msgData) - m_BytesReadFromFirstMessage;
                        int read = Math.Min(count - iBytesRead, packetSize);
                        // The + 2 skips the report id and header bytes to reach the payload.
                        Array.Copy(msgData, m_BytesReadFromFirstMessage + 2, buffer, offset + iBytesRead, read);
                        iBytesRead += read;
                        // When the caller's space ran out mid-packet, the report stays at the head
                        // and the offset advances. For example, 6 remaining with room for 4 leaves
                        // the offset at 8 and 2 bytes for the next Read. Otherwise the report is
                        // dequeued and the offset resets.
                        if (read < packetSize)
                        {
                            m_BytesReadFromFirstMessage += read;
                        }
                        else
                        {
                            m_BytesReadFromFirstMessage = 0;
                            m_DataQueue.Dequeue();
                        }
                    }
                }
            }

            return iBytesRead;
        }

        /// <summary>
        /// Gives a snapshot only; a report can arrive, or a Read can drain the queue, right after
        /// the lock is released.
        /// </summary>
        public bool IsDataAvailable
        {
            get
            {
                bool fHasData;
                lock (m_DataQueue)
                {
                    fHasData = (m_DataQueue.Count > 0);
                }
                return fHasData;
            }
        }

        /// <summary>
        /// Sums the length fields of every queued report and subtracts what was already consumed
        /// from the head. For example, reports of 10 and 5 bytes with 4 consumed give 11.
        /// </summary>
        public int GetBytesAvailable()
        {
            int iBytesAvailable = 0;
            lock (m_DataQueue)
            {
                foreach (byte[] msgData in m_DataQueue)
                {
                    iBytesAvailable += GetPacketLength(msgData);
                }
                iBytesAvailable -= m_BytesReadFromFirstMessage;
            }
            return iBytesAvailable;
        }

        /// <summary>
        /// Closed and m_Reading are set first so a callback already in flight drops its report. The
        /// stream then unsubscribes and clears the queue, and the pulse makes a blocked Read return
        /// 0. The HidDevice itself is left open.
        /// </summary>
        public override void Close()
        {
            Closed = true;
            m_Reading = false;
            m_Device.DataReceived -= m_Device_DataReceived;
            lock (m_DataQueue)
            {
                m_DataQueue.Clear();
                System.Threading.Monitor.PulseAll(m_DataQueue);
            }
            base.Close();
        }
    }

    /// <summary>
    /// Owns one Windows HID device. It opens separate overlapped read and write handles, learns the
    /// report lengths from the device capabilities, and reads on a background thread that raises
    /// DataReceived. Native events, OVERLAPPED blocks and the read buffer are allocated lazily and
    /// released in Close.
    /// </summary>
    public class HidDevice
    {
        #region Win32API

        //Win32 API constants for SetupDiGetClassDevs
        internal const int DIGCF_PRESENT = 0x02;
        /// <summary>
        /// Together with DIGCF_PRESENT, this limits SetupDiGetClassDevs to interfaces of currently
        /// present devices in the given interface class.
        /// </summary>
        internal const int DIGCF_DEVICEINTERFACE = 0x10;

        #endregion

        #region Variables

        /// <summary>
        /// Mirrors the native HIDD_ATTRIBUTES layout. Size must be set to the struct size before
        /// HidD_GetAttributes fills it.
        /// </summary>
        internal struct HIDD_ATTRIBUTES
        {
            internal int Size;
            internal ushort VendorID;
            internal ushort ProductID;
            internal ushort VersionNumber;
        }

        /// <summary>
        /// Mirrors the native HIDP_CAPS layout, where Reserved is a fixed array of 17 shorts. Only
        /// the input and output report lengths are used, and those counts include the report id
        /// byte.
        /// </summary>
        internal struct HIDP_CAPS
        {
            internal short Usage;
            internal short UsagePage;
            internal short InputReportByteLength;
            internal short OutputReportByteLength;
            internal short FeatureReportByteLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            internal short[] Reserved;
            internal short NumberLinkCollectionNodes;
            internal short NumberInputButtonCaps;
            internal short NumberInputValueCaps;
            internal short NumberInputDataIndices;
            internal short NumberOutputButtonCaps;
            internal short NumberOutputValueCaps;
            internal short NumberOutputDataIndices;
            internal short NumberFeatureButtonCaps;
            internal short NumberFeatureValueCaps;
            internal short NumberFeatureDataIndices;
        }

        /// <summary>
        /// Mirrors SP_DEVICE_INTERFACE_DATA; cbSize is set before each enumeration call.
        /// </summary>
        internal struct SP_DEVICE_INTERFACE_DATA
        {
            internal Int32 cbSize;
            internal Guid InterfaceClassGuid;
            internal Int32 Flags;
            internal IntPtr Reserved;
        }

        private string _sDevicePath;

        /// <summary>
        /// Both lengths are zero until GetDeviceCapabilities runs during OpenDevice.
        /// </summary>
        private ushort _iInputReportLength;
        private ushort _iOutputReportLength;

        private SafeFileHandle _hFileRead = null;

        /// <summary>
        /// This private backing event is invoked by OnDataReceived; the public DataReceived
        /// forwards subscriptions to it.
        /// </summary>
        private event InputReportDelegate _DataReceivedEvent;
        public event InputReportDelegate DataReceived
        {
            add
            {
                _DataReceivedEvent += value;
            }
            remove
            {
                _DataReceivedEvent -= value;
            }
        }

        /// <summary>
        /// These flags are volatile because the read thread polls them while other threads set them
        /// in Close and StartReadingInputReports.
        /// </summary>
        private volatile bool _fStopReading = false;
        private volatile bool _fDeviceConnected = false;

        private Thread _ReadThread;

        /// <summary>
        /// This is the wait, in milliseconds, per event wait in the read loop. It bounds how soon
        /// the thread notices _fStopReading, not how long it waits for data.
        /// </summary>
        private int _iReadTimeOut = 1000;

        /// <summary>
        /// The read event, OVERLAPPED block and buffer live in unmanaged memory because the pending
        /// ReadFile writes to them after the call returns. The buffer holds 512 input reports.
        /// </summary>
        private IntPtr _hReadEvent = IntPtr.Zero;
        private NativeOverlapped _OverlappedRead;
        private IntPtr _pOverlappedRead = IntPtr.Zero;
        private IntPtr _pReadData = IntPtr.Zero;

        /// <summary>
        /// The write event and OVERLAPPED block are created once by PrepareForWriting and reused by
        /// every write until Close frees them.
        /// </summary>
        private IntPtr _hWriteEvent = IntPtr.Zero;
        private NativeOverlapped _OverlappedWrite;
        private IntPtr _pOverlappedWrite = IntPtr.Zero;
        // Writers share the OVERLAPPED and its event, so one write runs at a time.
        private readonly object _WriteLock = new object();
        private SafeFileHandle _hFileWrite = null;


        #endregion
        #region Win32 API Imports

        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevs", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr SetupDiGetClassDevs(
            ref Guid ClassGuid,
            IntPtr Enumerator,
            IntPtr hwndParent,
            Int32 Flags
        );

        [DllImport("setupapi.dll", EntryPoint = "SetupDiEnumDeviceInterfaces", SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInterfaces(
               IntPtr DeviceInfoSet,
               IntPtr DeviceInfoData,
            ref Guid InterfaceClassGuid,
               Int32 MemberIndex,
            ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData
        );

        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetail", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceInterfaceDetail(
               IntPtr DeviceInfoSet,
            ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData,
               IntPtr DeviceInterfaceDetailData,
               Int32 DeviceInterfaceDetailDataSize,
            ref Int32 RequiredSize,
               IntPtr DeviceInfoData
        );

        [DllImport("setupapi.dll", EntryPoint = "SetupDiDestroyDeviceInfoList", SetLastError = true)]
        internal static extern Int32 SetupDiDestroyDeviceInfoList(
               IntPtr DeviceInfoSet
        );

        [DllImport("hid.dll", EntryPoint = "HidD_GetAttributes", SetLastError = true)]
        internal static extern bool HidD_GetAttributes(
               SafeFileHandle HidDeviceObject,
            ref HIDD_ATTRIBUTES Attributes
        );

        [DllImport("hid.dll", EntryPoint = "HidD_GetPreparsedData", SetLastError = true)]
        internal static extern bool HidD_GetPreparsedData(
               SafeFileHandle HidDeviceObject,
            ref IntPtr PreparsedData
        );

        [DllImport("hid.dll", EntryPoint = "HidP_GetCaps", SetLastError = true)]
        internal static extern int HidP_GetCaps(
                IntPtr PreparsedData,
            ref HIDP_CAPS Capabilities
        );

        [DllImport("hid.dll", EntryPoint = "HidD_FreePreparsedData", SetLastError = true)]
        internal static extern bool HidD_FreePreparsedData(
               IntPtr PreparsedData
        );

        [DllImport("hid.dll", EntryPoint = "HidD_FlushQueue", SetLastError = true)]
        internal static extern bool HidD_FlushQueue(
               SafeFileHandle HidDeviceObject
        );

        [DllImport("hid.dll", EntryPoint = "HidD_SetNumInputBuffers", SetLastError = true)]
        internal static extern bool HidD_SetNumInputBuffers(
               SafeFileHandle HidDeviceObject,
               Int32 NumberBuffers
        );

        #endregion

        #region Properties

        /// <summary>
        /// This is true only between a fully successful OpenDevice and the next Close.
        /// </summary>
        public bool IsDeviceConnected
        {
            get { return _fDeviceConnected; }
        }

        public UInt16 InputReportLength
        {
            get { return _iInputReportLength; }
        }

        public UInt16 OutputReportLength
        {
            get { return _iOutputReportLength; }
        }

        #endregion

        #region Methods
        public HidDevice()
        {
        }

        /// <summary>
        /// Creates the auto-reset write event and the unmanaged OVERLAPPED on first use and copies
        /// the struct into native memory once. Later calls do nothing until Close zeroes
        /// _hWriteEvent.
        /// </summary>
        private void PrepareForWriting()
        {
            if (_hWriteEvent == IntPtr.Zero)
            {
                _hWriteEvent = FileIO.CreateEvent(IntPtr.Zero, false, false, "");

                _OverlappedWrite = new NativeOverlapped();
                _pOverlappedWrite = Marshal.AllocHGlobal(Marshal.SizeOf(_OverlappedWrite));

                _OverlappedWrite.OffsetLow = 0;
                _OverlappedWrite.OffsetHigh = 0;
                _OverlappedWrite.EventHandle = _hWriteEvent;

                Marshal.StructureToPtr(_OverlappedWrite, _pOverlappedWrite, false);
            }

        }

        /// <summary>
        /// Writes exactly one output report. It returns false, without touching the device, when
        /// not connected or when abData is not one report long. It throws HIDException if WriteFile
        /// fails outright. Otherwise it waits up to iTimeOut for completion, and success requires
        /// the full report length to have been written.
        /// </summary>
        public bool WriteOutputReport(byte[] abData, Int32 iTimeOut)
        {
            bool fSuccess = false;
            Int32 iNumBytesWritten = 0;

            if (!_fDeviceConnected)
                return false;

            if (abData.Length != _iOutputReportLength)
                return false;

            GCHandle myData = new GCHandle();
            Monitor.Enter(_WriteLock);
            try
            {
                // Under the lock, so that two first writes do not both make the OVERLAPPED.
                PrepareForWriting();

                // The buffer is pinned so the garbage collector cannot move it while the driver
                // reads from it.
                myData = GCHandle.Alloc(abData, GCHandleType.Pinned);

                fSuccess = FileIO.WriteFile(
                       _hFileWrite,
                       myData.AddrOfPinnedObject(),
                       abData.Length,
                       IntPtr.Zero,
                       _pOverlappedWrite
                );

                if (!fSuccess)
                {
                    Int32 iLastError = Marshal.GetLastWin32Error();

                    if (iLastError == FileIO.ERROR_DEVICE_NOT_CONNECTED)
                    {
                        throw new HIDException("Device has disconnected.");
                    }
                    else if (iLastError != FileIO.ERROR_IO_PENDING)
                    {
                        //this is some other error, not just an async write in progress
                        throw new HIDException("ReadFile returned an unhandled error!");
                    }

                    // This is reached only for ERROR_IO_PENDING. When WriteFile completes at once,
                    // fSuccess is already true and the method returns directly.
                    Int32 iEvent = FileIO.WaitForSingleObject(_hWriteEvent, iTimeOut);

                    switch (iEvent)
                    {
                        case FileIO.WAIT_OBJECT_0:
                            //signalled, get the results
                            fSuccess = FileIO.GetOverlappedResult(_hFileWrite, _pOverlappedWrite, ref iNumBytesWritten, false)
                                && iNumBytesWritten == _iOutputReportLength;
                            break;
                        case FileIO.WAIT_TIMEOUT:
                            //didn't get signalled, cancel and check whether the write still completed
                            FileIO.CancelIo(_hFileWrite);
                            iEvent = FileIO.WaitForSingleObject(_hWriteEvent, iTimeOut);
                            if (iEvent == FileIO.WAIT_OBJECT_0
                                && FileIO.GetOverlappedResult(_hFileWrite, _pOverlappedWrite, ref iNumBytesWritten, false)
                                && iNumBytesWritten == _iOutputReportLength)
                            {
                                fSuccess = true;
                            }
                            break;
                        default:
                            // The wait itself failed, so the pending write is cancelled and
                            // fSuccess stays false.
                            FileIO.CancelIo(_hFileWrite);
                            break;
                    }
                }

                return fSuccess;
            }
            finally
            {
                // The buffer is unpinned and the lock released on every path, including the
                // exceptions thrown above.
                if (myData.IsAllocated)
                    myData.Free();
                Monitor.Exit(_WriteLock);
            }
        }

        public bool ReadingStarted
        {
            get
            {
                // This stays true after the thread has ended on its own unless _fStopReading was
                // set, which Close always does.
                return _ReadThread != null && !_fStopReading;
            }
        }

        /// <summary>
        /// Does nothing unless a read handle is open, the device is connected, and no live read
        /// thread is already running. The timeout is stored for the thread's loop.
        /// </summary>
        public void StartReadingInputReports(Int32 iReadTimeOut)
        {
            // Start the thread reading the device.
            if (_hFileRead == null)
                return;
            if (!_fDeviceConnected)
                return;
            if (_ReadThread != null && _ReadThread.IsAlive && !_fStopReading) // Already started
                return;

            // Go.
            _iReadTimeOut = iReadTimeOut;
            _fStopReading = false;
            _ReadThread = new Thread(ReadInputReports);
            // A background thread, so it does not keep the process alive at exit.
            _ReadThread.IsBackground = true;
            _ReadThread.Start();
        }

        /// <summary>
        /// Can be called from any thread, including the read thread itself when it detects a
        /// disconnect. The flags are cleared first so the read loop leaves after its current wait.
        /// </summary>
        public void Close()
        {
            _fStopReading = true;
            _fDeviceConnected = false;
            _sDevicePath = null;

            // Wait for thread to stop.
            // First, as a read thread that has seen the device go closes it too, and the handles
            // must not be used here meanwhile (CancelIo cancels only the calling thread's I/O).
            if (_ReadThread != null && Thread.CurrentThread != _ReadThread)
            {
                // Joining is skipped on the read thread itself, since a thread cannot wait for
                // itself to end. How fast the join returns depends on _iReadTimeOut.
                _ReadThread.Join(10000); // Wait up to 10 seconds.
                _ReadThread = null;
            }

            // CancelIo affects only I/O started by the calling thread, which is why the read
            // thread was waited for first.
            if (_hFileRead != null)
                FileIO.CancelIo(_hFileRead);
            if (_hFileWrite != null)
                FileIO.CancelIo(_hFileWrite);

            if (_hReadEvent != IntPtr.Zero)
            {
                FileIO.CloseHandle(_hReadEvent);
            }
            // Zeroed pointers and events make PrepareForReading and PrepareForWriting allocate
            // again after the next OpenDevice.
            _hReadEvent = IntPtr.Zero;
            if (_pReadData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_pReadData);
            }
            _pReadData = IntPtr.Zero;
            if (_pOverlappedRead != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_pOverlappedRead);
            }
            _pOverlappedRead = IntPtr.Zero;
            if (_hFileRead != null)
            {
                _hFileRead.Close();
            }
            _hFileRead = null;

            if (_hWriteEvent != IntPtr.Zero)
            {
                FileIO.CloseHandle(_hWriteEvent);
            }
            _hWriteEvent = IntPtr.Zero;
            if (_pOverlappedWrite != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_pOverlappedWrite);
            }
            _pOverlappedWrite = IntPtr.Zero;
            if (_hFileWrite != null)
            {
                _hFileWrite.Close();
            }
            _hFileWrite = null;
        }

        /// <summary>
        /// Runs on the read thread, and handlers run synchronously. A slow handler therefore delays
        /// the next ReadFile, while the driver's input buffers keep filling.
        /// </summary>
        protected virtual void OnDataReceived(byte[] data)
        {
            if (_DataReceivedEvent != null)
                _DataReceivedEvent(data);
        }

        /// <summary>
        /// Body of the read thread. It loops until _fStopReading is set. On a null read or a
        /// HIDException it sends null to listeners and closes the device.
        /// </summary>
        private void ReadInputReports()
        {
            try
            {
                while (!_fStopReading)
                {
                    // Passing true makes ReadInputReport keep waiting across timeouts until data
                    // arrives, a stop is requested, or the read fails.
                    byte[] abData = ReadInputReport(_iReadTimeOut, true);
                    if (abData != null)
                    {
                        // Separate longer blocks of data into input_packet_length chunks.

                        for (int i = 0; i < abData.Length; i += _iInputReportLength)
                        {
                            byte[] bData = new byte[_iInputReportLength];
                            Array.Copy(abData, i, bData, 0, _iInputReportLength);
                            OnDataReceived(bData);
                        }
                    }
                    else
                    {
                        // device disconnected? notify listeners                    
                        OnDataReceived(null);
                        Close();
                    }
                }
            }
            catch (HIDException)
            {
                // device disconnected? notify listeners                    
                OnDataReceived(null);
                Close();
            }
        }

        /// <summary>
        /// Allocates the read event, a buffer of 512 input reports and the OVERLAPPED block once.
        /// It uses _iInputReportLength, so it runs only after OpenDevice has read the capabilities,
        /// which holds because the read thread starts only when connected.
        /// </summary>
        private void PrepareForReading()
        {
            if (_hReadEvent == IntPtr.Zero)
            {
                _hReadEvent = FileIO.CreateEvent(IntPtr.Zero, false, false, "");

                _OverlappedRead = new NativeOverlapped();
                _pReadData = Marshal.AllocHGlobal(_iInputReportLength * 512);                
                _pOverlappedRead = Marshal.AllocHGlobal(Marshal.SizeOf(_OverlappedRead));

                _OverlappedRead.OffsetLow = 0;
                _OverlappedRead.OffsetHigh = 0;
                _OverlappedRead.EventHandle = _hReadEvent;

                Marshal.StructureToPtr(_OverlappedRead, _pOverlappedRead, false);
            }
        }

        /// <summary>
        /// Issues one overlapped ReadFile into the shared buffer. It returns a copy of the bytes
        /// read, or null when the read fails, times out without looping, or stops. It throws
        /// HIDException on disconnect or on an unexpected immediate error.
        /// </summary>
        private byte[] ReadInputReport(Int32 iTimeOut, bool fLoopUntilSignalled)
        {
            bool fSuccess = false;
            Int32 iNumBytesRead = 0;

            PrepareForReading();

            fSuccess = FileIO.ReadFile(
                   _hFileRead,
                   _pReadData,
                   _iInputReportLength * 512,
                   IntPtr.Zero,
                   _pOverlappedRead
            );

            if (!fSuccess)
            {
                Int32 iLastError = Marshal.GetLastWin32Error();

                if (iLastError == FileIO.ERROR_DEVICE_NOT_CONNECTED)
                {
                    throw new HIDException("Device has disconnected.");
                }
                else if (iLastError != FileIO.ERROR_IO_PENDING)
                {
                    throw new HIDException("ReadFile returned an unhandled error!");
                }

                //ReadFile can complete async, wait for it to finish
                do
                {
                    // The event is auto-reset, so each wait consumes one completion signal.
                    Int32 iEvent = FileIO.WaitForSingleObject(_hReadEvent, iTimeOut);

                    switch (iEvent)
                    {
                        case FileIO.WAIT_OBJECT_0: //signalled, get the results
                            // Only a nonzero whole number of reports counts as success. Any other
                            // completed result returns null at once.
                            if ( FileIO.GetOverlappedResult(_hFileRead, _pOverlappedRead, ref iNumBytesRead, false)
                                && iNumBytesRead!=0 && (iNumBytesRead % _iInputReportLength)==0 )
                            {
                                fSuccess = true;
                                // This break leaves only the switch; the loop condition then sees
                                // fSuccess and ends.
                                break;
                            }
                            return null;
                        case FileIO.WAIT_TIMEOUT:
                            //didn't get signalled
                            break;
                        default:
                            // The wait failed, so the read is cancelled. If the loop continues,
                            // the next wait sees the cancelled read's completion, and its failed
                            // result returns null.
                            FileIO.CancelIo(_hFileRead);
                            break;
                    }

                } while (!_fStopReading && fLoopUntilSignalled && !fSuccess);
            }
            else
            {
                // Even on synchronous completion, GetOverlappedResult supplies the byte count,
                // since ReadFile was given no count pointer.
                fSuccess =  FileIO.GetOverlappedResult(_hFileRead,
                           _pOverlappedRead, ref iNumBytesRead, false)
                           && iNumBytesRead != 0 && (iNumBytesRead % _iInputReportLength) == 0;
            }

            if (fSuccess)
            {
                //copy the returned data into the results
                byte[] abBuffer = new byte[iNumBytesRead];
                Marshal.Copy(_pReadData, abBuffer, 0, iNumBytesRead);
                return abBuffer;
            }
            else
            {
                FileIO.CancelIo(_hFileRead);
                return null;
            }
        }

        /// <summary>
        /// Enumerates every present HID interface by index until SetupDiEnumDeviceInterfaces
        /// returns false, which also happens when the list is exhausted. It returns their device
        /// paths, or an empty array if there are none.
        /// </summary>
        public static string[] GetAllDevicePaths()
        {
            List<string> oList = new List<string>();

            Guid guidHIDInterface = default(Guid);
            IntPtr hDeviceInfoSet = IntPtr.Zero;
            SP_DEVICE_INTERFACE_DATA oInterface = default(SP_DEVICE_INTERFACE_DATA);
            Int32 iMemberIndex = 0;
            string sDevicePath = null;

            try
            {
                //get the device interface guid used by all hid devices
                guidHIDInterface = HIDGuid.GetHidGuid();

                // return a handle to a device information set that contains requested device information elements for a local computer.
                hDeviceInfoSet = SetupDiGetClassDevs(
                    ref guidHIDInterface,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    DIGCF_DEVICEINTERFACE | DIGCF_PRESENT
                );
                // -1 is INVALID_HANDLE_VALUE, returned by SetupDiGetClassDevs on failure.
                if (hDeviceInfoSet.ToInt64() == -1)
                {
                    throw new HIDException("Invalid handle returned calling SetupDiGetClassDevs");
                }

                while (true)
                {
                    oInterface.cbSize = Marshal.SizeOf(oInterface);
                    // retrieves information about a device interface
                    bool interfaceEnum = SetupDiEnumDeviceInterfaces(
                          hDeviceInfoSet,
                          IntPtr.Zero,
                       ref guidHIDInterface,
                          iMemberIndex,
                       ref oInterface
                    );
                    // if interface enumerator failed return completed list
                    if (!interfaceEnum) break;

                    sDevicePath = GetDeviceInterfacePath(hDeviceInfoSet, ref oInterface);

                    oList.Add(sDevicePath);

                    iMemberIndex++;
                }
            }
            finally
            {
                // The device info list is destroyed even when GetDeviceInterfacePath throws
                // partway through enumeration.
                if (hDeviceInfoSet != IntPtr.Zero && hDeviceInfoSet.ToInt64() != -1)
                {
                    //SetupDiGetClassDevs returns a handle that must be released with a call to SetupDiDestroyDeviceInfoList when it is no longer needed.
                    SetupDiDestroyDeviceInfoList(hDeviceInfoSet);
                }
            }

            return oList.ToArray();
        }

        /// <summary>
        /// Uses the same enumeration as GetAllDevicePaths but keeps only paths whose vendor and
        /// product ids match. Devices that cannot be opened for the check are left out.
        /// </summary>
        public static string[] GetDevicePaths(uint vendorId, uint productId)
        {
            List<string> oList = new List<string>();

            Guid guidHIDInterface = default(Guid);
            IntPtr hDeviceInfoSet = IntPtr.Zero;
            SP_DEVICE_INTERFACE_DATA oInterface = default(SP_DEVICE_INTERFACE_DATA);
            Int32 iMemberIndex = 0;
            string sDevicePath = null;

            try
            {

                //get the device interface guid used by all hid devices
                guidHIDInterface = HIDGuid.GetHidGuid();

                // return a handle to a device information set that contains requested device information elements for a local computer.
                hDeviceInfoSet = SetupDiGetClassDevs(
                    ref guidHIDInterface,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    DIGCF_DEVICEINTERFACE | DIGCF_PRESENT
                );
                if (hDeviceInfoSet.ToInt64() == -1)
                {
                    throw new HIDException("Invalid handle returned calling SetupDiGetClassDevs");
                }

                while (true)
                {
                    oInterface.cbSize = Marshal.SizeOf(oInterface);
                    // retrieves information about a device interface
                    bool interfaceEnum = SetupDiEnumDeviceInterfaces(
                          hDeviceInfoSet,
                          IntPtr.Zero,
                       ref guidHIDInterface,
                          iMemberIndex,
                       ref oInterface
                    );

                    // if interface enumerator failed return completed list
                    if (!interfaceEnum) break;

                    sDevicePath = GetDeviceInterfacePath(hDeviceInfoSet, ref oInterface);

                    if (VerifyDeviceId(sDevicePath, vendorId, productId))
                    {
                        oList.Add(sDevicePath);
                    }

                    iMemberIndex++;
                }
            }
            finally
            {
                if (hDeviceInfoSet != IntPtr.Zero && hDeviceInfoSet.ToInt64() != -1)
                {
                    //SetupDiGetClassDevs returns a handle that must be released with a call to SetupDiDestroyDeviceInfoList when it is no longer needed.
                    SetupDiDestroyDeviceInfoList(hDeviceInfoSet);
                }
            }

            return oList.ToArray();
        }

        /// <summary>
        /// Closes any connected device first, then opens the read and write handles, reads the
        /// report lengths and sets the driver's input buffer count. The device is marked connected
        /// only after all of that succeeds. Any failure closes everything and returns false, as
        /// does a null path.
        /// </summary>
        public virtual bool OpenDevice(string devicePath)
        {
            try
            {
                if (_fDeviceConnected)
                    Close();

                _sDevicePath = devicePath;

                if (_sDevicePath == null)
                {
                    _fDeviceConnected = false;
                    return false;
                }

                _hFileRead = FileIO.CreateFile(
                       _sDevicePath,
                       FileIO.GENERIC_READ,
                       FileIO.FILE_SHARE_READ | FileIO.FILE_SHARE_WRITE,
                       IntPtr.Zero,
                       FileIO.OPEN_EXISTING,
                       FileIO.FILE_FLAG_OVERLAPPED,
                       0
               );

                if (_hFileRead.IsInvalid)
                {
                    Close();
                    return false; //couldn't open file, must be missing
                }

                _hFileWrite = FileIO.CreateFile(
                       _sDevicePath,
                       FileIO.GENERIC_WRITE,
                       FileIO.FILE_SHARE_READ | FileIO.FILE_SHARE_WRITE,
                       IntPtr.Zero,
                       FileIO.OPEN_EXISTING,
                       FileIO.FILE_FLAG_OVERLAPPED,
                       0
               );

                if (_hFileWrite.IsInvalid)
                {
                    Close();
                    return false; //couldn't open file, must be missing
                }

                // The lengths must be known before _fDeviceConnected is set, because
                // WriteOutputReport and DeviceStreamCompact check against them.
                GetDeviceCapabilities();

                SetBufferSizeToMaximum();

                _fDeviceConnected = true;
                return true;
            }
            catch (HIDException)
            {
                Close();
                return false;
            }
        }

        /// <summary>
        /// Calls HidD_FlushQueue to discard input reports already buffered by the driver for the
        /// read handle.
        /// </summary>
        public void ClearInputReportBuffers()
        {
            if (!_hFileRead.IsInvalid)
            {
                HidD_FlushQueue(_hFileRead);
            }
        }

        /// <summary>
        /// Opens the path with no read or write access, only to query its attributes. The handle is
        /// always closed in finally. Because the ids are compared as uint against ushort fields, an
        /// id above 0xFFFF never matches.
        /// </summary>
        private static bool VerifyDeviceId(string sPath, uint iVendorId, uint iProductId)
        {
            SafeFileHandle hFile = null;
            HIDD_ATTRIBUTES oAttributes;

            oAttributes = new HIDD_ATTRIBUTES();

            try
            {
                hFile = FileIO.CreateFile(
                       sPath,
                       0,
                       FileIO.FILE_SHARE_READ | FileIO.FILE_SHARE_WRITE,
                       IntPtr.Zero,
                       FileIO.OPEN_EXISTING,
                       0,
                       0
               );

                if (hFile.IsInvalid)
                {
                    return false;
                }

                oAttributes.Size = Marshal.SizeOf(oAttributes);
                if (HidD_GetAttributes(hFile, ref oAttributes))
                {
                    if ((oAttributes.VendorID == iVendorId) && (oAttributes.ProductID == iProductId))
                    {
                        return true;
                    }
                    else return false;
                }
                else
                {
                    return false;
                }
            }
            finally
            {
                if (hFile != null)
                {
                    hFile.Close();
                }
            }
        }

        /// <summary>
        /// Uses the usual two-call pattern: the first call, given no buffer, only reports the
        /// required size and its false result is ignored. The buffer is then allocated, its cbSize
        /// header set, and the second call fills in the path.
        /// </summary>
        private static string GetDeviceInterfacePath(IntPtr hDeviceInfoSet, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData)
        {
            Int32 iBufferSize = 0;
            IntPtr pDetailsData = IntPtr.Zero;

            try
            {
                // pass null to request the size required
                SetupDiGetDeviceInterfaceDetail(
                    hDeviceInfoSet,
                 ref deviceInterfaceData,
                    IntPtr.Zero,
                    0,
                 ref iBufferSize,
                    IntPtr.Zero
                );

                pDetailsData = Marshal.AllocHGlobal(iBufferSize);
                // cbSize must be the size of the fixed SP_DEVICE_INTERFACE_DETAIL_DATA header, not
                // the buffer size. That is 4 plus one character on 32-bit processes, and 8 on
                // 64-bit processes because of struct padding.
                Marshal.WriteInt32(pDetailsData, IntPtr.Size == 4 ? 4 + Marshal.SystemDefaultCharSize : 8);

                bool detailEnum = SetupDiGetDeviceInterfaceDetail(
                    hDeviceInfoSet,
                 ref deviceInterfaceData,
                    pDetailsData,
                    iBufferSize,
                 ref iBufferSize,
                    IntPtr.Zero
                );

                if (!detailEnum)
                {
                    throw new HIDException("Error calling SetupDiGetDeviceInterfaceDetail " + Marshal.GetLastWin32Error());
                }

                // The path string starts right after the 4-byte cbSize field.
                IntPtr pToDevicePath = new IntPtr(pDetailsData.ToInt64() + 4);

                return Marshal.PtrToStringAuto(pToDevicePath);
            }
            finally
            {
                if (pDetailsData != IntPtr.Zero) Marshal.FreeHGlobal(pDetailsData);
            }
        }

        /// <summary>
        /// Gets the preparsed data for the read handle, reads the report lengths from HidP_GetCaps,
        /// and frees the preparsed data in finally. A zero result from HidP_GetCaps is treated as
        /// failure, and OpenDevice handles the resulting HIDException.
        /// </summary>
        private void GetDeviceCapabilities()
        {
            IntPtr PreparsedData = IntPtr.Zero;
            Int32 iResult = 0;
            HIDP_CAPS oCaps;

            oCaps = new HIDP_CAPS();

            try
            {
                //get a handle to the device
                HidD_GetPreparsedData(_hFileRead, ref PreparsedData);

                //fill a caps structure
                iResult = HidP_GetCaps(PreparsedData, ref oCaps);

                if (iResult != 0)
                {
                    //set the size of the reports
                    _iInputReportLength = (UInt16)oCaps.InputReportByteLength;
                    _iOutputReportLength = (UInt16)oCaps.OutputReportByteLength;
                }
                else
                {
                    throw new HIDException("Error getting the device capabilities!");
                }
            }
            finally
            {
                if (PreparsedData != IntPtr.Zero)
                {
                    HidD_FreePreparsedData(PreparsedData);
                }
            }
        }

        /// <summary>
        /// Asks the driver to buffer 512 input reports, matching the read buffer, and falls back to
        /// 200 if that is refused. The second result is ignored, so opening the device succeeds
        /// either way.
        /// </summary>
        private void SetBufferSizeToMaximum()
        {
            bool bSuccess = false;

            bSuccess = HidD_SetNumInputBuffers(_hFileRead, 512);

            if (!bSuccess)
            {
                bSuccess = HidD_SetNumInputBuffers(_hFileRead, 200);
            }
        }

        #endregion

    }
}
