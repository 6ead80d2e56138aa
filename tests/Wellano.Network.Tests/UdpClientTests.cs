/*
 * Checks the library's UdpClient as listener and sender. One test covers unicast on loopback,
 * including restarting a running listener and stopping it. The other covers joining a multicast
 * group on wn0's address, with a bad group address reported as a failed join. Received datagrams
 * pass through a blocking queue so the test thread can wait for them.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Wellano.Network.Models.Network;
using UdpClient = Wellano.Network.Models.Network.UdpClient;
using Xunit;

namespace Wellano.Network.Tests
{
    public class UdpClientTests
    {
        /// <summary>
        /// DataReceived fires on a receive thread; the queue hands each ReceivedData over to the
        /// test thread.
        /// </summary>
        private readonly BlockingCollection<ReceivedData> received = new BlockingCollection<ReceivedData>();

        private ReceivedData Next(int milliseconds = 5000)
        {
            // TryTake leaves data null on timeout, so Next returns null instead of throwing, which
            // lets a caller assert that nothing came.
            received.TryTake(out var data, milliseconds);
            return data;
        }

        [Fact]
        public void ListenerReceivesFromSenderUntilStopped()
        {
            // A port just bound and released on loopback, so the listener does not collide with
            // another socket.
            var port = Veth.FreePort(SocketType.Dgram);
            var listener = new UdpClient { Receiving = true, SendReceivePort = port };
            listener.DataReceived += (source, data) => received.Add(data);
            listener.StartListening("");
            var sender = new UdpClient { SendReceiveIpAddress = "127.0.0.1", SendReceivePort = port };
            sender.Connect();

            sender.Send("hello");
            var text = Next();
            Assert.Equal("hello", Encoding.ASCII.GetString(text.Data));
            Assert.Equal(IPAddress.Loopback, text.IpEndPoint.Address);
            sender.Send(new byte[] { 1, 2, 3 });
            var bytes = Next();
            Assert.Equal(new byte[] { 1, 2, 3 }, bytes.Data);
            // Both datagrams carry the same source endpoint, so the sender reuses one socket
            // between sends.
            Assert.Equal(text.IpEndPoint, bytes.IpEndPoint);

            // Restarting while listening: the closed socket's receive completes late and must not
            // disturb the new socket's receives.
            listener.StartListening("");
            // Gives the restarted socket time to start receiving before the datagram is sent.
            Thread.Sleep(50);
            sender.Send(new byte[] { 4 });
            // The ?. turns a timeout into a failed comparison instead of a NullReferenceException.
            Assert.Equal(new byte[] { 4 }, Next()?.Data);

            listener.StopListening();
            Assert.False(listener.IsConnected);
            sender.Send("late");
            // Once StopListening has run, nothing may arrive within one second.
            Assert.Null(Next(1000));
        }

        [Fact]
        public void MulticastListenerJoinsAndReceives()
        {
            var port = Veth.FreePort(SocketType.Dgram);
            bool? joined = null;
            // With Receiving and MultiCast set, StartListening joins the group named in
            // SendReceiveIpAddress on the local address it is given.
            var listener = new UdpClient { Receiving = true, MultiCast = true, SendReceiveIpAddress = "239.77.0.1", SendReceivePort = port };
            listener.ConnectedToMulticast += (source, success) => joined = success;
            listener.DataReceived += (source, data) => received.Add(data);
            listener.StartListening(Veth.Address);
            // ConnectedToMulticast has already fired with true by the time StartListening returns.
            Assert.True(joined);
            Assert.Equal(Veth.Address, listener.LocalIpAddress.ToString());

            // TTL 1 keeps the datagram on the local link; connecting with wn0's address makes that
            // address the source the listener sees.
            var multicastSender = new UdpClient { SendReceiveIpAddress = "239.77.0.1", SendReceivePort = port, TimeToLive = 1 };
            multicastSender.Connect(Veth.Address);
            multicastSender.Send("group");
            var datagram = Next();
            Assert.Equal("group", Encoding.ASCII.GetString(datagram.Data));
            Assert.Equal(Veth.Address, datagram.IpEndPoint.Address.ToString());
            listener.StopListening();

            // 300 is not a valid octet, so the join fails and the event reports false, without an
            // exception escaping StartListening.
            var badGroup = new UdpClient { Receiving = true, MultiCast = true, SendReceiveIpAddress = "239.77.0.300", SendReceivePort = port };
            badGroup.ConnectedToMulticast += (source, success) => joined = success;
            badGroup.StartListening(Veth.Address);
            Assert.False(joined);
            badGroup.StopListening();
        }
    }
}
