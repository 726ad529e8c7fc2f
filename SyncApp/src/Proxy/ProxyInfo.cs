/*
 * Reports how a target host and port are reached through a proxy according to Settings.ProxyType.
 * GetDetails checks ProxyRequired and resolves the proxy URI. It then probes the proxy by sending
 * CONNECT on a throwaway socket and parsing the single reply with HttpResponse: 200 gives an empty
 * method list, and 407 gives the schemes reported by MyAuthenticationManager. For each scheme it
 * records whether stored credentials exist for the proxy. MakeUri turns the host and port into the
 * URI used for every lookup.
 */
using System;
using System.Net;
using System.Net.Sockets;
using SyncApp.Proxy.Authentication;
using System.Windows.Forms;

namespace SyncApp.Proxy
{
    public class ProxyInfo
    {
        public Uri Proxy { get; private set; }
        public string[] AuthMethods { get; private set; }
        public bool[] CredentialsAvailable { get; private set; }

        /// <summary>
        /// Instances are created only by GetDetails.
        /// </summary>
        private ProxyInfo()
        {
        }

        #region Static details
        public static ProxyInfo GetDetails(string host, int port)
        {
            Uri uri = MakeUri(host, port);
            // Returns null when no proxy applies, which also keeps GetProxyUri's null result away
            // from the probe.
            if (!ProxyRequired(uri))
                return null;

            Uri proxy = GetProxyUri(uri);

            string[] authMethods = null;
            bool[] crdAvail = null;

            try
            {
                Socket socket = null;
                // Only one Receive of up to 2048 bytes is read and parsed.
                byte[] inData = new byte[2 * 1024];
                int inLength = 0;

                try
                {
                    socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    socket.Connect(proxy.Host, proxy.Port);

                    ProxyTunnel.SendCONNECT(socket, host, port);

                    inLength = socket.Receive(inData);
                }
                finally
                {
                    // The socket is closed before parsing, whether or not the exchange succeeded.
                    if (socket != null)
                        socket.Close();
                }

                HttpResponse response = new HttpResponse(inData, 0, inLength, proxy, "CONNECT");
                if (response.ResponseCode == /*OK*/200)
                {
                    // create no tunnel, no proxy ... consider connected
                    authMethods = new string[0];
                }
                else if (response.ResponseCode == /*Proxy Authentication Required*/407)
                {
                    authMethods = MyAuthenticationManager.GetAuthMechanisms(response);
                }
            }
            catch (Exception)
            {
            }

            // Any failure to connect, send or parse, and any status other than 200 or 407, leaves
            // authMethods null, so both arrays stay null in the result.
            if (authMethods != null)
            {
                crdAvail = new bool[authMethods.Length];

                for (int i = 0; i < authMethods.Length; i++)
                {
                    // Each flag is true when the manager's credential store has an entry for the
                    // proxy URI and that scheme.
                    crdAvail[i] = MyAuthenticationManager.Credentials.GetCredential(proxy, authMethods[i]) != null;
                }
            }

            return new ProxyInfo
            {
                AuthMethods = authMethods,
                CredentialsAvailable = crdAvail,
                Proxy = proxy
            };
        }

        public static bool ProxyRequired(string host, int port)
        {
            return ProxyRequired(MakeUri(host, port));
        }

        public static bool ProxyRequired(Uri uri)
        {
            if (Settings.ProxyType == Settings.ProxyTypeEnum.SystemProxy)
            {
                // Ask the framework if we require a proxy for this request.
                var proxy = WebRequest.DefaultWebProxy;
                Uri server = proxy.GetProxy(uri);
                // The system proxy returns the target itself when the target is bypassed, and
                // Uri's equality operator compares by value, so a differing URI means a proxy
                // applies.
                return (server != uri);
            }
            else
            {
                // Manual mode always needs a proxy; NoProxy never does.
                return Settings.ProxyType != Settings.ProxyTypeEnum.NoProxy;
            }
        }

        public static Uri GetProxyUri(string host, int port)
        {
            return GetProxyUri(MakeUri(host, port));
        }

        public static Uri GetProxyUri(Uri uri)
        {
            if (Settings.ProxyType == Settings.ProxyTypeEnum.SystemProxy)
            {
                var proxy = WebRequest.DefaultWebProxy;
                return proxy.GetProxy(uri);
            }
            else if (Settings.ProxyType == Settings.ProxyTypeEnum.ManualProxy)
            {
                // Manual proxies are always addressed over plain http, using the configured
                // address and port.
                return new Uri(string.Format("http://{0}:{1}", Settings.ProxyAddress, Settings.ProxyPort));
            }

            // NoProxy, or any other setting, yields null.
            return null;
        }

        public static Uri GetSystemProxyUri(string host, int port)
        {
            return GetSystemProxyUri(MakeUri(host, port));
        }

        public static Uri GetSystemProxyUri(Uri uri)
        {
            // Ask the framework if we require a proxy for this request.
            var proxy = WebRequest.DefaultWebProxy;
            return proxy.GetProxy(uri);
        }

        internal static Uri MakeUri(string host, int port)
        {
            string uri = null;
            if (host.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase) || host.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
            {
                uri = host;
            }
            else
            {
                if (port == 80)
                    uri = string.Format("http://{0}", host, port);
                else
                    uri = string.Format("https://{0}:{1}", host, port);
            }

            return new Uri(uri);
        }

        #endregion
    }
}
