/*
 * Tests the socket helpers against live local endpoints. DebugSocketTests sends through a
 * DebugSocket to a loopback listener and checks the bytes WriteDebug saves to a file.
 * BridaVikTests starts a microsocks relay for each test instance with a user and password and
 * waits until it accepts connections. One test then exchanges bytes both ways with a loopback host
 * through BridaVikPath, the other expects IOExceptions for a wrong password and for a port nothing
 * listens on. Dispose kills the relay.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace GarsaTix.BridaVik.Tests
{
    public class DebugSocketTests
    {
        [Fact]
        public void DebugSocketWritesEveryByteItSent()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using DebugSocket socket = new DebugSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // The listener never accepts, but its started backlog completes the TCP connect, so
            // the sends below succeed.
            socket.Connect(listener.LocalEndpoint);
            byte[] data = { 1, 2, 3, 4, 5 };
            socket.Send(data);
            socket.Send(data, SocketFlags.None);
            // Send with a count of 2 sends the first two bytes, and offset 1 with count 3 sends 2,
            // 3 and 4, which gives the last five expected bytes.
            socket.Send(data, 2, SocketFlags.None);
            socket.Send(data, 1, 3, SocketFlags.None);
            string file = Path.GetTempFileName();
            socket.WriteDebug(file);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 1, 2, 3, 4, 5, 1, 2, 2, 3, 4 }, File.ReadAllBytes(file));
        }
    }

    public class BridaVikTests : IDisposable
    {
        private const string User = "tester";
        private const string Password = "secret";
        /// <summary>
        /// Picked before the relay starts; the probe listener is stopped so microsocks can bind the
        /// same port.
        /// </summary>
        private int relayPort = FreePort();
        private Process relay;

        public BridaVikTests()
        {
            this.relay = Process.Start("microsocks", $"-i 127.0.0.1 -p {this.relayPort} -u {User} -P {Password}");
            // Polls until a connect to the relay succeeds; the filter swallows the failure only
            // while the process is still running after a 100 ms wait, so a relay that exits lets
            // the SocketException through.
            while (true)
            {
                try
                {
                    new TcpClient("127.0.0.1", this.relayPort).Dispose();
                    return;
                }
                catch (SocketException) when (!this.relay.WaitForExit(100))
                {
                }
            }
        }

        public void Dispose()
        {
            this.relay.Kill();
        }

        [Fact]
        public void BridaVikPathConnectsThroughTheRelay()
        {
            TcpListener host = new TcpListener(IPAddress.Loopback, 0);
            host.Start();
            ProxyData data = new ProxyData { Host = "localhost" };
            // Host "localhost" travels as a domain name for the relay to resolve; the port is the
            // listener's ephemeral one.
            SocketData server = new BridaVikPath(IPAddress.Loopback, this.relayPort, User, Password).Connect(data, ((IPEndPoint)host.LocalEndpoint).Port);
            Assert.Same(server, data.CurrentServer);
            Assert.Same(data, server.Data);
            using Socket accepted = host.AcceptSocket();
            byte[] buffer = new byte[3];
            server.ServerSocket.Send(new byte[] { 7, 8, 9 });
            accepted.Receive(buffer);
            Assert.Equal(new byte[] { 7, 8, 9 }, buffer);
            accepted.Send(new byte[] { 4, 5, 6 });
            server.ServerSocket.Receive(buffer);
            Assert.Equal(new byte[] { 4, 5, 6 }, buffer);
        }

        [Fact]
        public void RelayRefusalsThrowIOException()
        {
            ProxyData data = new ProxyData { Host = "localhost" };
            int closedPort = FreePort();
            // A wrong password fails the login, whose message names the user; the right one passes
            // and fails at CONNECT because closedPort was freed, and that message names the host.
            Assert.Contains(User, Assert.Throws<IOException>(() => new BridaVikPath(IPAddress.Loopback, this.relayPort, User, "wrong").Connect(data, closedPort)).Message);
            Assert.Contains("localhost", Assert.Throws<IOException>(() => new BridaVikPath(IPAddress.Loopback, this.relayPort, User, Password).Connect(data, closedPort)).Message);
        }

        /// <summary>
        /// Binding port 0 lets the system pick a free port, which is read back before the listener
        /// stops.
        /// </summary>
        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
