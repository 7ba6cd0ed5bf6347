/*
 * Opens outbound connections for a proxy path by tunnelling them through one SOCKS5 server. The
 * constructor stores the proxy endpoint and credentials, and CreateSocket uses them for each new
 * connection.
 */
using System.Net;
using System.Net.Sockets;

namespace GarsaTix.BridaVik
{
    public class BridaVikPath : DrabetiaProxyPath
    {
        private IPAddress socksAddress;
        private int port;
        private string user = "";
        private string password = "";

        public BridaVikPath(IPAddress Socks5Address, int Port, string User, string Password)
        {
            this.socksAddress = Socks5Address;
            this.port = Port;
            this.user = User;
            this.password = Password;
        }

        /// <summary>
        /// Builds a SOCKS5Socket aimed at the stored proxy endpoint and then connects it to Host
        /// and Port through that proxy.
        /// </summary>
        protected override Socket CreateSocket(string Host, int Port)
        {
            SOCKS5Socket S5S = new SOCKS5Socket(new IPEndPoint(socksAddress, port), user, password);
            S5S.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
            // On close, the socket waits up to 5 seconds for unsent data to go out.
            S5S.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, new LingerOption(true, 5));
            S5S.ExclusiveAddressUse = true;
            try
            {
                S5S.Connect(Host, Port);
            }
            catch
            {
                // If the connect fails, the socket is disposed before the exception is rethrown,
                // so the caller never holds a half-open socket.
                S5S.Dispose();
                throw;
            }
            return S5S;
        }
    }
}
