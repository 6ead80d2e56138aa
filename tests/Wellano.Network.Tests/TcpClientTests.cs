/*
 * Drives the library's TcpClient against a loopback TcpListener on a system-chosen port. It covers
 * a full connect, send and close cycle with the bytes checked at the peer, and connecting by
 * "host:port" text. It also checks the Error events, return values and LastErrorText on bad input
 * and on a refused connection.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Wellano.Network.Enumeration;
using Xunit;
using TcpClient = Wellano.Network.Models.Network.TcpClient;

namespace Wellano.Network.Tests
{
    public class TcpClientTests
    {
        /// <summary>
        /// Port 0 lets the system choose; Port is only meaningful after Start.
        /// </summary>
        private readonly TcpListener server = new TcpListener(IPAddress.Loopback, 0);
        private int Port => ((IPEndPoint)server.LocalEndpoint).Port;

        [Fact]
        public void ConnectsSendsAndCloses()
        {
            server.Start();
            var client = new TcpClient { UseEndOfTransmission = true };
            Assert.True(client.Connect("127.0.0.1", Port, "127.0.0.1"));
            using (var peer = server.AcceptTcpClient())
            {
                // Bounds the final read, so a missing shutdown fails the test instead of hanging
                // it.
                peer.ReceiveTimeout = 5000;
                // With UseEndOfTransmission on, the text goes out followed by 0x04, as the
                // received bytes show.
                Assert.True(client.Send("hi"));
                // Switching it off before the byte send leaves 1, 2 without a trailing 0x04.
                client.UseEndOfTransmission = false;
                Assert.True(client.Send(new byte[] { 1, 2 }));

                DisconnectionReason? reason = null;
                var openWhileRaised = false;
                // Records the reason, and whether the socket was still connected when the event
                // fired, which shows Disconnected is raised before the socket shuts.
                client.Disconnected += (sender, disconnect) => { reason = disconnect.DisconnectionReason; openWhileRaised = client.Socket.Connected; };
                Assert.True(client.Close());
                Assert.Equal(DisconnectionReason.User, reason);
                Assert.True(openWhileRaised);
                Assert.False(client.IsConnected);

                var received = new MemoryStream();
                // Reads until end of stream, which Close causes; the result is "hi", 0x04, 1, 2,
                // in send order.
                peer.GetStream().CopyTo(received);
                Assert.Equal(new byte[] { (byte)'h', (byte)'i', 0x04, 1, 2 }, received.ToArray());
            }
            server.Stop();
        }

        [Fact]
        public void ConnectsToHostAndPortText()
        {
            server.Start();
            var client = new TcpClient();
            var connected = false;
            client.Connected += (sender, args) => connected = true;
            // This overload takes the server as one "host:port" text, with the host resolved by
            // name.
            client.Connect("127.0.0.1", "localhost:" + Port);
            Assert.True(client.IsConnected && connected);
            server.AcceptTcpClient().Close();
            server.Stop();
        }

        [Fact]
        public void FailuresRaiseError()
        {
            var client = new TcpClient { ConnectionTimeoutInSeconds = 2 };
            var errors = new List<string>();
            client.Error += (sender, error) => errors.Add(error.Message);

            // Text without a port and text with port 80 each raise their own message, checked in
            // order.
            client.Connect("127.0.0.1", "localhost");
            client.Connect("127.0.0.1", "localhost:80");
            Assert.Equal(new[] { "Invalid server address", "Invalid address port number" }, errors);

            // Send and Close on a client that never connected each return false and raise an
            // error, four in all.
            Assert.False(client.Send("x"));
            Assert.False(client.Close());
            Assert.Equal(4, errors.Count);

            // FreePort's port was bound and then released, so nothing listens there and the
            // connect fails.
            Assert.False(client.Connect("127.0.0.1", Veth.FreePort(SocketType.Stream), "127.0.0.1"));
            // The failure is both stored in LastErrorText and raised as the fifth Error.
            Assert.Equal("Connection Failed", client.LastErrorText);
            Assert.Equal("Connection Failed", errors[4]);
            Assert.False(client.IsConnected);
        }
    }
}
