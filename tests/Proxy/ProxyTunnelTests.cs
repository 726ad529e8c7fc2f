/*
 * Each test starts a loopback proxy with one or more auth schemes and points the static Settings
 * at it. It then opens a tunnel or web request on a background task and answers the credential
 * prompt from the test thread through CredentialDialog.Answer. Success is judged by the target's
 * greeting arriving through the tunnel and by the proxy's request log, read through Requests. The
 * constructor starts the target and routes MyAuthenticationManager's log into _log, and Dispose
 * stops both and restores Settings. The Settings collection keeps these tests from running
 * alongside ProxyRulesTests, which writes the same statics.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GARNOTIA.Security;
using SyncApp;
using SyncApp.Logging;
using SyncApp.Proxy;
using SyncApp.Proxy.Authentication;
using Tests.Helpers;
using Xunit;

namespace Tests.Proxy
{
    /// <summary>
    /// Connections through ProxyTunnel, ProxyInfo and MyAuthenticationManager against the proxy
    /// stand-in, the prompt answered through its dialog. The target greets each connection with
    /// one server frame and echoes what it gets next, so a test sees the tunnel carry data.
    /// </summary>
    [Collection("Settings")]
    public class ProxyTunnelTests : ILog, IDisposable
    {
        /// <summary>
        /// The frame the target sends first on each connection; AssertGreeted compares against it.
        /// </summary>
        private static readonly byte[] Greeting = { 0x02, 0x11, 0x00, 0x00, 0x03 };
        private readonly TcpListener _target = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<string> _log = new List<string>();
        /// <summary>
        /// Captured when the test instance is built, before the test changes Settings; Dispose
        /// writes it back.
        /// </summary>
        private readonly Tuple<Settings.ProxyTypeEnum, string, int> _saved = Tuple.Create(Settings.ProxyType, Settings.ProxyAddress, Settings.ProxyPort);
        private ProxyServer _proxy;

        public ProxyTunnelTests()
        {
            _target.Start();
            Task.Run(() =>
            {
                try
                {
                    // Handles one connection at a time: it sends the greeting, echoes a single
                    // receive of up to 256 bytes, and closes. Stop makes AcceptSocket throw, which
                    // ends the loop.
                    while (true)
                        using (Socket client = _target.AcceptSocket())
                        {
                            client.Send(Greeting);
                            var echo = new byte[256];
                            client.Send(echo, client.Receive(echo), SocketFlags.None);
                        }
                }
                catch (Exception) { } // stopped
            });
            // The manager's log is static, so each test instance points it at itself again.
            MyAuthenticationManager.SetLog(this);
        }

        public void Log(LogLevel logLevel, string message) { Log(logLevel, message, null); }

        public void Log(LogLevel logLevel, string message, byte[] data)
        {
            // Entries are the level followed by the message, such as the "Error Failed tunnel
            // connection" line the cancel test matches. The list is locked because logging comes
            // from tunnel tasks.
            lock (_log) _log.Add(logLevel + " " + message);
        }

        public void Dispose()
        {
            _target.Stop();
            if (_proxy != null)
                _proxy.Dispose();
            Settings.ProxyType = _saved.Item1;
            Settings.ProxyAddress = _saved.Item2;
            Settings.ProxyPort = _saved.Item3;
        }

        private int TargetPort { get { return ((IPEndPoint)_target.LocalEndpoint).Port; } }

        private Uri StartProxy(string scheme, string extraArgs = "")
        {
            // The proxy accepts user bob with password pw, and extraArgs passes proxy options such
            // as --close or --redirect.
            _proxy = new ProxyServer(scheme, "bob", "pw", extraArgs);
            Settings.ProxyType = Settings.ProxyTypeEnum.ManualProxy;
            Settings.ProxyAddress = "127.0.0.1";
            Settings.ProxyPort = _proxy.Port;
            // Credentials are stored and looked up under this URI in the tests that follow.
            return new Uri("http://127.0.0.1:" + _proxy.Port);
        }

        private Task<Socket> Tunnel(string host = "127.0.0.1")
        {
            // Connect runs on a task because it blocks on the credential prompt, which the test
            // thread answers.
            return Task.Run(() => ProxyTunnel.Connect(host, TargetPort));
        }

        private string[] Requests(int count)
        {
            // Waits up to 5 s for at least count logged requests, then returns the log either way
            // and leaves a shortfall to the caller's assertions.
            SpinWait.SpinUntil(() => _proxy.Requests.Length >= count, 5000);
            return _proxy.Requests;
        }

        private static void AssertGreeted(Task<Socket> tunnel)
        {
            // The tunnel counts as working only if the target's greeting arrives through it; up to
            // 8 bytes are read.
            Assert.True(tunnel.Wait(10000), "no tunnel");
            var buffer = new byte[8];
            Assert.Equal(Greeting, buffer.Take(tunnel.Result.Receive(buffer)));
            tunnel.Result.Close();
        }

        [Fact]
        public void ManualProxyWithoutAuthCarriesTheServerConnection()
        {
            StartProxy("none");
            var received = new BlockingCollection<byte>();
            // The connection goes through the proxy, as the logged CONNECT shows. Its first
            // message is the greeting and its second is the echo of the 0x42 message.
            var connection = new ServerConnection("127.0.0.1", TargetPort, false, this);
            connection.MessageReceived += (type, start, length, buffer) => received.Add(type);
            Assert.True(connection.OpenSynchronously());
            byte type1, type2;
            Assert.True(received.TryTake(out type1, 5000));
            connection.SendMessage(0x42, new byte[] { 1, 2, 3 });
            Assert.True(received.TryTake(out type2, 5000));
            connection.Close();
            // 0x11 is the greeting's type as MessageReceived reports it, and 0x42 comes back
            // because the target echoes the sent message.
            Assert.Equal(new byte[] { 0x11, 0x42 }, new[] { type1, type2 });
            // One CONNECT, with no credentials in the log's user field.
            Assert.Equal(new[] { "CONNECT 127.0.0.1:" + TargetPort + " -:- 200 ok" }, Requests(1));
        }

        // NTLM and Negotiate first try the logged-on user, whom the proxy refuses: their first
        // prompt is already marked incorrect.
        [Theory]
        [InlineData("basic", "--close", false)]
        [InlineData("digest", "", false)]
        [InlineData("ntlm", "--close", true)]
        [InlineData("negotiate", "", true)]
        public void SchemePromptsRefusesWrongCredentialsThenOpensTheTunnelAndCachesThem(string scheme, string extraArgs, bool firstMarkedIncorrect)
        {
            // Answer returns whether the prompt it answered was shown as marked incorrect; its
            // third argument saves the credential and its fourth confirms rather than cancels.
            StartProxy(scheme, extraArgs);
            Task<Socket> tunnel = Tunnel();
            Assert.Equal(firstMarkedIncorrect, CredentialDialog.Answer("bob", "wrong", false, true));
            // The wrong password is refused, so the second prompt comes up marked.
            Assert.True(CredentialDialog.Answer("bob", "pw", false, true));
            AssertGreeted(tunnel);

            AssertGreeted(Tunnel()); // cached: no prompt
            // NTLM and Negotiate log more requests per attempt, hence 9 instead of 5.
            string[] requests = Requests(firstMarkedIncorrect ? 9 : 5);
            // The two successes by bob are the first tunnel and the cached one.
            Assert.Equal(2, requests.Count(r => r.EndsWith(":bob 200 ok")));
            Assert.Contains(requests, r => r.Contains(":bob 407 refused"));
            if (firstMarkedIncorrect) // the three-message exchange
                Assert.Equal(4, requests.Count(r => r.EndsWith(" 407 type2")));
        }

        [Fact]
        public void CancelEndsTheAttemptWithAnErrorInTheLog()
        {
            StartProxy("basic");
            Task<Socket> tunnel = Tunnel();
            // Cancels the first prompt, which is not marked incorrect.
            Assert.False(CredentialDialog.Answer("bob", "pw", false, false));
            // Task.Wait wraps the ProxyException in an AggregateException.
            var ex = Assert.Throws<AggregateException>(() => tunnel.Wait(10000));
            Assert.IsType<ProxyTunnel.ProxyException>(ex.InnerException);
            lock (_log) Assert.Contains(_log, l => l.StartsWith("Error Failed tunnel connection"));
        }

        [Fact]
        public void SavedCredentialIsLoadedAfterRestartAndClearedByClearCredentials()
        {
            Uri proxyUri = StartProxy("digest");
            Task<Socket> tunnel = Tunnel();
            // The third argument true saves the credential, and it lands in the system credential
            // store under a name built from the scheme and the proxy URI.
            Assert.False(CredentialDialog.Answer("bob", "pw", true, true));
            AssertGreeted(tunnel);
            string target = "GpsLogBook_Digest_" + proxyUri;
            Assert.Equal("bob", new CredentialSet(target).Single().UserName);

            // Rerunning the static initializer drops the manager's in-memory state, so the
            // password below can only come from the saved entry.
            typeof(MyAuthenticationManager).TypeInitializer.Invoke(null, null); // as after a restart
            MyAuthenticationManager.SetLog(this);
            Assert.Equal("pw", MyAuthenticationManager.Credentials.GetCredential(proxyUri, "Digest").Password);
            AssertGreeted(Tunnel()); // no prompt

            MyAuthenticationManager.ClearSavedCreedentials(); // what the About window's hidden panel calls
            // Clearing removes both the stored entry and the in-memory credential.
            Assert.Empty(new CredentialSet(target));
            Assert.Null(MyAuthenticationManager.Credentials.GetCredential(proxyUri, "Digest"));
        }

        [Fact]
        public void GetDetailsListsTheOfferedMethodsAndWhichHaveCredentials()
        {
            Uri proxyUri = StartProxy("basic,ntlm");
            // The proxy offers Basic and NTLM. AuthMethods lists them as the challenge names them,
            // and CredentialsAvailable runs parallel to it.
            ProxyInfo info = ProxyInfo.GetDetails("127.0.0.1", TargetPort);
            Assert.Equal(proxyUri, info.Proxy);
            Assert.Equal(new[] { "Basic", "NTLM" }, info.AuthMethods);
            Assert.Equal(new[] { false, false }, info.CredentialsAvailable);

            // Adding a Basic credential flips only the first flag.
            MyAuthenticationManager.AddOrReplaceCredentialIfValid(proxyUri, "Basic", new NetworkCredential("bob", "pw"));
            Assert.Equal(new[] { true, false }, ProxyInfo.GetDetails("127.0.0.1", TargetPort).CredentialsAvailable);

            Settings.ProxyType = Settings.ProxyTypeEnum.NoProxy;
            // Without a proxy there are no details, and null comes back.
            Assert.Null(ProxyInfo.GetDetails("127.0.0.1", TargetPort));
        }

        [Fact]
        public void WebClientPromptsOn407AndRetriesWithTheNewCredentials()
        {
            var site = new TcpListener(IPAddress.Loopback, 0); // the proxy sends other hosts here
            site.Start();
            int sitePort = ((IPEndPoint)site.LocalEndpoint).Port;
            // Serves one request with a 5-byte body and then closes.
            Task.Run(() =>
            {
                using (Socket client = site.AcceptSocket())
                {
                    client.Receive(new byte[4096]);
                    client.Send(Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: 5\r\n\r\nhello"));
                }
            });
            StartProxy("basic", "--redirect 127.0.0.1:" + sitePort);
            string page = null;
            // The download goes through the proxy. Its first attempt gets a 407, which brings up
            // the prompt answered below, and the call is retried with the new credential.
            Task call = Task.Run(() => MyAuthenticationManager.AssignProxyDetails(new WebClient(), true, new Uri("http://sync.invalid/"),
                (wc, uri) => page = wc.DownloadString(uri)));
            // The first prompt is not marked incorrect, since no credentials had been tried.
            Assert.False(CredentialDialog.Answer("bob", "pw", false, true));
            Assert.True(call.Wait(10000));
            site.Stop();
            Assert.Equal("hello", page);
            // sync.invalid resolves nowhere, so the page can only have come through the proxy's
            // redirect; the last logged request carries bob's Basic credential.
            Assert.Equal("GET http://sync.invalid/ Basic:bob 200 ok", Requests(3).Last());
        }

        [Fact]
        public void NoProxyConnectsDirectlyAndSystemProxyFollowsHttpProxy()
        {
            // The proxy redirects every CONNECT to the target, so a tunnel to any host name
            // reaches it.
            Uri proxyUri = StartProxy("none", "--redirect 127.0.0.1:" + TargetPort);
            Settings.ProxyType = Settings.ProxyTypeEnum.NoProxy;
            Assert.False(ProxyInfo.ProxyRequired("sync.invalid", TargetPort));
            AssertGreeted(Tunnel());

            IWebProxy saved = WebRequest.DefaultWebProxy;
            Environment.SetEnvironmentVariable("http_proxy", proxyUri.ToString());
            try
            {
                // http_proxy is set before the system proxy is built, so it picks the variable up.
                WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy(); // as mono makes it at start
                Settings.ProxyType = Settings.ProxyTypeEnum.SystemProxy;
                Assert.False(ProxyInfo.ProxyRequired("127.0.0.1", TargetPort)); // loopback is bypassed
                // A host that is not loopback gets the proxy URI set through http_proxy.
                Assert.Equal(proxyUri, ProxyInfo.GetProxyUri("sync.invalid", TargetPort));
                // sync.invalid has no address, so this tunnel works only through the proxy.
                AssertGreeted(Tunnel("sync.invalid"));
            }
            finally
            {
                // Restored in finally, so later tests see no http_proxy and the old default proxy.
                Environment.SetEnvironmentVariable("http_proxy", null);
                WebRequest.DefaultWebProxy = saved;
            }
            // Only the SystemProxy tunnel passed through the proxy; the NoProxy one left no entry.
            Assert.Equal(new[] { "CONNECT sync.invalid:" + TargetPort + " -:- 200 ok" }, Requests(1));
        }
    }
}
