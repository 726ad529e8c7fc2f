/*
 * Returns the absolute index of the first byte equal to c's low byte within [startIndex,
 * startIndex+maxLength), or -1.
 */
namespace SyncApp.Proxy.Authentication
{
    internal static class HttpUtil
    {
        internal static int FindIndexOf(char c, byte[] data, int startIndex, int maxLength)
        {
            byte match = (byte)c;
            for (int i = startIndex; i < (startIndex + maxLength); i++)
            {
                if (data[i] == match)
                    return i;
            }
            return -1;
        }

    }
}
