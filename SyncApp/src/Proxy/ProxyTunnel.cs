/*
 * Opens a TCP connection to a destination host and port, going through an HTTP proxy with the
 * CONNECT method when ProxyInfo reports that one is needed. A CONNECT request is written to the
 * socket and a single proxy reply is read back. That reply is parsed into an HttpResponse, and
 * every 407 challenge is answered through MyAuthenticationManager until the proxy stops
 * challenging. A final 200 leaves the socket as a raw tunnel to the destination. Failures are
 * logged and surfaced as ProxyException, which carries the last proxy response when there is one.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SyncApp.Logging;
using SyncApp.Proxy.Authentication;


namespace SyncApp.Proxy
{
    public class ProxyTunnel
    {
        /// <summary>
        /// Failure raised by every tunnel path. Other exceptions are wrapped in it, with the
        /// original kept as the inner exception.
        /// </summary>
        public class ProxyException : Exception
        {
            /// <summary>
            /// Null when the failure came before any proxy reply was parsed, such as a refused TCP
            /// connect or a "No proxy required" check.
            /// </summary>
            public HttpResponse Response { get; private set; }

            public ProxyException(string message, HttpResponse response)
                : this(message, response, null)
            {
            }

            public ProxyException(string message, HttpResponse response, Exception innerException)
                : base(message, innerException)
            {
                Response = response;
            }
        }

        #region private static methods
        /// <summary>
        /// Each proxy reply is read with one Receive into a buffer of this many bytes, so the
        /// parser sees only what arrived in that single call.
        /// </summary>
        private const int BUFFER_SIZE = 51200;

        /// <summary>
        /// Send the HTTP CONNECT command with host and port separationg by a colon
        /// </summary>
        internal static void SendCONNECT(Socket s, string host, int port)
        {
            // For host "example.org" and port 443 this yields "CONNECT example.org:443 HTTP/1.0"
            // followed by an empty line, which ends the header block.
            string connectCommand = String.Format("CONNECT {0}:{1} HTTP/1.0\r\n\r\n", host, port);
            byte[] connectBytes = Encoding.ASCII.GetBytes(connectCommand);
            s.Send(connectBytes);
        }

        /// <summary>
        /// Send a proxy authenticated CONNECT method
        /// </summary>
        internal static void SendAuthCONNECT(Socket s, string host, int port, Authorization auth)
        {
            List<HttpHeader> headers = new List<HttpHeader>();
            // The challenge answer is sent as the Proxy-Authorization header.
            headers.Add(new HttpHeader("Proxy-Authorization", auth.Message));
            SendAuthCONNECT(s, host, port, headers);
        }

        /// <summary>
        /// Builds the same request as SendCONNECT but inserts each header as "Name: Value" before
        /// the blank line. A null or empty list gives exactly the unauthenticated request.
        /// </summary>
        internal static void SendAuthCONNECT(Socket s, string host, int port, IList<HttpHeader> headers)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendFormat("CONNECT {0}:{1} HTTP/1.0\r\n", host, port);
            if (headers != null && headers.Count > 0)
            {
                for (int i = 0; i < headers.Count; i++)
                {
                    builder.AppendFormat("{0}: {1}\r\n", headers[i].Name, headers[i].Value);
                }
            }
            // The empty line terminates the header block; the proxy waits for it before replying.
            builder.Append("\r\n");
            string connectCommand = builder.ToString();

            // Encoding.ASCII replaces any non-ASCII character in the host or header values with
            // '?'.
            byte[] connectBytes = Encoding.ASCII.GetBytes(connectCommand);

            s.Send(connectBytes);
        }

        #endregion

        #region public static methods

        /// <summary>
        /// Returns a connected IPv4 socket, either straight to the destination or tunnelled through
        /// the proxy. On failure the socket is closed and a ProxyException is thrown.
        /// </summary>
        public static Socket Connect(string host, int port)
        {
            Uri destUri = ProxyInfo.MakeUri(host, port);
            // Defaulting the proxy to the destination itself lets one equality test below select
            // the direct path.
            Uri proxyUri = destUri;
            if (ProxyInfo.ProxyRequired(destUri))
            {
                proxyUri = ProxyInfo.GetProxyUri(destUri);
            }

            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                // Uri equality: when no proxy applied, both variables hold the same destination
                // URI.
                if (destUri == proxyUri)
                {
                    s.Connect(destUri.Host, destUri.Port);
                    return s;
                }

                s.Connect(proxyUri.Host, proxyUri.Port);

                // Passed by ref because the handshake may close the socket and replace it with a
                // new connection to the same proxy.
                ProxyConnect(host, port, proxyUri, destUri, ref s);

                return s;
            }
            catch (Exception ex)
            {
                // The partly set-up socket is released before the error propagates, so callers
                // never receive a socket from a failed call.
                s.Close();
                s = null;

                // Existing ProxyExceptions are logged with their proxy response and rethrown
                // unchanged; anything else is wrapped so callers only need to catch one type.
                if (ex is ProxyException)
                {
                    HttpResponse response = ((ProxyException)ex).Response;
                    MyAuthenticationManager.LogFormat(LogLevel.Error, "Failed tunnel connection: {0}\r\nResponse: {1}", ex.Message, response == null ? string.Empty : response.ToString());
                    throw;
                }
                else
                {
                    MyAuthenticationManager.LogFormat(LogLevel.Error, "Failed tunnel connection: {0}", ex.Message);
                    throw new ProxyException("Could not connect to proxy.", null, ex);
                }
            }
        }

        /// <summary>
        /// Runs the CONNECT handshake on a socket already connected to the proxy and returns only
        /// when the proxy answers 200. Any other outcome throws a ProxyException.
        /// </summary>
        private static void ProxyConnect(string host, int port, Uri proxyUri, Uri destinationUri, ref Socket s)
        {
            HttpResponse httpResponse = null;

            try
            {
                // The handshake is meaningless without a distinct proxy, so this case is treated
                // as a failure rather than a silent no-op.
                if (proxyUri == null || proxyUri == destinationUri)
                {
                    throw new ProxyException("No proxy required.", null);
                }

                MyAuthenticationManager.LogFormat(LogLevel.Info, "Connecting to proxy: {0}", proxyUri);

                byte[] bytes = new byte[BUFFER_SIZE];
                int bytesReceived;

                SendCONNECT(s, host, port);

                bytesReceived = s.Receive(bytes);

                // The method name is passed along with the response, presumably for the
                // authentication code that reads the challenge.
                httpResponse = new HttpResponse(bytes, 0, bytesReceived, proxyUri, "CONNECT");

                // A reply whose status line does not start with HTTP is not an HTTP proxy answer,
                // so the handshake stops before any credentials are sent.
                if (!httpResponse.HeaderVersion.StartsWith("HTTP", StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new ProxyException("Unknown proxy response.", httpResponse);
                }

                // Counts the authenticated attempts already sent. It is zero on the first 407, so
                // a rejection can be told apart from the initial challenge.
                int tryCount = 0;

                // Each pass answers one 407 challenge and reads the next reply. The loop ends on
                // any other status code.
                while (httpResponse.ResponseCode == 407)
                {
                    MyAuthenticationManager.AddDefaultCredentials(proxyUri);
                    bool reqsCredentials;
                    string authType;
                    string realm;
                    // Builds an answer from the challenge in the current response. The out values
                    // report whether credentials are required, which scheme was chosen and the
                    // realm.
                    Authorization auth =
                        MyAuthenticationManager.Authenticate(httpResponse, MyAuthenticationManager.Credentials,
                                                             out reqsCredentials, out authType, out realm);

                    // Without a realm in the challenge, the proxy host name is shown when
                    // prompting for credentials.
                    realm = realm ?? httpResponse.ChallangedUri.Host;

                    if (auth == null) //failed to authenticate
                    {
                        // No answer could be built. The user is asked only when the scheme needs
                        // credentials; otherwise no supported scheme was offered and the handshake
                        // fails.
                        if (reqsCredentials)
                        {
                            MyAuthenticationManager.PromptForCredentials(proxyUri, authType, realm, false);
                            auth = MyAuthenticationManager.Authenticate(httpResponse, MyAuthenticationManager.Credentials);
                        }
                        else
                        {
                            throw new ProxyException("No supported authentication method found.", httpResponse);
                        }
                    }

                    // Negotiating schemes use several round trips, so a further 407 during an
                    // unfinished exchange is expected. Only a fresh, incomplete handshake after an
                    // attempt forces a new prompt.
                    if (MyAuthenticationManager.IsNegotiableAuthentication(authType)) // Negotiate, NTLM, Kerberos
                    {
                        //negotioable protocols require 3 responses
                        if (!auth.Complete && tryCount > 0) // a new handshake after one was sent: the proxy refused it
                        {
                            //prompt for credentials again and start over with them
                            MyAuthenticationManager.PromptForCredentials(proxyUri, authType, realm, true);
                            auth = MyAuthenticationManager.Authenticate(httpResponse, MyAuthenticationManager.Credentials);
                        }
                    }
                    else if (tryCount > 0) // other protocols if already tried once, prompt for new credentials
                    {
                        MyAuthenticationManager.PromptForCredentials(proxyUri, authType, realm, true);
                        auth = MyAuthenticationManager.Authenticate(httpResponse, MyAuthenticationManager.Credentials);
                    }

                    // Proxy services will generally close the connection after a 407 response if NTLM or Negotiate has failed 
                    // at least once.
                    // (Well, Proxy Checker v4.1 doesn't - it keeps replying with 407 to all auth attempts, NTLM or not)
                    // we'll check for ntlm/negotiate authtype on the original challenge response because the 407 will 
                    // state close to kill NTLM for the first attempt.
                    HttpHeader header = httpResponse.FindHeader("Connection");

                    // The proxy may have dropped the connection after its 407. The request is then
                    // sent on a new connection to the same proxy endpoint, and the caller's socket
                    // is replaced through the ref parameter.
                    if (!s.Connected || (
                        header != null && String.Compare(header.Value, "close", StringComparison.InvariantCultureIgnoreCase) == 0))
                    {
                        // The endpoint is read before Close, while the socket still holds it.
                        EndPoint remEP = s.RemoteEndPoint;
                        s.Close();
                        s = new Socket(s.AddressFamily, s.SocketType, s.ProtocolType);
                        s.Connect(remEP);
                    }

                    // The authenticated CONNECT always goes out on the current socket, which may
                    // be the replacement.
                    SendAuthCONNECT(s, host, port, auth);

                    bytesReceived = s.Receive(bytes);

                    httpResponse = new HttpResponse(bytes, 0, bytesReceived, proxyUri, "CONNECT");

                    tryCount++;

                    // Service requires more to fully authenticate - generally for negotiates
                    if (httpResponse.ResponseCode == 200 && MyAuthenticationManager.IsNegotiableAuthentication(authType))
                    {
                        // send the final reply to complete handshake
                        auth = MyAuthenticationManager.Authenticate(httpResponse, MyAuthenticationManager.Credentials);
                    }
                }

                // The loop has exited, so the status is no longer 407; only 200 means the tunnel
                // is open.
                if (httpResponse.ResponseCode == 200)
                {
                    return;
                }

                // For example, a 403 reply produces "Proxy failed to connect [403]:" followed by
                // the proxy's reason text.
                throw new ProxyException(string.Format("Proxy failed to connect [{0}]:{1}", httpResponse.ResponseCode, httpResponse.ResponseMessage), httpResponse);
            }
            catch (Exception ex)
            {
                // ProxyExceptions pass through as they are; socket and parse errors are wrapped
                // with the last response seen, which may be null.
                if (ex is ProxyException)
                {
                    throw;
                }

                throw new ProxyException("Could not connect to proxy.", httpResponse, ex);
            }
        }

        /// <summary>
        /// Runs the CONNECT handshake on a socket the caller has already connected to the proxy. If
        /// the handshake replaced the connection, the caller's variable ends up holding the new
        /// socket.
        /// </summary>
        public static void Connect(string host, int port, ref Socket s)
        {
            IWebProxy proxy = WebRequest.DefaultWebProxy;

            try
            {
                Uri destUri = ProxyInfo.MakeUri(host, port);
                // The proxy URI is looked up without first asking whether a proxy is required;
                // ProxyConnect rejects a null or identical URI.
                Uri proxyUri = ProxyInfo.GetProxyUri(destUri);
                ProxyConnect(host, port, proxyUri, destUri, ref s);
            }
            catch (Exception ex)
            {
                if (ex is ProxyException)
                {
                    HttpResponse response = ((ProxyException)ex).Response;
                    MyAuthenticationManager.LogFormat(LogLevel.Error, "Failed tunnel connection: {0}\r\nResponse: {1}", ex.Message, response == null ? string.Empty : response.ToString());
                    throw;
                }
                else
                {
                    MyAuthenticationManager.LogFormat(LogLevel.Error, "Failed tunnel connection: {0}", ex.Message);
                    throw new ProxyException("Could not connect to proxy.", null, ex);
                }
            }
        }
        #endregion
    }
}
