/*
 * Declares the kernel32 calls and constants for opening a device and doing overlapped reads and
 * writes, waiting on events for completion.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace IXVOTO
{
    /// <summary>
    /// kernel32 file and event calls for overlapped device I/O.
    /// </summary>
    internal static class FileIO
    {
        internal const uint GENERIC_READ = 0x80000000;
        internal const uint GENERIC_WRITE = 0x40000000;
        internal const uint FILE_SHARE_READ = 0x00000001;
        internal const uint FILE_SHARE_WRITE = 0x00000002;
        internal const uint OPEN_EXISTING = 3;
        /// <summary>
        /// Same value as GENERIC_WRITE, but it goes in the flags argument, not the access mask.
        /// </summary>
        internal const uint FILE_FLAG_OVERLAPPED = 0x40000000;
        internal const int WAIT_OBJECT_0 = 0;
        internal const int WAIT_TIMEOUT = 0x102;
        /// <summary>
        /// Last error after ReadFile or WriteFile return false on an overlapped handle: the
        /// operation is still running, not failed.
        /// </summary>
        internal const int ERROR_IO_PENDING = 997;
        internal const int ERROR_DEVICE_NOT_CONNECTED = 1167;

        /// <summary>
        /// On failure the returned handle is invalid; Marshal.GetLastWin32Error gives the reason
        /// since SetLastError is set.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern SafeFileHandle CreateFile(
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            int hTemplateFile
        );

        /// <summary>
        /// With an overlapped handle the buffer and OVERLAPPED memory must stay valid until the
        /// operation completes or is cancelled.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool ReadFile(
            SafeFileHandle hFile,
            IntPtr lpBuffer,
            int nNumberOfBytesToRead,
            IntPtr lpNumberOfBytesRead,
            IntPtr lpOverlapped
        );

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool WriteFile(
            SafeFileHandle hFile,
            IntPtr lpBuffer,
            int nNumberOfBytesToWrite,
            IntPtr lpNumberOfBytesWritten,
            IntPtr lpOverlapped
        );

        /// <summary>
        /// Returns a raw handle, zero on failure, that must be released with CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr CreateEvent(
            IntPtr lpEventAttributes,
            bool bManualReset,
            bool bInitialState,
            string lpName
        );

        /// <summary>
        /// Returns WAIT_OBJECT_0 when signalled or WAIT_TIMEOUT after dwMilliseconds.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern int WaitForSingleObject(IntPtr hHandle, int dwMilliseconds);

        /// <summary>
        /// With bWait true it blocks until the operation finishes; lpNumberOfBytesTransferred then
        /// holds the count.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetOverlappedResult(
            SafeFileHandle hFile,
            IntPtr lpOverlapped,
            ref int lpNumberOfBytesTransferred,
            bool bWait
        );

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CancelIo(SafeFileHandle hFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr hObject);
    }
}
