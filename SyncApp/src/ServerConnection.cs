/*
 * Keeps one client connection to the sync server and reports its lifecycle and incoming messages
 * through events. Opening is asynchronous: each step advances a private state value and then
 * starts the next step from the previous callback. The steps are resolving the host, or the proxy
 * when one is required, then a TCP connect, an optional CONNECT tunnel through ProxyTunnel, an
 * optional TLS handshake, and finally attaching a ServerStreamProcessor that receives messages.
 * Each step checks that the state is the one it expects; failures raise ExceptionOccured and reset
 * through Close. An AutoResetEvent lets OpenSynchronously wait for the chain to succeed or fail.
 */
using System;
using System.Linq;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using SyncApp.Logging;
using SyncApp.MessageProcessing;
using SyncApp.Interface;
using SyncApp.Proxy;


namespace SyncApp
{
    /// <summary>
    /// Handles messages from the server.
    /// </summary>
    internal class ServerConnection
    {
        /// <summary>
        /// Buffer size given to the stream processor; MaxBodySize subtracts the framing overhead
        /// from it.
        /// </summary>
        private const int MESSAGE_BUFFER_SIZE = 1024;

        public delegate void ConnectionStatusChangedHandler(bool connected);
        public event ConnectionStatusChangedHandler ConnectionStatusChanged;

        public delegate void ExceptionOccuredHandler(string source, string message, Exception ex);
        public event ExceptionOccuredHandler ExceptionOccured;

        /// <summary>
        /// Arguments give the message type and where the body lies inside the shared receive
        /// buffer.
        /// </summary>
        public delegate void MessageReceivedHandler(byte messageType, int bodyStartIndex, int bodyLength, byte[] buffer);
        public event MessageReceivedHandler MessageReceived;

        private Socket _Socket;
        private Stream _InternalStream;
        private IMessageStreamProcessor _Processor;
        private ILog _Log;
        /// <summary>
        /// Volatile because it is written from DNS, socket and TLS callbacks on pool threads and
        /// read by callers on other threads.
        /// </summary>
        private volatile ConnectionStateEnum _State;
        private bool _UseSSL;
        private IPEndPoint _IPEndPoint;
        private string _Host;
        private int _Port;
        private bool _UseProxy;
        private Uri _ProxyUri;
        /// <summary>
        /// Signalled when the open chain reaches Connected, when a resolve step fails, or when
        /// Close tears down a socket; OpenSynchronously waits on it.
        /// </summary>
        public AutoResetEvent _ConnectionWaitEvent;
        /// <summary>
        /// Set while Close tears down the processor, so that a closing callback from the processor
        /// does not start a second Close.
        /// </summary>
        private bool _Closing = false;

        public bool Connected
        {
            get
            {
                // The state alone is not enough: the socket must also exist and still report
                // itself connected.
                return _State == ConnectionStateEnum.Connected && _Socket != null && _Socket.Connected;
            }
        }

        public int MaxBodySize
        {
            get
            {
                // With no processor attached the overhead is taken as 10 bytes, giving 1024 - 10 =
                // 1014. Otherwise the processor's header and tail sizes are subtracted.
                return MESSAGE_BUFFER_SIZE - (_Processor == null ? 10 : _Processor.HeaderSize + _Processor.TailSize);
            }
        }

        public ServerConnection(string host, int port, bool useSSL, ILog log)
        {
            _Host = host;
            _Port = port;
            _UseProxy = false;

            _UseSSL = useSSL;
            _State = ConnectionStateEnum.NotConnected;
            _Log = log;
            _ConnectionWaitEvent = new AutoResetEvent(false);
        }

        /// <summary>
        /// Starts the chain and returns at once; the outcome arrives through
        /// ConnectionStatusChanged and ExceptionOccured.
        /// </summary>
        public void Open()
        {
            if (Connected)
            {
                return;
            }

            BeginConnection();
        }

        public bool OpenSynchronously()
        {
            if (_State == ConnectionStateEnum.Connected)
            {
                // A Connected state whose socket has gone is reset through Close, so the chain can
                // start from NotConnected.
                if (_Socket == null || _Socket.Connected == false)
                {
                    Close();
                }
                else
                {
                    return true;
                }
            }

            // Clears any signal left by an earlier close, so the wait only ends on this attempt's
            // outcome.
            _ConnectionWaitEvent.Reset();
            BeginConnection();
            // WaitOne takes milliseconds, so this waits up to 2000 seconds before giving up and
            // closing.
            if (!_ConnectionWaitEvent.WaitOne(2000000))
            {
                Close();
            }

            return _State == ConnectionStateEnum.Connected;
        }

        /// <summary>
        /// Turns the target name into _IPEndPoint. When a proxy is required, the proxy's address is
        /// resolved instead of the server's.
        /// </summary>
        private void BeginResolve()
        {
            string host = _Host;
            int port = _Port;

            try
            {
                if (_State != ConnectionStateEnum.NotConnected)
                {
                    throw new Exception(String.Format("State violation. Is {0}, expecting 'NotConnected'.", _State));
                }

                _State = ConnectionStateEnum.ResolvingHost;

                // Proxy use is decided once per resolve and kept for EndBeginResolve and
                // EndBeginConnection.
                _UseProxy = ProxyInfo.ProxyRequired(_Host, _Port);
                _ProxyUri = null;
                if (_UseProxy)
                {
                    _ProxyUri = ProxyInfo.GetProxyUri(_Host, _Port);
                    host = _ProxyUri.Host;
                    port = _ProxyUri.Port;
                }

                IPAddress addr = null;

                // A literal IP address skips DNS and re-enters BeginConnection directly in the
                // ResolvedHost state.
                if (IPAddress.TryParse(host, out addr))
                {
                    _IPEndPoint = new IPEndPoint(addr, port);
                    _State = ConnectionStateEnum.ResolvedHost;
                    BeginConnection();
                    return;
                }

                // EndBeginResolve continues the chain on a DNS callback thread.
                Dns.BeginGetHostAddresses(host, EndBeginResolve, null);
            }
            catch (Exception ex)
            {
                // Close would not signal here because no socket exists yet, so the state is reset
                // and waiters are released directly.
                OnExceptionOccured("SC:BeginResolve", "Failed to resolve: " + host, ex);
                _State = ConnectionStateEnum.NotConnected;
                OnConnectionStatusChanged(false);
                _ConnectionWaitEvent.Set();
            }
        }

        private void EndBeginResolve(IAsyncResult result)
        {
            // The port follows the same proxy choice as BeginResolve, because DNS returns
            // addresses only.
            int port = _UseProxy ? _ProxyUri.Port : _Port;
            try
            {
                if (_State != ConnectionStateEnum.ResolvingHost)
                {
                    throw new Exception(String.Format("State violation. Is {0}, expecting 'ResolvingHost'.", _State));
                }

                var addresses = Dns.EndGetHostAddresses(result);

                // The first IPv4 address is preferred. For example, with an IPv6 address followed
                // by an IPv4 one, the IPv4 one is used.
                for (int i = 0; i < addresses.Length; i++)
                {
                    if (addresses[i].AddressFamily == AddressFamily.InterNetwork)
                    {
                        //IPAddress[] addresses ordered by preference
                        _IPEndPoint = new IPEndPoint(addresses[i], port);
                        break;
                    }
                }

                // Only when no IPv4 address exists does the first address of any family get used.
                if (_IPEndPoint == null && addresses != null && addresses.Length > 0)
                {
                    _IPEndPoint = new IPEndPoint(addresses[0], port);
                }

                if (_IPEndPoint == null)
                {
                    throw new Exception("No suitable IP address found.");
                }

                _State = ConnectionStateEnum.ResolvedHost;

                BeginConnection();
            }
            catch (Exception ex)
            {
                OnExceptionOccured("SC:EndBeginResolve", "Failed to resolve: " + _Host, ex);
                _State = ConnectionStateEnum.NotConnected;
                OnConnectionStatusChanged(false);
                _ConnectionWaitEvent.Set();
            }
        }

        /// <summary>
        /// Entry point of the chain. It is called again after resolution, so it accepts both
        /// NotConnected and ResolvedHost.
        /// </summary>
        private void BeginConnection()
        {
            try
            {
                if (_State != ConnectionStateEnum.NotConnected && _State != ConnectionStateEnum.ResolvedHost)
                {
                    throw new Exception(String.Format("State violation. Is {0}, expecting 'Not Connected' or 'ResolvedHost'.", _State));
                }

                // Without an endpoint, the chain first goes through resolution, which calls back
                // into this method.
                if (_IPEndPoint == null)
                {
                    BeginResolve();
                    return;
                }

                _State = ConnectionStateEnum.Connecting;

                // A socket is created on demand, so one that is still set (for example after a
                // proxy reconnect) is reused.
                if (_Socket == null)
                {
                    _Socket = new Socket(_IPEndPoint.AddressFamily, SocketType.Stream, ProtocolType.IP);
                }

                Log(LogLevel.Verbose, String.Format("Connecting to {0}, SSL = {1}", _IPEndPoint, _UseSSL));
                _Socket.BeginConnect(_IPEndPoint, EndBeginConnection, null);
            }
            catch (Exception ex)
            {
                OnExceptionOccured("SC:BeginConnection", "Failed to begin connection.", ex);
                Close();
            }
        }

        /// <summary>
        /// Handles creation of the NetworkStream and SslStream.
        /// </summary>
        private void EndBeginConnection(IAsyncResult result)
        {
            try
            {
                // Guards against the callback arriving after Close has reset the state.
                if (_State != ConnectionStateEnum.Connecting)
                {
                    throw new Exception(String.Format("State violation. Is {0}, expecting 'Connecting'.", _State));
                }

                _Socket.EndConnect(result);
                _State = ConnectionStateEnum.ConnectingNetworkStream;
            }
            catch (Exception ex)
            {
                OnExceptionOccured("SC:EndBeginConnection", "Failed to connect.", ex);
                Close();
                return;
            }

            // The TCP connection goes to the proxy, so a CONNECT tunnel to the real host and port
            // is opened over it. ProxyTunnel may swap _Socket for a new connection.
            if (_UseProxy)
            {
                try
                {
                    ProxyTunnel.Connect(_Host, _Port, ref _Socket);
                }
                catch (Exception ex)
                {
                    OnExceptionOccured("SC:EndBeginConnection", "Failed to auth proxy.", ex);
                    Close();
                    return;
                }
            }

            try
            {
                // The stream owns the socket, so closing the stream also closes the socket.
                _InternalStream = new NetworkStream(_Socket, true);

                if (_UseSSL)
                {
                    _State = ConnectionStateEnum.AuthenticatingSSL;
                }
                else
                {
                    _State = ConnectionStateEnum.AttachingMessageProcessor;
                }
            }
            catch (Exception ex)
            {
                OnExceptionOccured("SC:EndBeginConnection", "Failed to attach NetworkStream.", ex);
                Close();
                return;
            }

            if (_UseSSL)
            {
                try
                {
                    // The TLS stream wraps the plain stream. The callback accepts the server
                    // certificate only when validation reported no policy errors.
                    _InternalStream = new SslStream(_InternalStream, false, new RemoteCertificateValidationCallback(
                        delegate(object o, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
                        {
                            return errors == SslPolicyErrors.None;
                        }
                    ));

                    ((SslStream)_InternalStream).BeginAuthenticateAsClient(_Host, EndBeginAuthenticate, null);
                }
                catch (Exception ex)
                {
                    OnExceptionOccured("SC:EndBeginConnection", "Failed to begin server authentication.", ex);
                    Close();
                }
            }
            else
            {
                AttachMessageProcessor();
            }
        }

        /// <summary>
        /// Attaches the StreamProcessor when the SslStream has been authenticated.  
        /// </summary>
        private void EndBeginAuthenticate(IAsyncResult result)
        {
            try
            {
                // Guards against completion after Close has moved the state back to NotConnected.
                if (_State != ConnectionStateEnum.AuthenticatingSSL)
                {
                    throw new Exception(String.Format("State violation. Is {0}, expecting 'AuthenticatingSSL'.", _State));
                }

                ((SslStream)_InternalStream).EndAuthenticateAsClient(result);
                _State = ConnectionStateEnum.AttachingMessageProcessor;
            }
            catch (Exception ex)
            {
                OnExceptionOccured("SC:EndBeginAuthenticate", "Failed to end server authentication.", ex);
                Close();
                return;
            }

            AttachMessageProcessor();
        }


        private void AttachMessageProcessor()
        {
            try
            {
                if (_State != ConnectionStateEnum.AttachingMessageProcessor)
                {
                    throw new Exception(String.Format("State violation. Is {0}, expecting 'AttachingMessageProcessor'.", _State));
                }

                _Processor = new ServerStreamProcessor();
                // Messages, stream closure and processor errors are routed back to
                // OnProcessMessage, ClosingProcessor and OnHandleException.
                _Processor.SetProcessingFunctions(OnProcessMessage, ClosingProcessor, OnHandleException);
                // The state becomes Connected before the status event is raised, so handlers of
                // ConnectionStatusChanged can already call SendMessage.
                _State = ConnectionStateEnum.Connected;

                _Processor.SetStream(_InternalStream, MESSAGE_BUFFER_SIZE, _Log, true);
                OnConnectionStatusChanged(true);

                _Processor.StartReceiving();
                // OpenSynchronously is released only after receiving has started.
                _ConnectionWaitEvent.Set();
            }
            catch (Exception ex)
            {
                OnExceptionOccured("SC:AttachMessageProcessor", "Could not attach processor.", ex);
                Close();
                return;
            }
        }

        void OnHandleException(Exception ex)
        {
            OnExceptionOccured("SC:HandleException", "Exception from StreamProcessor.", ex);
        }

        /// <summary>
        /// Callback from the processor when its stream ends. It is skipped while Close is already
        /// running, to avoid a re-entrant teardown.
        /// </summary>
        void ClosingProcessor()
        {
            if (!_Closing)
            {
                Close();
            }
        }


        public void Close()
        {
            // The state is reset before taking the lock, so in-flight callbacks fail their state
            // checks.
            _State = ConnectionStateEnum.NotConnected;

            // Read once, as the receive thread's Close may clear _Socket meanwhile.
            Socket socket = _Socket;
            if (socket != null)
            {
                lock (socket)
                {
                    // Re-checked under the lock, because a concurrent Close may already have torn
                    // the socket down.
                    if (_Socket != null)
                    {
                        try
                        {
                            // Processor, then stream, then socket are closed in order. Any
                            // callback this triggers sees _Closing and does not recurse.
                            _Closing = true;
                            if (_Processor != null)
                            {
                                _Processor.CloseStream();
                            }

                            if (_InternalStream != null)
                            {
                                _InternalStream.Close();
                            }

                            _Socket.Close();
                        }
                        catch (Exception ex)
                        {
                            Log(LogLevel.Error, "Error closing socket: " + ex.Message);
                        }
                        finally
                        {
                            // Runs even when closing threw, so every field is cleared and the next
                            // Open starts by resolving again.
                            _State = ConnectionStateEnum.NotConnected;
                            _Socket.Dispose();
                            _Socket = null;
                            _IPEndPoint = null;
                            _InternalStream = null;
                            _Processor = null;
                            _Closing = false;
                            // Wakes OpenSynchronously, which then reads the NotConnected state and
                            // returns false.
                            _ConnectionWaitEvent.Set();
                        }

                        // Raised once per actual teardown. A Close with no socket raises nothing.
                        OnConnectionStatusChanged(false);
                    }
                }
            }
        }

        private void Log(LogLevel logLevel, string message)
        {
            if (_Log != null)
            {
                _Log.Log(logLevel, message);
            }
        }

        public void SendMessage(byte messageType, byte[] body)
        {
            // Sending before the chain finishes throws instead of reaching a null processor.
            if (_State != ConnectionStateEnum.Connected)
            {
                throw new IOException("Not connected.");
            }

            _Processor.SendMessage(messageType, body);
        }

        private void OnConnectionStatusChanged(bool connected)
        {
            if (ConnectionStatusChanged != null)
            {
                ConnectionStatusChanged(connected);
            }
        }

        private void OnExceptionOccured(string source, string message, Exception ex)
        {
            if (ExceptionOccured != null)
            {
                ExceptionOccured(source, message, ex);
            }
        }

        //This is what is invoked by the StreamProcessor
        private void OnProcessMessage(byte messageType, int bodyStartIndex, int bodyLength, byte[] messageBuffer)
        {
            // The type is logged as two hex digits, for example 0x0A as "0A".
            Log(LogLevel.Info, String.Format("Message received from server connection: {0:X2}, length = {1}", messageType, bodyLength));
            if (MessageReceived != null)
            {
                MessageReceived(messageType, bodyStartIndex, bodyLength, messageBuffer);
            }
        }


        /// <summary>
        /// Order of the open chain. Each async step checks for the value set by the step before it.
        /// </summary>
        enum ConnectionStateEnum
        {
            NotConnected,
            ResolvingHost,
            ResolvedHost,
            Connecting,
            ConnectingNetworkStream,
            AuthenticatingSSL,
            AttachingMessageProcessor,
            Connected
        }
    }
}
