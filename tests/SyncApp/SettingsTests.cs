/*
 * Checks that stored ProxyType values 0, 1 and 2 map to the enum value with that number and that
 * an unknown 7 falls back to 1.
 */
using Xunit;
using AppSettings = SyncApp.Settings;
using StoredSettings = SyncApp.Properties.Settings;

namespace Tests.App
{
    [Collection("Settings")]
    public class SettingsTests
    {
        // expected: 0 NoProxy, 1 SystemProxy, 2 ManualProxy
        [Theory]
        [InlineData(0, 0)]
        [InlineData(1, 1)]
        [InlineData(2, 2)]
        [InlineData(7, 1)]
        public void StoredProxyTypeIsMapped(int stored, int expected)
        {
            int saved = StoredSettings.Default.ProxyType;
            try
            {
                StoredSettings.Default.ProxyType = stored;
                // Reruns the static constructor of Settings so it reads the stored value again.
                typeof(AppSettings).TypeInitializer.Invoke(null, null);
                Assert.Equal((AppSettings.ProxyTypeEnum)expected, AppSettings.ProxyType);
            }
            finally
            {
                StoredSettings.Default.ProxyType = saved;
                // It is rerun after restoring, so later tests see the stored value.
                typeof(AppSettings).TypeInitializer.Invoke(null, null);
            }
        }
    }
}
