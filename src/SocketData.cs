/*
 * Holds the server side of a relay: its socket and buffer, response framing, and the owning
 * ProxyData.
 */
using System.Net.Sockets;

namespace GarsaTix.BridaVik
{
    public class SocketData
    {
        public bool Chunked;
        public int ResponseLeft;
        public Socket ServerSocket;
        public byte[] ServerBuffer = new byte[128 * 1024];
        public ProxyData Data;
        public bool KeepAlive;
    }
}
