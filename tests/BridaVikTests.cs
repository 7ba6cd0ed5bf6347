using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace GarsaTix.BridaVik.Tests
{
    public class BridaVikTests
    {
        private const string User = "tester";
        private const string Password = "secret";

        [Fact]
        public void DebugSocketWritesEveryByteItSent()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using DebugSocket socket = new DebugSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(listener.LocalEndpoint);
            byte[] data = { 1, 2, 3, 4, 5 };
            socket.Send(data);
            socket.Send(data, SocketFlags.None);
            socket.Send(data, 2, SocketFlags.None);
            socket.Send(data, 1, 3, SocketFlags.None);
            string file = Path.GetTempFileName();
            socket.WriteDebug(file);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 1, 2, 3, 4, 5, 1, 2, 2, 3, 4 }, File.ReadAllBytes(file));
            File.Delete(file);
            listener.Stop();
        }

        [Fact]
        public void BridaVikPathConnectsThroughTheRelay()
        {
            WithRelay(RelayPort =>
            {
                TcpListener host = new TcpListener(IPAddress.Loopback, 0);
                host.Start();
                ProxyData data = new ProxyData { Host = "localhost" };
                SocketData server = new BridaVikPath(IPAddress.Loopback, RelayPort, User, Password).Connect(data, ((IPEndPoint)host.LocalEndpoint).Port);
                Assert.Same(server, data.CurrentServer);
                Assert.Same(data, server.Data);
                using Socket accepted = host.AcceptSocket();
                byte[] buffer = new byte[3];
                server.ServerSocket.Send(new byte[] { 7, 8, 9 });
                Assert.Equal(3, accepted.Receive(buffer));
                Assert.Equal(new byte[] { 7, 8, 9 }, buffer);
                accepted.Send(new byte[] { 4, 5, 6 });
                Assert.Equal(3, server.ServerSocket.Receive(buffer));
                Assert.Equal(new byte[] { 4, 5, 6 }, buffer);
                server.ServerSocket.Close();
                host.Stop();
            });
        }

        [Fact]
        public void RelayRefusalsThrowIOException()
        {
            WithRelay(RelayPort =>
            {
                int closedPort = FreePort();
                IOException refused = Assert.Throws<IOException>(() => new BridaVikPath(IPAddress.Loopback, RelayPort, User, "wrong").Connect(new ProxyData { Host = "localhost" }, closedPort));
                Assert.Contains(User, refused.Message);
                IOException unreachable = Assert.Throws<IOException>(() => new BridaVikPath(IPAddress.Loopback, RelayPort, User, Password).Connect(new ProxyData { Host = "localhost" }, closedPort));
                Assert.Contains("localhost", unreachable.Message);
            });
        }

        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Runs Test against a real microsocks relay on 127.0.0.1 that asks for User and Password.
        /// </summary>
        private static void WithRelay(Action<int> Test)
        {
            int port = FreePort();
            using Process relay = Process.Start("microsocks", $"-i 127.0.0.1 -p {port} -u {User} -P {Password}");
            try
            {
                for (int tries = 0; ; tries++)
                {
                    try
                    {
                        new TcpClient("127.0.0.1", port).Dispose();
                        break;
                    }
                    catch (SocketException) when (tries < 50)
                    {
                        Thread.Sleep(100);
                    }
                }
                Test(port);
            }
            finally
            {
                relay.Kill();
            }
        }
    }
}
