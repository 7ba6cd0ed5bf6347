/*
 * Opens a TCP connection to a target host through a SOCKS5 relay by running the whole handshake
 * inside Connect. Connect first connects the underlying socket to the relay, agrees on no
 * authentication or user and password, then sends a CONNECT request naming the host as a domain
 * and checks the status. The local Read helper blocks until exactly the requested number of bytes
 * arrives, so each reply is consumed in full before the next step and later reads see only the
 * tunnelled stream.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GarsaTix.BridaVik
{
    /// <summary>
    /// Connects through a SOCKS5 relay (RFC 1928) with a user and password (RFC 1929).
    /// </summary>
    public class SOCKS5Socket : Socket
    {
        private IPEndPoint relay;
        private string user;
        private string password;

        public SOCKS5Socket(IPEndPoint Relay, string User, string Password) : base(Relay.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
        {
            this.relay = Relay;
            this.user = User;
            this.password = Password;
        }

        /// <summary>
        /// Hides Socket.Connect with new, so it runs only when called through a SOCKS5Socket
        /// reference; a call through a plain Socket variable goes straight to the base.
        /// </summary>
        public new void Connect(string Host, int Port)
        {
            base.Connect(this.relay);
            // Greeting: version 5, two methods offered, 0 for no authentication and 2 for user and
            // password.
            this.Send(new byte[] { 5, 2, 0, 2 });
            // The reply is version then chosen method; a method of 0 skips the login and goes
            // straight to the request.
            byte method = Read(2)[1];
            if (method == 2)
            {
                byte[] userBytes = Encoding.UTF8.GetBytes(this.user);
                byte[] passwordBytes = Encoding.UTF8.GetBytes(this.password);
                // Sub-negotiation version 1, then the user and the password, each prefixed by its
                // length in one byte.
                List<byte> login = new List<byte> { 1, (byte)userBytes.Length };
                login.AddRange(userBytes);
                login.Add((byte)passwordBytes.Length);
                login.AddRange(passwordBytes);
                this.Send(login.ToArray());
                if (Read(2)[1] != 0)
                    throw new IOException("The SOCKS5 relay refused the user " + this.user);
            }
            else if (method == 0xFF)
                throw new IOException("The SOCKS5 relay accepts none of the offered methods");

            byte[] hostBytes = Encoding.UTF8.GetBytes(Host);
            // Version 5, command 1 (connect), reserved 0, address type 3 (domain name) with a
            // length byte, so the relay resolves Host itself.
            List<byte> request = new List<byte> { 5, 1, 0, 3, (byte)hostBytes.Length };
            request.AddRange(hostBytes);
            // Port in network byte order: 8080 is 0x1F90, sent as 0x1F then 0x90.
            request.Add((byte)(Port >> 8));
            request.Add((byte)Port);
            this.Send(request.ToArray());
            // Version, status, reserved byte and the type of the bound address.
            byte[] reply = Read(4);
            if (reply[1] != 0)
                throw new IOException("The SOCKS5 relay could not reach " + Host + ":" + Port + ", reply code " + reply[1]);
            // The bound address and port that follow are read and dropped.
            int addressLength = reply[3] == 1 ? 4 : reply[3] == 4 ? 16 : Read(1)[0];
            // Type 1 is IPv4 (4 bytes), type 4 is IPv6 (16), any other reads one length byte as
            // for a domain; the extra 2 bytes are the bound port.
            Read(addressLength + 2);

            // Loops because Receive may return fewer bytes than asked, and a return of 0 means the
            // relay closed.
            byte[] Read(int Count)
            {
                byte[] buffer = new byte[Count];
                for (int got = 0; got < Count; )
                {
                    int n = this.Receive(buffer, got, Count - got, SocketFlags.None);
                    if (n == 0)
                        throw new IOException("The SOCKS5 relay closed the connection during the handshake");
                    got += n;
                }
                return buffer;
            }
        }
    }
}
