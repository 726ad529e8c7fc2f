/*
 * Checks that when WMI queries fail, GetProtectionInfo returns null and DumpHtml still gives a
 * heading followed by a note that the data could not be read.
 */
using SyncApp;
using Xunit;

namespace Tests.SyncApp
{
    public class SystemInfoDumperTests
    {
        [Fact]
        public void WithoutWmiProtectionIsNoneAndDumpSaysWhy()
        {
            // Mono's System.Management throws NotImplementedException for every query.
            Assert.Null(SystemInfoDumper.GetProtectionInfo(SystemInfoDumper.DebugInfo.AntiVirusProduct));
            string html = SystemInfoDumper.DumpHtml(SystemInfoDumper.DebugInfo.Win32_Process);
            Assert.StartsWith("<h1>Win32_Process</h1>", html);
            Assert.Contains("Could not be read: ", html);
        }
    }
}
