/*
 * Holds the state of one relayed client connection. This covers the client socket and its
 * 131072-byte buffer, the linked server connection, and flags for keep-alive, SSL and chunked
 * transfer.
 */
using GarsaTix.DrabetiaServer;
using System.Net.Sockets;
using System.Threading;

namespace GarsaTix.BridaVik
{
    public class ProxyData
    {
        public byte[] ClientBuffer = new byte[128 * 1024];
        public int RequestLeft;
        public string Host;
        public Socket ClientSocket;
        public SocketData CurrentServer;
        public ManualResetEvent Event;
        public DrabetiaServerRequest SourceRequest;
        public bool KeepAlive;
        public bool SSL;
        public bool Chunked;
        public bool ClosedBySwap;
    }
}
