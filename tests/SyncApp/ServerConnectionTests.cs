/*
 * Checks that with no proxy, opening a connection to a name that cannot be resolved returns false
 * within ten seconds, twice in a row on the same ServerConnection.
 */
using System;
using System.Threading.Tasks;
using SyncApp;
using Xunit;

namespace Tests.SyncApp
{
    [Collection("Settings")]
    public class ServerConnectionTests
    {
        [Fact]
        public void EachSynchronousOpenOfAnUnresolvableServerEndsAtOnce()
        {
            // Fails early unless the hosts stub library is in the process's memory map, since the
            // name lookup here relies on that stub and its STUB_HOSTS entry.
            Assert.True(System.IO.File.ReadAllText("/proc/self/maps").Contains("libhosts.so"), "run with LD_PRELOAD=stubs/bin/libhosts.so (make test)");
            Settings.ProxyTypeEnum saved = Settings.ProxyType;
            // Nothing after '=' gives the name no address.
            Environment.SetEnvironmentVariable("STUB_HOSTS", "nosuchhost.invalid=");
            try
            {
                Settings.ProxyType = Settings.ProxyTypeEnum.NoProxy;
                var connection = new ServerConnection("nosuchhost.invalid", 48620, false, null);
                for (int i = 0; i < 2; i++)
                {
                    Task<bool> open = Task.Run(() => connection.OpenSynchronously());
                    Assert.True(open.Wait(10000), "attempt " + (i + 1) + " did not end");
                    Assert.False(open.Result);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("STUB_HOSTS", null);
                Settings.ProxyType = saved;
            }
        }
    }
}
