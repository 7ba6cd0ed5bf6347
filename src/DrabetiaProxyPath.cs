/*
 * Abstract base that builds a SocketData for a proxy: subclasses create the socket for Data.Host
 * and Port, and Connect links the SocketData and the ProxyData to each other.
 */
using System.Net.Sockets;

namespace GarsaTix.BridaVik
{
    public abstract class DrabetiaProxyPath
    {
        protected abstract Socket CreateSocket(string Host, int Port);

        public SocketData Connect(ProxyData Data, int Port)
        {
            SocketData server = new SocketData();
            server.ServerSocket = this.CreateSocket(Data.Host, Port);
            server.Data = Data;
            Data.CurrentServer = server;
            return server;
        }
    }
}
