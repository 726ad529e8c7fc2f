/*
 * Drives the Troubleshooting window and its nested NetworkTester through reflection, reaching
 * private members by name. One theory runs the tester's six steps against a local web listener and
 * a TCP listener playing the sync server, and checks which steps ran, succeeded and failed.
 * Another test checks that copying with test results starts a run and leaves the window disabled,
 * and the last checks the offsets in the HTML clipboard header. Shared settings, the network flag
 * and the stub variables are restored in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SyncApp;
using Tests.Helpers;
using Xunit;

namespace Tests.SyncApp
{
    [Collection("Settings")]
    public class TroubleshootingTests
    {
        /// <summary>
        /// Each value is one way the network or sync server behaves. Refuses uses a port with no
        /// listener, SendsNothing closes each connection at once and Silent holds it for 15
        /// seconds.
        /// </summary>
        public enum Server { NoNetwork, Unresolvable, Refuses, SendsNothing, Silent, Answers }

        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// GetProperty returns null for a name it cannot find, so a renamed property fails here
        /// with NullReferenceException.
        /// </summary>
        private static object Get(object o, string name)
        {
            return o.GetType().GetProperty(name, Any).GetValue(o);
        }

        /// <summary>
        /// Runs the network tester's six steps as Start Test does, with www.google.com led to a web
        /// server here by stubs/hosts.c and the sync server played by a listener that answers with an
        /// empty message, closes at once, holds the connection without a word, or is not there.
        /// </summary>
        [Theory]
        [InlineData(Server.NoNetwork, 0, "No network connection available")]
        [InlineData(Server.Unresolvable, 3, "Failed to look up DNS entry[nosuchhost.invalid]")]
        [InlineData(Server.Refuses, 4, "Failed to connect to sync server. Error:")]
        [InlineData(Server.SendsNothing, 5, "Failed, no data received.")]
        [InlineData(Server.Silent, 5, "Failed to connect to sync server. Error:")]
        [InlineData(Server.Answers, 6, null)]
        public void StepsRunInOrderAndStopAtTheFirstFailure(Server server, int failedStep, string message)
        {
            Assert.True(File.ReadAllText("/proc/self/maps").Contains("libhosts.so"), "run with LD_PRELOAD=stubs/bin/libhosts.so (make test)");
            var stored = global::SyncApp.Properties.Settings.Default;
            object name = stored["ServerName"], port = stored["ServerPort"], proxyType = stored["ProxyType"];
            FieldInfo network = typeof(MainForm).GetField("_NetworkAvailable", Any);
            object wasAvailable = network.GetValue(null);
            var web = new HttpListener();
            var sync = new TcpListener(IPAddress.Loopback, 0);
            try
            {
                int webPort = Ports.Free();
                web.Prefixes.Add(string.Format("http://+:{0}/", webPort));
                web.Start();
                Task.Run(() => { while (true) { var c = web.GetContext(); c.Response.StatusCode = 200; c.Response.Close(); } });
                // nosuchhost.invalid= gives that name no address, the failure the Unresolvable
                // case expects at step 3.
                Environment.SetEnvironmentVariable("STUB_HOSTS", "www.google.com=127.0.0.1,nosuchhost.invalid=");
                Environment.SetEnvironmentVariable("STUB_HTTP_PORT", webPort.ToString());
                sync.Start();
                // Plays the sync server. Answers writes 02 00 00 00 03, a type 00 frame with an
                // empty body in the layout ServerStreamProcessorTests checks, and Silent sleeps 15
                // seconds; the using block then closes the connection.
                Task.Run(() =>
                {
                    while (true)
                        using (var client = sync.AcceptTcpClient())
                            if (server == Server.Answers)
                                client.GetStream().Write(new byte[] { 0x02, 0x00, 0x00, 0x00, 0x03 }, 0, 5);
                            else if (server == Server.Silent)
                                Thread.Sleep(15000);
                });
                stored["ServerName"] = server == Server.Unresolvable ? "nosuchhost.invalid" : "localhost";
                // For Refuses the port comes from Ports.Free instead of the sync listener, so
                // nothing answers the connect at step 4.
                stored["ServerPort"] = server == Server.Refuses ? Ports.Free() : ((IPEndPoint)sync.LocalEndpoint).Port;
                stored["ProxyType"] = 0;
                // Reruns the static constructor of Settings so it reads the stored values just
                // set; the finally block does the same after restoring them.
                typeof(Settings).TypeInitializer.Invoke(null, null);
                network.SetValue(null, server != Server.NoNetwork);

                // GetUninitializedObject builds a MainForm without running any constructor, so no
                // window is created; the tester only receives it as its constructor argument.
                var form = (MainForm)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(MainForm));
                object tester = Activator.CreateInstance(typeof(Troubleshooting).GetNestedType("NetworkTester", Any), form);
                // Silent goes through Start, which runs the steps on the thread kept in _thread.
                // Every other case calls DoTest on this thread, which returns when the steps have
                // ended.
                if (server == Server.Silent)
                {
                    // as Start Test runs it, on its own thread; a second start meanwhile is refused
                    MethodInfo start = tester.GetType().GetMethod("Start");
                    start.Invoke(tester, null);
                    // Invoke wraps what Start throws in TargetInvocationException, so the message
                    // is read from InnerException.
                    var again = Assert.Throws<TargetInvocationException>(() => start.Invoke(tester, null));
                    Assert.Equal("Network test already running.", again.InnerException.Message);
                    ((Thread)tester.GetType().GetField("_thread", Any).GetValue(tester)).Join();
                }
                else
                    tester.GetType().GetMethod("DoTest").Invoke(tester, null);

                // failedStep 6 lies past the last index, so for Answers every step ran and none
                // failed. For Refuses (4), steps 0 to 3 read "Success.", step 4 failed with the
                // expected message and step 5 never ran.
                var tests = (Array)Get(tester, "Tests");
                for (int i = 0; i < tests.Length; i++)
                {
                    object test = tests.GetValue(i);
                    Assert.Equal(i <= failedStep, (bool)Get(test, "HasRun"));
                    Assert.Equal(i == failedStep, (bool)Get(test, "HasFailed"));
                    if (i < failedStep)
                        Assert.Equal("Success.", Get(test, "Message"));
                    else if (i == failedStep)
                        Assert.StartsWith(message, (string)Get(test, "Message"));
                }
            }
            finally
            {
                stored["ServerName"] = name;
                stored["ServerPort"] = port;
                stored["ProxyType"] = proxyType;
                typeof(Settings).TypeInitializer.Invoke(null, null);
                network.SetValue(null, wasAvailable);
                Environment.SetEnvironmentVariable("STUB_HOSTS", null);
                Environment.SetEnvironmentVariable("STUB_HTTP_PORT", null);
                web.Close();
                sync.Stop();
            }
        }

        /// <summary>Closes the next message box with this caption, as its OK button does.</summary>
        private static bool CloseMessageBox(string caption)
        {
            // Waits through SyncServer.WaitFor for a visible form whose type is named
            // MessageBoxForm and whose caption matches, and returns false when WaitFor does.
            Form box = null;
            if (!SyncServer.WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f =>
                    f.GetType().Name == "MessageBoxForm" && f.Visible && f.Text == caption)) != null))
                return false;
            box.Invoke((Action)box.Close);
            return true;
        }

        [Fact]
        public void CopyWithTestResultsStartsTheTestAndLeavesTheFormDisabled()
        {
            FieldInfo network = typeof(MainForm).GetField("_NetworkAvailable", Any);
            object wasAvailable = network.GetValue(null);
            // With no network the run fails at step 0, as in the NoNetwork case, so it ends at
            // once.
            network.SetValue(null, false);
            var main = (MainForm)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(MainForm));
            Troubleshooting form = null;
            bool? enabledAfterCopy = null;
            var ui = new Thread(() =>
            {
                form = new Troubleshooting(main); // "Test results" is ticked
                // the run reports nowhere, so that it ends without the window (and never enables it)
                object tester = typeof(Troubleshooting).GetField("_tester", Any).GetValue(form);
                foreach (string name in new[] { "StatusUpdate", "TestCompleted" })
                    tester.GetType().GetField(name, Any).SetValue(tester, null);
                form.Shown += delegate
                {
                    typeof(Troubleshooting).GetMethod("btnSendEmail_Click", Any).Invoke(form, new object[] { null, null });
                    enabledAfterCopy = form.Enabled;
                };
                // Application.Run gives this STA thread the message loop that the form, the
                // message box and the Invoke calls from the test thread need.
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            try
            {
                Assert.True(CloseMessageBox("Warning")); // the test is started first
                Assert.True(SpinWait.SpinUntil(() => enabledAfterCopy.HasValue, 10000));
                Assert.False(enabledAfterCopy); // until the test has ended
            }
            finally
            {
                network.SetValue(null, wasAvailable);
                if (form != null)
                    form.Invoke((Action)(() => { form.Enabled = true; form.Close(); })); // mono keeps a disabled window open
                ui.Join(10000);
            }
        }

        [Fact]
        public void CopiedHtmlHeaderOffsetsPointAtTheMarkup()
        {
            // ö and ß take two bytes in UTF-8 and the dash takes three, so these 41 characters are
            // 45 bytes, and offsets counted in characters would miss the markup.
            string html = "<h1>Log Information</h1><p>Größe – ok</p>";
            Troubleshooting.CopyHtmlToClipBoard(html);

            byte[] data = ((MemoryStream)Clipboard.GetData(DataFormats.Html)).ToArray();
            string header = Encoding.ASCII.GetString(data, 0, 120);
            // Reads the decimal number after a field name such as StartFragment: in the header;
            // the offsets are byte positions from the start of the data.
            Func<string, int> offset = field => int.Parse(Regex.Match(header, field + ":(\\d+)").Groups[1].Value);
            Assert.StartsWith("Version:0.9\r\n", header);
            Assert.Equal("<html>", Encoding.UTF8.GetString(data, offset("StartHTML"), 6));
            Assert.Equal(html, Encoding.UTF8.GetString(data, offset("StartFragment"), offset("EndFragment") - offset("StartFragment")));
            // EndHTML equals the total byte length, so nothing follows the closing markup.
            Assert.Equal(data.Length, offset("EndHTML"));
        }
    }
}
