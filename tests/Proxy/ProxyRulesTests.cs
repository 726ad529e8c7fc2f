/*
 * Tests HttpResponse parsing, MyAuthenticationManager's challenge parsing and Digest answers, and
 * ProxyInfo.MakeUri. The last test runs ProxyTunnel.Connect against a one-shot loopback listener
 * that sends a bad proxy reply. Responses are built from ASCII text with a fixed proxy URI and
 * CONNECT as the method, and those two feed the Digest hash. The last test writes the static
 * Settings, which is why the class shares the Settings collection and restores the old values in
 * finally.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SyncApp;
using SyncApp.Proxy;
using SyncApp.Proxy.Authentication;
using Xunit;

namespace Tests.Proxy
{
    [Collection("Settings")]
    public class ProxyRulesTests
    {
        /// <summary>
        /// Digest's HA2 uses this URI's string form, trailing slash included.
        /// </summary>
        private static readonly Uri ProxyUri = new Uri("http://proxy:3128/");

        private static HttpResponse Parse(string text)
        {
            // The URI and method are the request this response answers; Digest builds its HA2 from
            // them.
            return new HttpResponse(Encoding.ASCII.GetBytes(text), ProxyUri, "CONNECT");
        }

        private static string Md5(string text)
        {
            // Lowercase hex, two digits per byte, the form in which Digest hashes are compared.
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        [Theory]
        [InlineData("\r\n", "")]
        [InlineData("\n", "")]
        [InlineData("\r\n", "body")]
        [InlineData("\n", "body")]
        public void HttpResponseSplitsStatusHeadersAndContent(string eol, string body)
        {
            // Joining an empty element and then the body puts a blank line before the body with
            // both CRLF and bare LF. Each header comes back as name and value joined by a colon
            // with the space dropped, and Connection: close sets CloseAccordingToHeader.
            HttpResponse r = Parse(string.Join(eol, "HTTP/1.1 407 Proxy Authentication Required", "Proxy-Authenticate: Basic realm=\"x\"", "Connection: close", "", body));
            Assert.Equal("HTTP/1.1", r.HeaderVersion);
            Assert.Equal(407, r.ResponseCode);
            Assert.Equal("Proxy Authentication Required", r.ResponseMessage);
            Assert.Equal(new[] { "Proxy-Authenticate:Basic realm=\"x\"", "Connection:close" }, r.Headers.Select(h => h.ToString()));
            Assert.True(r.CloseAccordingToHeader);
            Assert.Equal(body, Encoding.ASCII.GetString(r.Content));
        }

        [Theory]
        [InlineData("TlRMTVNTUAACAAAADAAMADAAAAA=")]
        [InlineData("TlRMTVNTUAACAAAADAAMADAAAA==")]
        public void ChallengeHeadersGiveSchemesAndTokens(string token)
        {
            // Three Proxy-Authenticate headers. The Digest one mixes a quoted value holding a
            // comma and a space, an unquoted nonce, a missing space after a comma, and a quoted
            // comma list.
            HttpResponse r = Parse("HTTP/1.1 407 X\r\nProxy-Authenticate: NTLM " + token + "\r\n" +
                "Proxy-Authenticate: Digest realm=\"a b, c\", nonce=abc,qop=\"auth,auth-int\", stale=false\r\nProxy-Authenticate: Basic\r\n\r\n");
            Assert.Equal(new[] { "NTLM", "Digest", "Basic" }, MyAuthenticationManager.GetAuthMechanisms(r));

            MyAuthenticationManager.AuthenticationData ntlm = MyAuthenticationManager.GetAuthData(r.Headers.Take(1).ToList());
            // The NTLM token ends in one or two '=' padding characters, yet it stays whole as a
            // token name with a null value instead of being split at '='.
            Assert.Equal(token, ntlm.Tokens.Single().Name);
            Assert.Null(ntlm.Tokens.Single().Value);

            // Given the Digest and Basic headers, the data comes back as Digest.
            MyAuthenticationManager.AuthenticationData digest = MyAuthenticationManager.GetAuthData(r.Headers.Skip(1).ToList());
            Assert.Equal("Digest", digest.AuthType);
            // QOP is looked up in a different case from the header's qop and is still found, and
            // the quoted realm keeps its comma and space.
            Assert.Equal(new[] { "a b, c", "abc", "auth,auth-int", "false" }, new[] { "realm", "nonce", "QOP", "stale" }.Select(digest.GetTokenValue));
        }

        // qop "auth-int" hashes the 407's (empty) body: H("").
        [Theory]
        [InlineData(", qop=\"auth,auth-int\"", "auth-int")]
        [InlineData(", qop=auth", "auth")]
        [InlineData("", null)]
        [InlineData(", qop=\"auth-conf,other\"", "none")]
        public void DigestChoosesTheQopAndAnswersPerRfc2617(string qopParameter, string qop)
        {
            HttpResponse r = Parse("HTTP/1.1 407 X\r\nProxy-Authenticate: Digest realm=\"r\", nonce=\"n1\"" + qopParameter + "\r\n\r\n");
            // The credential is registered for ProxyUri and Digest, which is where Authenticate
            // looks it up.
            var credentials = new CredentialCache { { ProxyUri, "Digest", new NetworkCredential("bob", "pw") } };
            Authorization auth = MyAuthenticationManager.Authenticate(r, credentials);
            // A qop list offering neither auth nor auth-int leaves no usable qop, so no
            // Authorization is made.
            if (qop == "none")
            {
                Assert.Null(auth);
                return;
            }
            // Parses name=value pairs with optional quotes; a value ends at a quote or a comma, so
            // cnonce and response come out bare.
            var fields = Regex.Matches(auth.Message, "(\\w+)=\"?([^\",]*)").Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            string ha1 = Md5("bob:r:pw");
            string ha2 = Md5("CONNECT:" + ProxyUri + (qop == "auth-int" ? ":" + Md5("") : ""));
            string expected = qop == null ? Md5(ha1 + ":n1:" + ha2) : Md5(string.Join(":", ha1, "n1", "00000001", fields["cnonce"], qop, ha2));
            // Without a qop parameter in the challenge, the answer carries no qop field either.
            Assert.Equal(qop, fields.ContainsKey("qop") ? fields["qop"] : null);
            Assert.Equal(expected, fields["response"]);
        }

        [Theory]
        [InlineData("NTLM")]
        [InlineData("Negotiate")]
        public void ConcurrentChallengesForOneSpnEachGetTheFirstToken(string scheme)
        {
            // A loopback proxy URI and no credentials, with 200 calls running in parallel on one
            // response object.
            var response = new HttpResponse(Encoding.ASCII.GetBytes("HTTP/1.1 407 X\r\nProxy-Authenticate: " + scheme + "\r\n\r\n"),
                new Uri("http://127.0.0.1:3128/"), "CONNECT");
            var messages = new ConcurrentBag<string>();
            Parallel.For(0, 200, i => messages.Add(MyAuthenticationManager.Authenticate(response, null).Message));
            Assert.Equal(200, messages.Count);
            // Each message starts with the scheme and a space. A null Authorization would throw
            // inside the loop, and Parallel.For would rethrow that and fail the test.
            Assert.All(messages, m => Assert.StartsWith(scheme + " ", m));
        }

        [Fact]
        public void TargetUriKeepsAUriAndMakesOneOfAHostName()
        {
            // A string that already parses as a URI is kept as given and the port is ignored; a
            // bare host name becomes https with that port.
            Assert.Equal(new Uri("http://sync.example/a"), ProxyInfo.MakeUri("http://sync.example/a", 4433));
            Assert.Equal(new Uri("https://httpsync.example:4433/"), ProxyInfo.MakeUri("httpsync.example", 4433));
        }

        [Theory]
        [InlineData("SSH-2.0-OpenSSH_9.2\r\n", "Could not connect to proxy.")]
        [InlineData("RTSP/1.0 200 OK\r\n\r\n", "Unknown proxy response.")]
        [InlineData("HTTP/1.1 407 Proxy Authentication Required\r\n\r\n", "No supported authentication method found.")]
        [InlineData("HTTP/1.1 502 Bad Gateway\r\n\r\n", "Proxy failed to connect [502]:Bad Gateway")]
        public void TunnelFailsOnAReplyThatIsNotHttpOrNot200(string reply, string message)
        {
            // Port 0 lets the system pick a free port. The listener serves one connection: it
            // reads the request once, sends the canned reply and closes.
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            Task.Run(() =>
            {
                using (Socket client = proxy.AcceptSocket())
                {
                    client.Receive(new byte[4096]);
                    client.Send(Encoding.ASCII.GetBytes(reply));
                }
            });
            // Settings are static and shared, so the old proxy values are saved and put back in
            // finally.
            var saved = Tuple.Create(Settings.ProxyType, Settings.ProxyAddress, Settings.ProxyPort);
            Settings.ProxyType = Settings.ProxyTypeEnum.ManualProxy;
            Settings.ProxyAddress = "127.0.0.1";
            Settings.ProxyPort = ((IPEndPoint)proxy.LocalEndpoint).Port;
            try
            {
                // Port 9 is never reached because the listener answers the CONNECT itself. The
                // reply picks the message: non-HTTP text, a non-HTTP protocol line, a 407 with no
                // challenge, or a 502 carrying its code and reason.
                var ex = Assert.Throws<ProxyTunnel.ProxyException>(() => ProxyTunnel.Connect("127.0.0.1", 9));
                Assert.Equal(message, ex.Message);
            }
            finally
            {
                // Stopping the listener also makes a still-pending AcceptSocket throw, ending the
                // task.
                proxy.Stop();
                Settings.ProxyType = saved.Item1;
                Settings.ProxyAddress = saved.Item2;
                Settings.ProxyPort = saved.Item3;
            }
        }
    }
}
