using System;
using System.Runtime.InteropServices;

namespace IXVOTO
{
    internal static class HIDGuid
    {
        [DllImport("hid.dll", SetLastError = true)]
        private static extern void HidD_GetHidGuid(ref Guid HidGuid);

        /// <summary>
        /// The device interface class GUID of all HID devices.
        /// </summary>
        internal static Guid GetHidGuid()
        {
            Guid guid = Guid.Empty;
            HidD_GetHidGuid(ref guid);
            return guid;
        }
    }
}
