/*
 * Wraps a UDP socket in one of two modes, chosen by Receiving when Connect runs: a listener bound
 * to SendReceivePort on every local address, or a sender connected to SendReceiveIpAddress and
 * SendReceivePort. StartListening hooks Udp_Connected onto the Connected event before calling
 * Connect, so a successful connect joins the multicast group when MultiCast is set. In listener
 * mode one asynchronous receive is kept pending at a time: OnReceive ends it, hands a copy of the
 * bytes to DataReceived, then posts the next receive into the same shared buffer. IsConnected is
 * the flag that Send, OnReceive and Disconnect all check, and Disconnect drops any multicast
 * membership before closing the socket.
 */
using log4net;
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace Wellano.Network.Models.Network
{
    /// <summary>
    /// Udp client wrapper
    /// </summary>
    public class UdpClient
    {
        /// <summary>
        /// Logger named after the declaring type, found by reflection so the line carries no type
        /// name.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Gets a value indicating whether the socket is connected. It is set to false before the socket is closed, so that pending receives stop.
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Gets the local ip address of the udp
        /// </summary>
        public IPAddress LocalIpAddress { get; private set; }

        /// <summary>
        /// Gets or sets a value indication whether the udp listener will receive data
        /// </summary>
        public bool Receiving { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether udp will use multicast
        /// </summary>
        public bool MultiCast { get; set; }

        /// <summary>
        /// Gets or sets the udp send and receive port.
        /// </summary>
        public int SendReceivePort { get; set; }

        /// <summary>
        /// Gets or sets the udp send and receive ip address
        /// </summary>
        public string SendReceiveIpAddress { get; set; }

        /// <summary>
        /// Gets or sets the time to live for udp send
        /// </summary>
        public int TimeToLive { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the datagram can be fragmented by
        /// by any router between the send and receive nodes.
        /// </summary>
        public bool DoNotFragment { get; set; }

        /// <summary>
        /// Gets or sets the name of the network interface to use for multicast packets
        /// </summary>
        public string NetworkInterfaceName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether loopback for multicast packets is enabled
        /// </summary>
        public bool EnableMulticastLoopBack { get; set; }

        /// <summary>
        /// Gets or sets the multicast option
        /// </summary>
        public MulticastOption MulticastOption { get; set; }

        /// <summary>
        /// Replaced on every Connect, which never closes a previous socket itself, so Disconnect
        /// must run first, as StartListening does.
        /// </summary>
        private Socket Socket { get; set; }
        /// <summary>
        /// Shared by every BeginReceiveFrom; OnReceive copies the bytes out before posting the next
        /// receive into it.
        /// </summary>
        private byte[] Buffer { get; } = new byte[5000];

        /// <summary>
        /// Holds the async result
        /// </summary>
        private IAsyncResult CurrentAsyncResult { get; set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        public UdpClient()
        {
            IsConnected = false;
        }

        /// <summary>
        /// Occurs when the socket has been connected
        /// </summary>
        public event EventHandler<bool> Connected;

        /// <summary>
        /// Occurs when joined to multicast ip address
        /// </summary>
        public event EventHandler<bool> ConnectedToMulticast;

        /// <summary>
        /// Occurs when a udp listener receives data
        /// </summary>
        public event EventHandler<ReceivedData> DataReceived;

        /// <summary>
        /// Starts the Udp Listener
        /// </summary>
        /// <param name="ipAddress">The ipAddress</param>
        public void StartListening(string ipAddress)
        {
            // Closing first also unsubscribes Udp_Connected; the line after the block does so for a
            // listener that was never connected or was disconnected directly, so the handler is
            // attached only once.
            if (IsConnected)
            {
                StopListening();
            }
            Connected -= Udp_Connected;

            // Connect raises Connected synchronously, so the multicast join happens before Connect
            // returns and before the first receive is posted.
            Connected += Udp_Connected;

            Connect(ipAddress);
        }

        /// <summary>
        /// Stops the Udp Listener
        /// </summary>
        public void StopListening()
        {
            // Keeps a later direct Connect from joining multicast and keeps repeated
            // StartListening calls from stacking handlers.
            Connected -= Udp_Connected;

            Disconnect();
        }

        private void Udp_Connected(object sender, bool eventArgument)
        {
            if (!eventArgument)
            {
                return;
            }

            if (MultiCast)
            {
                // Joins the same address used for sending and receiving, on the interface Connect
                // stored in LocalIpAddress.
                JoinMulticast(SendReceiveIpAddress);
            }
        }

        /// <summary>
        /// Connects to the the ip addresss specified in the localIpAddress field
        /// </summary>
        /// <param name="localIpAddress">The ip address</param>
        /// <param name="reuseAddress">If resuse address is true.</param>
        public void Connect(string localIpAddress = "", bool reuseAddress = true)
        {
            try
            {
                if (Receiving)
                {
                    Socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, 4096);
                    Socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DontFragment, DoNotFragment);

                    // An empty address falls back to loopback; LocalIpAddress is used later as the
                    // multicast membership interface, not for the bind below.
                    LocalIpAddress = string.IsNullOrEmpty(localIpAddress) ? IPAddress.Parse("127.0.0.1") : NetworkTools.CheckLocalIpAddress(localIpAddress);

                    Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, reuseAddress);
                    // ReuseAddress must be set before Bind; with it, several sockets can share the
                    // port, for example two listeners on 5000.
                    Socket.Bind(new IPEndPoint(IPAddress.Any, SendReceivePort));

                    IsConnected = true;
                    Connected?.Invoke(this, true);
                    // BeginReceiveFrom needs an EndPoint reference; when the receive completes it
                    // is replaced by the sender's address.
                    EndPoint epRemote = Socket.LocalEndPoint;
                    try
                    {
                        // Carries this socket, so OnReceive ends only a receive posted on the current
                        // socket, even one that completes before the assignment below.
                        CurrentAsyncResult = Socket.BeginReceiveFrom(Buffer, 0, Buffer.Length, SocketFlags.None, ref epRemote, OnReceive, Socket);
                    }
                    catch (Exception e)
                    {
                        // With no receive pending, DataReceived stays silent until Connect runs
                        // again.
                        Log.Error(e);
                    }
                }
                else
                {
                    Socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, 4096);
                    // Applies only to multicast datagrams sent from this socket.
                    Socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, TimeToLive);
                    Socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DontFragment, DoNotFragment);

                    // Bind to a interface if specified
                    if (!string.IsNullOrWhiteSpace(localIpAddress))
                    {
                        Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, reuseAddress);

                        // Stored for a later multicast join; the bind below parses the raw string
                        // itself.
                        LocalIpAddress = string.IsNullOrEmpty(localIpAddress) ? IPAddress.Parse("127.0.0.1") : NetworkTools.CheckLocalIpAddress(localIpAddress);

                        Socket.Bind(new IPEndPoint(IPAddress.Parse(localIpAddress), SendReceivePort));
                    }

                    // Connecting a UDP socket only fixes its default peer and exchanges no packet,
                    // so it succeeds even with no listener; the address must be a literal IP or
                    // Parse throws.
                    Socket.Connect(new IPEndPoint(IPAddress.Parse(SendReceiveIpAddress), SendReceivePort));
                    IsConnected = true;
                    Connected?.Invoke(this, true);
                }
            }
            catch (Exception e)
            {
                // Connected is never raised with false here; when the failure comes before
                // IsConnected is set, it stays false and the new socket is closed.
                Log.Error(e);
                if (!IsConnected)
                {
                    Socket?.Close();
                }
            }
        }

        /// <summary>
        /// Handles received data and starts the next receive.
        /// </summary>
        private void OnReceive(IAsyncResult result)
        {
            // After Disconnect clears the flag, the completion caused by closing the socket
            // returns here without touching the closed socket.
            if (!IsConnected)
            {
                return;
            }

            try
            {
                // Placeholder that EndReceiveFrom overwrites with the sender's address.
                EndPoint epRemote = Socket.LocalEndPoint;
                // A completion from a socket that a later Connect replaced is skipped and posts
                // nothing, as that Connect posted its own receive.
                if (result.AsyncState == Socket)
                {
                    int read = 0;
                    try
                    {
                        read = Socket.EndReceiveFrom(result, ref epRemote);
                    }
                    catch (SocketException e)
                    {
                        // A failed receive, such as a reset after an ICMP unreachable reply, raises
                        // no event, and the next receive is still posted below.
                        Log.Error(e);
                    }

                    // Zero-byte datagrams raise no event.
                    if (read > 0)
                    {
                        // The next receive overwrites Buffer, so the handler gets its own array;
                        // 12 bytes read give a 12-byte array of Buffer[0..11].
                        var data = new byte[read];
                        System.Buffer.BlockCopy(Buffer, 0, data, 0, read);
                        DataReceived?.Invoke(this, new ReceivedData { IpEndPoint = (IPEndPoint)epRemote, Data = data });
                    }
                }
                else
                {
                    return;
                }
                // Posted after every completion on the current socket, keeping exactly one receive
                // pending.
                CurrentAsyncResult = Socket.BeginReceiveFrom(Buffer, 0, Buffer.Length, SocketFlags.None, ref epRemote, OnReceive, Socket);
            }
            catch (Exception e)
            {
                // An exception other than a failed receive, or one from the line above, leaves no
                // receive pending, so the loop stops.
                Log.Error(e);
            }
        }

        /// <summary>
        /// Does nothing while not connected; SendReceiveIpAddress is parsed on each call, and
        /// SendTo exceptions reach the caller.
        /// </summary>
        public void Send(byte[] data)
        {
            if (!IsConnected)
            {
                return;
            }
            Socket.SendTo(data, 0, data.Length, SocketFlags.None, new IPEndPoint(IPAddress.Parse(SendReceiveIpAddress), SendReceivePort));
        }

        public void Send(string message)
        {
            if (!IsConnected)
            {
                return;
            }
            // ASCII writes one byte per character and turns each character above 127 into '?'.
            byte[] byteMessage = Encoding.ASCII.GetBytes(message);
            Socket.SendTo(byteMessage, 0, byteMessage.Length, SocketFlags.None, new IPEndPoint(IPAddress.Parse(SendReceiveIpAddress), SendReceivePort));
        }

        /// <summary>
        /// Disconnects the socket.
        /// </summary>
        public void Disconnect()
        {
            if (IsConnected == false)
            {
                return;
            }
            // MulticastOption is set only by JoinMulticast, so a socket that never joined skips
            // the drop.
            if (MultiCast && MulticastOption != null)
            {
                try
                {
                    // A failed drop is swallowed so the socket still gets closed below.
                    Socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DropMembership, MulticastOption);
                }
                catch { /* bla, yeah this is crappy. */ }
            }
            try
            {
                IsConnected = false;
                Socket.Close();
                // If receiving, this call appears to throw an ObjectDisposed Exception;
                // Inconvenient! And therefore a flag (IsConnected) indicating that call to UdpClient.BeginReceive() will throw an ObjectDisposed exception is set to false prior to this call
                // http://stackoverflow.com/questions/5576225/how-to-cancel-blocking-udpclient-receive-call
            }
            catch
            {
                /* bla, yeah this is crappy, but just in case our follow up actions cause the exception. */
            }
        }

        /// <summary>
        /// Needs Socket and LocalIpAddress from Connect; any failure, including a null socket or an
        /// unparsable address, surfaces only as ConnectedToMulticast with false.
        /// </summary>
        public void JoinMulticast(string ipAddress)
        {
            try
            {
                MulticastOption = new MulticastOption(IPAddress.Parse(ipAddress), LocalIpAddress);
                Socket.MulticastLoopback = EnableMulticastLoopBack;
                Socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, MulticastOption);
                if (!string.IsNullOrEmpty(NetworkInterfaceName))
                {
                    // The interface index is passed in network byte order, the form this IP-level
                    // option takes for an index.
                    int ifIndex = IPAddress.HostToNetworkOrder(NetworkTools.Ipv4Index(NetworkTools.NetworkInterfaceByNameIpV4(NetworkInterfaceName)));
                    Socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, ifIndex);
                }
                Socket.MulticastLoopback = EnableMulticastLoopBack;
                ConnectedToMulticast?.Invoke(this, true);
            }
            catch (Exception)
            {
                ConnectedToMulticast?.Invoke(this, false);
            }
        }
    }
}
