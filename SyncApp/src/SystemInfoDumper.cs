using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Text;

namespace SyncApp
{
    /// <summary>
    /// System details for the support text, read through WMI. Where WMI cannot be asked (Mono
    /// throws NotImplementedException for every query) GetProtectionInfo gives null and DumpHtml
    /// says why.
    /// </summary>
    internal static class SystemInfoDumper
    {
        public enum DebugInfo
        {
            AntiVirusProduct,
            AntiSpywareProduct,
            FirewallProduct,
            Win32_OperatingSystem,
            Win32_StartupCommand,
            Win32_Process
        }

        public class ProtectionInfo
        {
            public string Name { get; set; }
            public bool Enabled { get; set; }
            public bool Updated { get; set; }
        }

        /// <summary>
        /// The Security Center's products of that kind (root\SecurityCenter2). In productState the
        /// bit 0x1000 is set while the product is on, and the low byte is 0 while it is up to
        /// date. Null when there are none or WMI cannot be asked.
        /// </summary>
        public static ProtectionInfo[] GetProtectionInfo(DebugInfo info)
        {
            try
            {
                List<ProtectionInfo> products = new List<ProtectionInfo>();
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT * FROM " + info))
                {
                    foreach (ManagementBaseObject product in searcher.Get())
                    {
                        uint state = Convert.ToUInt32(product["productState"]);
                        products.Add(new ProtectionInfo() { Name = Convert.ToString(product["displayName"]), Enabled = (state & 0x1000) != 0, Updated = (state & 0xFF) == 0 });
                    }
                }
                return products.Count == 0 ? null : products.ToArray();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A heading, then a table of the properties of each instance of the WMI class.
        /// </summary>
        public static string DumpHtml(DebugInfo info)
        {
            StringBuilder html = new StringBuilder();
            html.AppendFormat("<h1>{0}</h1>\r\n", info);
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM " + info))
                {
                    foreach (ManagementBaseObject instance in searcher.Get())
                    {
                        html.AppendLine("<table>");
                        foreach (PropertyData p in instance.Properties)
                        {
                            if (p.Value != null)
                                html.AppendFormat("<tr><td>{0}</td><td>{1}</td></tr>\r\n", p.Name, WebUtility.HtmlEncode(p.Value is Array ? string.Join(", ", ((Array)p.Value).Cast<object>()) : Convert.ToString(p.Value)));
                        }
                        html.AppendLine("</table><br/>");
                    }
                }
            }
            catch (Exception e)
            {
                html.AppendFormat("<p><i>Could not be read: {0}</i></p>\r\n", WebUtility.HtmlEncode(e.Message));
            }
            return html.ToString();
        }
    }
}
