using System.Net;
using System.Net.Sockets;

namespace Tests.Helpers
{
    public static class Ports
    {
        /// <summary>A loopback port nothing listens on at the moment of the call.</summary>
        public static int Free()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
