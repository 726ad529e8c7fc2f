/*
 * Runs a staged connectivity check and gathers diagnostic details into an HTML clipboard payload
 * for a support email. The nested NetworkTester runs six checks in order on a background thread
 * and stops at the first failure. It passes progress and completion back to the form's thread,
 * where the handlers refresh the list view from the shared TestCase array. The copy handler builds
 * the sections whose boxes are checked. If test results are wanted but the tests have not run, it
 * starts them and is called again from the completion handler. The proxy panel is filled by a
 * synchronous lookup on load, on Refresh, and before a copy when needed.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Net;
using System.IO;
using System.Net.Sockets;
using System.Management;
using SyncApp.Logging;
using SyncApp.Proxy;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using SyncApp.Proxy.Authentication;
using System.Net.NetworkInformation;
namespace SyncApp
{
    public partial class Troubleshooting : Form
    {
        /// <summary>
        /// Holds the six test cases shown in the list. It is created once per form, so results
        /// persist between runs until Start resets them.
        /// </summary>
        private NetworkTester _tester;
        private MainForm _mainForm;
        /// <summary>
        /// Set once a proxy lookup finishes, even when it reports an error, and cleared when the
        /// settings dialog returns OK. The copy handler uses it to decide whether to run the lookup
        /// first.
        /// </summary>
        private bool _proxyTested = false;
        /// <summary>
        /// True while a copy is waiting for a test run it started. The completion handler clears it
        /// and calls the copy handler again; while it is set, the copy handler leaves the form
        /// disabled.
        /// </summary>
        private bool _SendEmailAfterTest = false;
        public Troubleshooting(MainForm form)
        {
            Icon = Properties.Resources.activesync;
            InitializeComponent();
            // Replaces the designer text so the address shown comes from the resource value.
            lblSupportEmail.Text = "To aid us in assisting you we need as much information as we can get. Please select what you would like to share, click the copy button and send it in an email to " + Properties.Resources.ProductSupportEmail + ".";
            _mainForm = form;
            // The tester is built here, so it captures the synchronization context of the thread
            // constructing the form, and its events are raised on that thread.
            _tester = new NetworkTester(form);
            _tester.TestCompleted += new NetworkTester.TestCompletedDelegate(_tester_TestCompleted);
            _tester.StatusUpdate += new NetworkTester.StatusUpdateDelegate(_tester_StatusUpdate);
        }

        private void _tester_StatusUpdate(string message, int step, int totalsteps)
        {
            // Maximum is set before Value because assigning a Value above the current Maximum
            // throws ArgumentOutOfRangeException.
            progNetwork.Maximum = totalsteps;
            progNetwork.Value = step;
            lblProgress.Text = message;
            // Results that SetTest records on the worker thread reach the list only here and on
            // completion, so at step n the list shows the outcome of the steps before it.
            UpdateTestData();
        }

        private void _tester_TestCompleted()
        {
            // Undoes the disabling done by btnStartTest_Click.
            this.Enabled = true;
            progNetwork.Value = progNetwork.Maximum;
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            UpdateTestData();
            // Holds the index of the first failed test, or -1 when none failed. A failure stops
            // the run, so the tests after it are not run rather than failed.
            int failed = -1;
            for (int x = 0; x < _tester.Tests.Length; x++)
            {
                if (_tester.Tests[x].HasFailed)
                {
                    failed = x;
                    break;
                }
            }
            switch (failed)
            {
                case -1:
                    lblProgress.Text = "All tests have been successfully completed. You should have no trouble connecting to our service.";
                    break;
                // When the network check fails, the progress label keeps its last status text and
                // the reason appears in that test's row.
                case 0:
                    break;
                case 1:
                case 2:
                case 3:
                case 4:
                case 5:
                // Any failure from the DNS check onward gets this generic text, and the specific
                // error is in the failing row; for example, index 3 names the host that could not
                // be resolved.
                default:
                    lblProgress.Text = "Not all tests passed successfully.";
                    break;
            }
            // Finishes a copy that was put off until the tests ended. The flag is cleared first so
            // the handler, when called again, runs through and re-enables the form.
            if (_SendEmailAfterTest)
            {
                _SendEmailAfterTest = false;
                btnSendEmail_Click(null, null);
            }
        }
        private void UpdateTestData()
        {
            // On the first call this creates each row with icon 0 (not run). Later calls only
            // rewrite the message column and the icon from the current test state.
            foreach (NetworkTester.TestCase test in _tester.Tests)
            {
                if (test.ListItem == null)
                {
                    test.ListItem = new ListViewItem(new string[] { test.Name, test.Message }, 0);
                    listTestSuccess.Items.Add(test.ListItem);
                }
                else
                {
                    test.SetItemMessage(test.Message);
                    test.SetItemImage();
                }
            }
        }

        private void Troubleshooting_Load(object sender, EventArgs e)
        {
            UpdateTestData();
            // Widens the message column to fill the list width, minus the name column and a
            // 5-pixel margin.
            listTestSuccess.Columns[1].Width = listTestSuccess.Width - listTestSuccess.Columns[0].Width - 5;
            // Fills the proxy panel when the form opens, which also sets _proxyTested when a
            // network is available.
            btnRefreshProxy_Click(null, null);
        }
        class NetworkTester
        {
            public delegate void StatusUpdateDelegate(string message, int step, int totalsteps);
            public delegate void TestCompletedDelegate();
            public event StatusUpdateDelegate StatusUpdate;
            public event TestCompletedDelegate TestCompleted;

            /// <summary>
            /// Per-check state shared by two threads: the worker thread writes HasRun, HasFailed
            /// and Message, and the UI thread owns ListItem.
            /// </summary>
            public class TestCase
            {
                public string Name { get; set; }
                public bool HasRun { get; set; }
                public bool HasFailed { get; set; }
                public string Message { get; set; }
                public ListViewItem ListItem { get; set; }
                /// <summary>
                /// Start calls this before each run. It clears the results and returns the row to
                /// an empty message with the not-run icon.
                /// </summary>
                public void Reset()
                {
                    this.HasRun = false;
                    this.HasFailed = false;
                    Message = null;
                    SetItemMessage("");
                    SetItemImage();
                }
                public void SetItemMessage(string message)
                {
                    if (ListItem != null)
                    {
                        // Sub-item 1 is the Message column; sub-item 0 holds the name.
                        ListItem.SubItems[1].Text = message;
                    }
                }
                public void SetItemImage()
                {
                    if (ListItem != null)
                    {
                        // The indices follow the image list keys set in the designer: 0 is notest,
                        // 1 is successtest and 2 is failtest.
                        if (!HasRun)
                        {
                            ListItem.ImageIndex = 0;
                        }
                        else if (HasFailed)
                        {
                            ListItem.ImageIndex = 2;
                        }
                        else
                        {
                            ListItem.ImageIndex = 1;
                        }
                    }
                }
            }

            /// <summary>
            /// Used to raise events synchronously on the thread that created the tester.
            /// </summary>
            private SynchronizationContext _context;
            private bool _running = false;
            private Thread _thread;
            private TestCase[] _tests;
            private MainForm _mainForm;
            public TestCase[] Tests { get { return _tests; } }
            public NetworkTester(MainForm form)
            {
                _context = SynchronizationContext.Current;
                if (_context == null)
                {
                    // When the current thread has no context yet, a Windows Forms context is
                    // created on it so callbacks still have a target.
                    _context = new System.Windows.Forms.WindowsFormsSynchronizationContext();
                }
                // The positions are fixed: DoTest and the completion handler refer to the checks
                // by index 0 to 5.
                _tests = new TestCase[6];
                _tests[0] = new TestCase() { Name = "Network Connection" };
                _tests[1] = new TestCase() { Name = "DNS Lookup" };
                _tests[2] = new TestCase() { Name = "Web Connection" };
                _tests[3] = new TestCase() { Name = "Server Lookup" };
                _tests[4] = new TestCase() { Name = "Server Connection" };
                _tests[5] = new TestCase() { Name = "Server Communication" };
                _mainForm = form;
            }

            /// <summary>
            /// Must run on the UI thread, because Reset touches the list items.
            /// </summary>
            public void Start()
            {
                // Stops overlapping runs; _running is cleared only in the outer finally of DoTest.
                if (_running)
                {
                    throw new Exception("Network test already running.");
                }
                foreach (TestCase test in _tests)
                {
                    test.Reset();
                }
                _running = true;
                _thread = new Thread(DoTest);
                // A background thread does not keep the process alive on exit, for example while a
                // read is waiting for its timeout.
                _thread.IsBackground = true;
                _thread.Name = "Network Connectivity Tester";
                _thread.Start();
            }
            /// <summary>
            /// Changes only the data; the list shows it at the next status update or on completion.
            /// </summary>
            private void SetTest(int id, bool failed, string message)
            {
                _tests[id].HasRun = true;
                _tests[id].HasFailed = failed;
                _tests[id].Message = message;
            }
            /// <summary>
            /// Runs on the worker thread. Each check records its result and the method returns at
            /// the first failure, leaving the later checks unrun.
            /// </summary>
            public void DoTest()
            {
                // Matches the six TestCase entries; the steps passed as progress run from 0 to 5.
                const int _totalTests = 6;
                try
                {
                    OnStatusUpdate("Starting test...", 0, _totalTests);
                    //Test Network Connection
                    OnStatusUpdate("Checking Network connection...", 0, _totalTests);
                    // Check 0: when it fails, nothing further is attempted.
                    if (_mainForm.IsNetworkAvailable)
                    {
                        _tests[0].Message = "Success.";
                        SetTest(0, false, "Success.");
                    }
                    else
                    {
                        SetTest(0, true, "No network connection available, please check your connection and try again.");
                        return;
                    }
                    //Test DNS Lookup:
                    OnStatusUpdate("Checking Network connection...", 1, _totalTests);
                    try
                    {
                        // Only a successful lookup counts here; the returned addresses are
                        // discarded.
                        Dns.GetHostAddresses("www.google.com");
                        SetTest(1, false, "Success.");
                    }
                    catch (Exception ex)
                    {
                        SetTest(1, true, "Failed to look up DNS entry. Error:" + ex.Message);
                        return;
                    }

                    //Test Web Connection
                    OnStatusUpdate("Connecting to www.google.com...", 2, _totalTests);
                    try
                    {
                        WebClient httpClient = new WebClient();
                        var siteUrl = new Uri("http://www.google.com");
                        // The download goes through MyAuthenticationManager with proxy details
                        // applied. Any exception it lets through, including HTTP errors from
                        // WebClient, fails check 2.
                        MyAuthenticationManager.AssignProxyDetails(httpClient, true, siteUrl, (web, uri) => web.DownloadString(uri));
                        SetTest(2, false, "Success.");
                    }
                    catch (Exception ex)
                    {
                        SetTest(2, true, "Failed to connect to the internet. Error:" + ex.Message);
                        return;
                    }

                    //Look Up Sync Server
                    IPEndPoint serverEndPoint = null;
                    OnStatusUpdate("Looking up sync server...", 3, _totalTests);
                    try
                    {
                        // Check 3: the first resolved address and the configured port become the
                        // endpoint that check 4 uses when no proxy is needed.
                        IPAddress[] ips = Dns.GetHostAddresses(Settings.TerminalServerHost);
                        serverEndPoint = new IPEndPoint(ips[0], Settings.TerminalServerPort);
                        SetTest(3, false, "Success.");
                    }
                    catch (Exception ex)
                    {
                        SetTest(3, true, String.Format("Failed to look up DNS entry[{0}]. Error:{1}", Settings.TerminalServerHost, ex.Message));
                        return;
                    }
                    //Test Connection:

                    System.IO.Stream syncStream = null;
                    Socket controlSocket = null;
                    // The finally of this try releases the socket or stream used by checks 4 and 5
                    // on every path.
                    try
                    {
                        OnStatusUpdate("Connecting to sync server...", 4, _totalTests);

                        try
                        {
                            // When a proxy is needed, the TCP connection goes to the proxy, and
                            // the tunnel to the sync server is opened through it afterwards.
                            bool useProxy = ProxyInfo.ProxyRequired(Settings.TerminalServerHost, Settings.TerminalServerPort);
                            Uri proxyUri = null;
                            if (useProxy)
                            {
                                proxyUri = ProxyInfo.GetProxyUri(Settings.TerminalServerHost, Settings.TerminalServerPort);
                                IPAddress proxyIp = null;
                                // A proxy given as a literal address is used as is. Otherwise its
                                // host name is resolved, taking the first IPv4 address and falling
                                // back to the first address of any family.
                                if (!IPAddress.TryParse(proxyUri.Host, out proxyIp))
                                {
                                    IPAddress[] ips = Dns.GetHostAddresses(proxyUri.Host);
                                    for (int x = 0; x < ips.Length; x++)
                                    {
                                        if (ips[x].AddressFamily == AddressFamily.InterNetwork)
                                        {
                                            proxyIp = ips[x];
                                            break;
                                        }
                                    }
                                    if (proxyIp == null && ips != null && ips.Length > 0)
                                    {
                                        proxyIp = ips[0];
                                    }
                                }
                                // Replaces the server endpoint from check 3 with the proxy's
                                // endpoint.
                                serverEndPoint = new IPEndPoint(proxyIp, proxyUri.Port);
                            }

                            controlSocket = new Socket(serverEndPoint.AddressFamily, SocketType.Stream, ProtocolType.IP);
                            controlSocket.Connect(serverEndPoint);
                            if (useProxy)
                            {
                                // The socket is passed by ref, so the one used afterwards may be a
                                // different instance from the one connected above.
                                ProxyTunnel.Connect(Settings.TerminalServerHost, Settings.TerminalServerPort, ref controlSocket);
                            }

                            // With ownsSocket set to true, disposing the stream also closes the
                            // socket, which the finally below relies on.
                            syncStream = new NetworkStream(controlSocket, true);
                            if (Settings.UseSSL)
                            {
                                // The SslStream takes over the network stream
                                // (leaveInnerStreamOpen is false), so one Dispose releases the
                                // whole chain. A failed handshake throws and fails check 4.
                                syncStream = new SslStream(syncStream, false);
                                ((SslStream)syncStream).AuthenticateAsClient(Settings.TerminalServerHost);
                            }
                            // With or without SSL, a server that accepts and sends nothing fails
                            // the test after 5 s.
                            syncStream.ReadTimeout = 5000;
                            SetTest(4, false, "Success.");
                        }
                        catch (Exception ex)
                        {
                            // Proxy tunnel failures also report the inner exception's message,
                            // which is blank when there is none.
                            if (ex is ProxyTunnel.ProxyException)
                            {
                                SetTest(4, true, String.Format("Failed to connect to sync server. Error:{0}, {1}", ex.Message, ex.InnerException == null ? "" : ex.InnerException.Message));
                                return;
                            } 
                            SetTest(4, true, String.Format("Failed to connect to sync server. Error:{0}", ex.Message));
                            return;
                        }
                        // Check 5 reads from the stream opened in check 4.
                        OnStatusUpdate("Receiving server message...", 5, _totalTests); 
                        //Test Communication
                        try
                        {
                            // The buffer takes at most 1024 bytes.
                            byte[] data = new byte[1024];
                            int dataLength = 0;
                            int readLength = -1;
                            // Reads until at least 5 bytes have arrived or the server closes the
                            // connection; for example, chunks of 3 and 4 bytes give totals of 3
                            // and then 7, which stops the loop. A read timeout throws and is
                            // handled by the catch below.
                            while ((readLength = syncStream.Read(data, dataLength, data.Length - dataLength)) > 0)
                            {
                                dataLength += readLength;
                                if (dataLength >= 5)
                                {
                                    //enough of a server response for this test, protocol specific socket bits are tested by sync
                                    break;
                                }
                            }
                            // Any data at all passes, so 2 bytes followed by a close still
                            // succeeds. A close before the first byte fails.
                            if (dataLength > 0)
                            {
                                SetTest(5, false, "Success.");
                            }
                            else
                            {
                                SetTest(5, true, "Failed, no data received.");
                            }
                        }
                        catch (Exception ex)
                        {
                            SetTest(5, true, String.Format("Failed to connect to sync server. Error:{0}", ex.Message));
                            return;
                        }
                    }
                    finally
                    {
                        // Disposing the stream also closes the socket, so only a socket that was
                        // never wrapped is closed directly.
                        if (syncStream != null)
                        {
                            syncStream.Dispose();
                            syncStream = null;
                        }
                        else if (controlSocket != null)
                        {
                            // Not yet owned by a stream: the connect or the tunnel failed.
                            controlSocket.Close();
                        }
                    }
                }
                finally
                {
                    // Runs on every exit path, including the early returns, so Start can run again
                    // and the completion handler re-enables the form.
                    _running = false;
                    OnTestCompleted();
                }
            }

            private void OnTestCompleted()
            {
                if (this.TestCompleted != null)
                {
                    // Send blocks the worker until the handler returns on the UI thread, so the
                    // test data cannot change while the handler reads it.
                    _context.Send(delegate { this.TestCompleted(); }, null);
                }
            }
            private void OnStatusUpdate(string message, int step, int totalsteps)
            {
                if (this.StatusUpdate != null)
                {
                    // Delivered synchronously in the same way, so each status update holds the
                    // worker until the list has been refreshed.
                    _context.Send(delegate { this.StatusUpdate(message, step, totalsteps); }, null);
                }
            }
        }
        private void btnStartTest_Click(object sender, EventArgs e)
        {
            // The form stays disabled until the completion handler re-enables it.
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            this.Enabled = false;
            lblProgress.Text = "Starting Test.";
            // Start throws if a run is already in progress; the disabled form keeps the button
            // from being clicked during a run.
            _tester.Start();
        }

        private void btnSendEmail_Click(object sender, EventArgs e)
        {
            try
            {
                this.Enabled = false;
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                // Only check 0 is examined. Once a run has recorded it, whether it passed or
                // failed, the copy run again from the completion handler skips this branch.
                if (chkTestResults.Checked && !_tester.Tests[0].HasRun)
                {
                    MessageBox.Show("You have selected to attach the test results yet you have not run the test. The test will be run before the information is collected.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _SendEmailAfterTest = true;
                    // Returns with the flag set, so the finally leaves the form disabled and the
                    // completion handler calls this method again.
                    btnStartTest_Click(null, null);
                    return;
                }
                if (chkProxyInfo.Checked && !_proxyTested)
                {
                    MessageBox.Show("You have selected to attach proxy information yet you have not run the proxy test. The test will be run before the information is collected.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Runs synchronously, so the labels read below are already filled. It restores
                    // the Enabled state it found, which leaves the form disabled here.
                    btnRefreshProxy_Click(null, null);
                }
                // Lets pending messages run, such as repainting the updated labels, before the
                // slower collection below.
                Application.DoEvents();
                StringBuilder email = new StringBuilder();
                // Each section is an HTML fragment appended in the order of the checkboxes;
                // CopyHtmlToClipBoard wraps them in a full document.
                email.AppendFormat("<h1>Sync App {0} Support</h1>", _mainForm.Version);
                email.AppendFormat("<h1>{0:yyyy-MM-dd HH:mm:ss} UTC</h1>", DateTime.UtcNow);
                if (chkTestResults.Checked)
                {
                    email.AppendLine("<h1>Test Results</h1>");
                    email.AppendLine("<table><tr><td>Name</td><td>Message</td><td>Run</td><td>Failed</td></tr>");
                    for (int x = 0; x < _tester.Tests.Length; x++)
                    {
                        // HasRun and HasFailed print as True or False. A null Message, for tests
                        // that were not reached, prints as an empty cell.
                        email.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td></tr>", _tester.Tests[x].Name, _tester.Tests[x].Message, _tester.Tests[x].HasRun, _tester.Tests[x].HasFailed);
                    }
                    email.AppendLine("</table><br/><hr/><br/>");
                }
                if (chkAntivirusInformation.Checked)
                {
                    AttachProtectionInfo("Anti-Virus", email, SystemInfoDumper.GetProtectionInfo(SystemInfoDumper.DebugInfo.AntiVirusProduct));
                    AttachProtectionInfo("Anti-Spyware", email, SystemInfoDumper.GetProtectionInfo(SystemInfoDumper.DebugInfo.AntiSpywareProduct));
                    AttachProtectionInfo("Firewall", email, SystemInfoDumper.GetProtectionInfo(SystemInfoDumper.DebugInfo.FirewallProduct));
                    email.AppendLine("<br/><hr/><br/>");
                }
                if (chkProxyInfo.Checked)
                {
                    email.AppendLine("<h1>Proxy Information</h1>");
                    // The proxy section copies the label text, so it shows the result of the
                    // latest refresh.
                    email.AppendFormat("Proxy Type: {0}<br />\r\n", lblProxyType.Text);
                    email.AppendFormat("Proxy : {0}<br />\r\n", lblProxyInfo.Text);
                    email.AppendFormat("Proxy Authentication: {0}<br />\r\n", lblProxyAuth.Text);
                    email.AppendLine("<br/><hr/><br/>");
                }
                if (chkHIDInfo.Checked)
                {
                    email.AppendLine("<h1>HID Devices</h1>");
                    String[] paths = IXVOTO.HidDevice.GetAllDevicePaths();
                    // A null result and an empty result both print None.
                    if (paths == null || paths.Length == 0)
                    {
                        email.AppendLine("<p><i>None</i></p>");
                    }
                    else
                    {
                        email.AppendLine("<ul>");
                        for (int x = 0; x < paths.Length; x++)
                        {
                            email.AppendFormat("<li>{0}</li>", paths[x]);
                        }
                        email.AppendLine("</ul>");
                    }
                    email.AppendLine("<br/><hr/><br/>");
                }
                if (chkOSInfo.Checked)
                {
                    email.Append(SystemInfoDumper.DumpHtml(SystemInfoDumper.DebugInfo.Win32_OperatingSystem));
                    email.AppendLine("<br/><hr/><br/>");
                }
                if (chkStartupInfo.Checked)
                {
                    email.Append(SystemInfoDumper.DumpHtml(SystemInfoDumper.DebugInfo.Win32_StartupCommand));
                    email.AppendLine("<br/><hr/><br/>");
                }
                if (chkProcessInfo.Checked)
                {
                    email.Append(SystemInfoDumper.DumpHtml(SystemInfoDumper.DebugInfo.Win32_Process));
                    email.AppendLine("<br/><hr/><br/>");
                }
                if (chkLogInformation.Checked)
                {
                    email.AppendLine("<h1>Log Information</h1>");
                    // The log content is appended as HTML exactly as returned.
                    email.Append(TextLogger.GetHtmlContent());
                    email.AppendLine("<br/><hr/><br/>");
                }
                // The data is placed on the clipboard before the mail client opens, so the user
                // can paste it.
                CopyHtmlToClipBoard(email.ToString());
                MessageBox.Show("The selected information has been copied to the clipboard. Please paste it into your mail client.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                try
                {
                    // Opens the default mail handler with the support address and a subject of
                    // SyncApp, the version with its spaces written as %20, and Support. A failure
                    // here is ignored because the data is already on the clipboard.
                    System.Diagnostics.Process.Start("mailto:" + Properties.Resources.ProductSupportEmail + "?subject=SyncApp%20" + _mainForm.Version.Replace(" ", "%20") + "%20Support");
                }
                catch { }
            }
            catch (Exception)
            {
                // Clearing the flag lets the finally re-enable the form after an error, including
                // one in a copy that had been put off until the tests ended.
                _SendEmailAfterTest = false;
                MessageBox.Show("Unfortunately an error occured while collecting the selected information.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // While the test started above runs, the form stays disabled until it completes.
                if (!_SendEmailAfterTest)
                {
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                    this.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Writes a heading, then either None or a table with one row per product giving its name
        /// and its enabled and up-to-date flags.
        /// </summary>
        private void AttachProtectionInfo(string heading, StringBuilder sb, SystemInfoDumper.ProtectionInfo[] protectionInfo)
        {
            sb.AppendFormat("<h1>{0}</h1>", heading);
            if (protectionInfo == null || protectionInfo.Length == 0)
            {
                sb.AppendLine("<p><i>None</i></p>");
                return;
            }
            sb.AppendLine("<table><tr><td>Name</td><td>Enabled</td><td>Up-to-date</td></tr>");
            for (int x = 0; x < protectionInfo.Length; x++)
            {
                sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>", protectionInfo[x].Name, protectionInfo[x].Enabled, protectionInfo[x].Updated);
            }
            sb.AppendLine("</table>");
        }

        /// <summary>
        /// Builds the CF_HTML clipboard format: a text header of byte offsets followed by a full
        /// HTML document with fragment markers.
        /// </summary>
        public static void CopyHtmlToClipBoard(string html)
        {
            Encoding enc = Encoding.UTF8;

            // Zero-padding every offset to six digits fixes the header length. It can therefore be
            // measured with zeros before the real offsets are known, as long as every offset stays
            // below 1,000,000.
            string begin = "Version:0.9\r\nStartHTML:{0:000000}\r\nEndHTML:{1:000000}\r\nStartFragment:{2:000000}\r\nEndFragment:{3:000000}\r\n";

            string pre = "<html>\r\n<head>\r\n<meta http-equiv=\"Content-Type\" content=\"text/html; charset=" + enc.WebName + "\">\r\n<title>HTML clipboard</title>\r\n</head>\r\n<body>\r\n<!--StartFragment-->";

            string post = "<!--EndFragment-->\r\n</body>\r\n</html>\r\n";

            String pref = string.Format(begin, 0, 0, 0, 0);

            // The zero-filled header is 13+18+16+22+20 = 89 bytes, and that count becomes
            // StartHTML.
            int preLength = enc.GetByteCount(pref);
            int shtmlLength = enc.GetByteCount(pre);
            // The counts are UTF-8 bytes rather than characters, because the offsets point into
            // the encoded data; a character such as é counts as two bytes.
            int ehtmlLength = enc.GetByteCount(html);
            int postLength = enc.GetByteCount(post);

            // The offsets are StartHTML 89, StartFragment 89 plus pre, EndFragment that plus html,
            // and EndHTML that plus post. For example, a pre of 150 bytes and an html of 1000
            // bytes give StartFragment 239 and EndFragment 1239.
            String data = string.Format(begin, preLength, preLength + shtmlLength + ehtmlLength + postLength, preLength + shtmlLength, preLength + shtmlLength + ehtmlLength) + pre + html + post;

            DataObject dataObject = new DataObject();
            // The data is passed as a UTF-8 byte stream so the offsets match it; true in
            // SetDataObject keeps the data on the clipboard after the application exits.
            dataObject.SetData(DataFormats.Html, new System.IO.MemoryStream(enc.GetBytes(data)));
            Clipboard.SetDataObject(dataObject, true);
        }

        /// <summary>
        /// Maps the proxy mode read from Settings.ProxyType to the label text; any other value
        /// shows Unknown.
        /// </summary>
        private static string GetProxyTypeString(Settings.ProxyTypeEnum proxyType)
        {
            switch (Settings.ProxyType)
            {
                case Settings.ProxyTypeEnum.NoProxy:
                    return "Bypass";
                case Settings.ProxyTypeEnum.SystemProxy:
                    return "System";
                case Settings.ProxyTypeEnum.ManualProxy:
                    return "Manual";
                default:
                    return "Unknown";
            }
        }
        private void btnRefreshProxy_Click(object sender, EventArgs e)
        {
            lblProxyType.Text = GetProxyTypeString(Settings.ProxyType);

            // Without a network the lookup is skipped and _proxyTested stays unchanged, so a later
            // copy asks again.
            if (!MainForm.IsNetworkCurrentlyAvailable)
            {
                lblProxyInfo.Text = "No connection available to test proxy.";
                lblProxyAuth.Text = "";
                return;
            }
            // Saving the enabled state and the cursor means a call from the copy handler, where
            // the form is already disabled, leaves it disabled.
            bool enabled = Enabled;
            System.Windows.Forms.Cursor restore = System.Windows.Forms.Cursor.Current;
            try
            {
                this.Enabled = false;
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                lblProxyInfo.Text = "Testing...";
                lblProxyAuth.Text = "";
                // This lookup runs synchronously on the UI thread. A null result means the sync
                // server is reached without a proxy.
                ProxyInfo proxyInfo = ProxyInfo.GetDetails(Settings.TerminalServerHost, Settings.TerminalServerPort);
                if (proxyInfo == null)
                {
                    lblProxyInfo.Text = "No proxy required.";
                    lblProxyAuth.Text = "";
                }
                else
                {
                    lblProxyInfo.Text = proxyInfo.Proxy.ToString();
                    // A null AuthMethods means the methods could not be found; an empty array
                    // means none are needed.
                    if (proxyInfo.AuthMethods == null)
                    {
                        lblProxyAuth.Text = "Could not determine.";
                    }
                    else if (proxyInfo.AuthMethods.Length == 0)
                    {
                        lblProxyAuth.Text = "No Authentication required.";
                    }
                    else
                    {
                        StringBuilder text = new StringBuilder();
                        for (int x = 0; x < proxyInfo.AuthMethods.Length; x++)
                        {
                            if (x > 0)
                            {
                                text.Append(", ");
                            }
                            text.Append(proxyInfo.AuthMethods[x]);
                            // A star marks a method that has stored credentials or that
                            // MyAuthenticationManager treats as negotiable; for example, methods A
                            // and B with CredentialsAvailable {true, false}, where B is not
                            // negotiable, give "A*, B". Methods beyond the end of the credentials
                            // array get no star.
                            if (proxyInfo.CredentialsAvailable != null && proxyInfo.CredentialsAvailable.Length > x)
                            {
                                if (proxyInfo.CredentialsAvailable[x] || MyAuthenticationManager.IsNegotiableAuthentication(proxyInfo.AuthMethods[x]))
                                {
                                    text.Append("*");
                                }
                            }
                        }
                        lblProxyAuth.Text = text.ToString();
                    }
                }
            }
            catch (Exception)
            {
                // lblProxyAuth keeps the empty text set before the lookup.
                lblProxyInfo.Text = "Could not establish proxy settings.";
            }
            finally
            {
                this.Enabled = enabled;
                System.Windows.Forms.Cursor.Current = restore;
            }
            // Reached after a success or a caught error, so a failed lookup also counts as tested.
            _proxyTested = true;
        }

        private void btnSettings_Click(object sender, EventArgs e)
        {
            using (SettingsForm settingsForm = new SettingsForm())
            {
                // OK clears the flag, so the next copy repeats the lookup with the new settings.
                // Any other dialog result sets it to true.
                _proxyTested = (settingsForm.ShowDialog() != DialogResult.OK);
            }
        }
    }
}
