/*
 * Client that opens an outgoing TCP connection from a given local IPv4 address and writes bytes or
 * ASCII text to it. Three Connect overloads accept either a port plus optional address or name, a
 * "host:port" string, or a ready endpoint, and the first two resolve their input and then call the
 * endpoint overload, which binds, connects with a timeout and creates NetworkStream. Failures
 * never throw out of these methods: they set LastErrorText where shown, raise Error and return
 * false or simply return. Send and Close use the Socket and NetworkStream left by the last
 * successful Connect and report problems the same way.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Wellano.Network.Models.Network
{
    public class TcpClient
    {
        public event EventHandler<DisconnectReason> Disconnected;
        public event EventHandler Connected;
        public event EventHandler<NetworkError> Error;

        /// <summary>
        /// When true each Send appends one 0x04 byte after the payload.
        /// </summary>
        public bool UseEndOfTransmission { get; set; }
        /// <summary>
        /// Converted to milliseconds for the connect wait, so the default 5 gives 5000 ms.
        /// </summary>
        public int ConnectionTimeoutInSeconds { get; set; } = 5;

        public Socket Socket { get; set; }
        public NetworkStream NetworkStream { get; set; }

        public string LastErrorText { get; private set; }
        public bool IsConnected { get; private set; }
        private string LocalIpAddress { get; set; }

        /// <summary>
        /// An empty target connects to this machine's first DNS-listed IPv4 address; any resolution
        /// or parse exception raises Error and returns false before a socket is created.
        /// </summary>
        public bool Connect(string localIpAddress, int port, string ipAddress = "")
        {
            LocalIpAddress = localIpAddress;
            // Work out the endpoint to connect to

            IPEndPoint endpoint;
            try
            {
                if (string.IsNullOrEmpty(ipAddress))
                {
                    // Find the first network adapter which has an IPv4 address then connect to
                    // that IP Address
                    ipAddress = NetworkTools.GetLocalIp4Address();
                    endpoint = new IPEndPoint(IPAddress.Parse(ipAddress), port);
                }
                else if (!NetworkTools.IsValidIpAddress(ipAddress))
                {
                    // Assume it's a FQDN and find the first IPv4 address that resolves, else
                    // default to the local IPv4 address
                    var address = Dns.GetHostEntry(ipAddress).AddressList.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
                    if (address != null)
                        endpoint = new IPEndPoint(address, port);
                    else
                    {
                        ipAddress = NetworkTools.GetLocalIp4Address();
                        endpoint = new IPEndPoint(IPAddress.Parse(ipAddress), port);
                    }
                }
                else
                {
                    // Host is hopefully an IPv4 IP address
                    endpoint = new IPEndPoint(IPAddress.Parse(ipAddress), port);
                }
            }
            catch (Exception ex)
            {
                LastErrorText = ex.ToString();
                Error?.Invoke(this, new NetworkError
                                    {
                                        Message = ex.Message,
                                        Exception = ex
                                    });
                return false;
            }

            // The final result is stored in IsConnected as well as returned.
            IsConnected = Connect(localIpAddress, endpoint);

            return IsConnected;
        }
         
        /// <summary>
        /// Expects exactly "host:port", for example "plc01:5020" gives host "plc01" and port 5020;
        /// an extra colon, as in an IPv6 literal, fails the split check. Gives no return value; on
        /// every early exit IsConnected keeps its previous value.
        /// </summary>
        public void Connect(string localIpAddress, string server)
        {
            LocalIpAddress = localIpAddress;
            string[] hostAndPort = server.Split(':');
            if (hostAndPort.Length != 2)
            {
                Error?.Invoke(this, new NetworkError
                                    {
                                        Message = "Invalid server address"
                                    });
                return;
            }

            int port;
            try
            {
                port = int.Parse(hostAndPort[1]);
                // Ports below 1024 are refused here, so "host:80" raises Error even though the
                // other overloads would accept it.
                if (port < 1024 || port > 65535)
                {
                    Error?.Invoke(this, new NetworkError
                                        {
                                            Message = "Invalid address port number"
                                        });
                    return;
                }
            }
            catch (Exception ex)
            {
                Error?.Invoke(this, new NetworkError
                {
                    Message = "Invalid address port number " + ex.Message
                });
                return;
            }

            string host = hostAndPort[0];
            string error = "";
            // A four-part host is parsed directly and anything else resolved through DNS; on
            // failure error holds the message passed to Error.
            var ipEnd = NetworkTools.ResolveHostEndPoint(ref error, host, port);
            if (ipEnd == null)
            {
                Error?.Invoke(this, new NetworkError
                {
                    Message = error
                });
                return;
            }

            IsConnected = Connect(localIpAddress, ipEnd);
        }

        /// <summary>
        /// Binding the socket to LocalIpAddress fixes which adapter the connection leaves from; an
        /// unparsable local address throws and is reported through Error.
        /// </summary>
        public bool Connect(string localIpAddress, IPEndPoint ipEnd)
        {
            LocalIpAddress = localIpAddress;
            try
            {
                // A connection left open by an earlier Connect is closed before it is replaced.
                Socket?.Close();
                // Create the Client socket and try to connect
                Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // Port 0 lets the system choose a free local port.
                Socket.Bind(new IPEndPoint(IPAddress.Parse(LocalIpAddress), 0));

                var task = Socket.ConnectAsync(ipEnd.Address, ipEnd.Port);
                // Waits at most the timeout for the connect task; a task that fails early also
                // ends the wait, and either way Socket.Connected decides the outcome.
                Task.WaitAny(new[] { task }, ConnectionTimeoutInSeconds * 1000);

                // A timed-out or refused connect closes the socket and reports "Connection Failed"
                // with no exception attached.
                if (!Socket.Connected)
                {
                    Socket.Close();
                    LastErrorText = "Connection Failed";
                    Error?.Invoke(this, new NetworkError
                                        {
                                            Message = LastErrorText,
                                            Exception = null
                                        });

                    NetworkStream = null;
                    IsConnected = false;

                    return false;
                }

                // Create the network stream
                NetworkStream = new NetworkStream(Socket);

                IsConnected = true;
            }
            catch (Exception ex)
            {
                // The socket created above is closed when Bind or a later step throws.
                Socket?.Close();
                LastErrorText = ex.ToString();
                Error?.Invoke(this, new NetworkError
                {
                    Message = ex.Message,
                    Exception = ex
                });

                return false;
            }

            // Raised outside the try, only after NetworkStream is ready, with null event data.
            Connected?.Invoke(this, null);

            return true;
        }

        public bool Send(string data)
        {
            // Encoding.ASCII turns every character outside 0-127 into '?'.
            var byteData = Encoding.ASCII.GetBytes(data);
            return Send(byteData);
        }

        /// <summary>
        /// Needs a prior successful Connect; without NetworkStream the write throws and is reported
        /// through Error with false.
        /// </summary>
        public bool Send(byte[] data)
        {
            try
            {
                if (UseEndOfTransmission)
                {
                    // The payload is copied into a buffer one byte longer, so a 3-byte payload
                    // becomes 4 bytes with 0x04 last.
                    var dataSend = new byte[data.Length + 1];
                    Array.Copy(data, dataSend, data.Length);

                    dataSend[data.Length] = 0x04;

                    NetworkStream.Write(dataSend, 0, dataSend.Length);
                }
                else
                {
                    NetworkStream.Write(data, 0, data.Length);
                }

                NetworkStream.Flush();
            }
            catch (Exception ex)
            {
                LastErrorText = ex.ToString();
                Error?.Invoke(this, new NetworkError
                {
                    Message = ex.Message,
                    Exception = ex
                });

                return false;
            }

            return true;
        }

        /// <summary>
        /// Raises Disconnected with reason User before the socket is shut down, so handlers run
        /// while the connection is still open.
        /// </summary>
        public virtual bool Close()
        {
            try
            {
                Disconnected?.Invoke(this, new DisconnectReason { DisconnectionReason = Enumeration.DisconnectionReason.User });

                // Shuts down both directions before closing; if either call throws, the catch
                // below still closes the socket and clears IsConnected, and false is returned.
                Socket.Shutdown(SocketShutdown.Both);
                Socket.Close();
                IsConnected = false;
            }
            catch (Exception ex)
            {
                // Shutdown throws after the peer reset the connection, for example.
                Socket?.Close();
                IsConnected = false;
                LastErrorText = ex.ToString();
                Error?.Invoke(this, new NetworkError
                {
                    Message = ex.Message,
                    Exception = ex
                });

                return false;
            }

            return true;
        }
    }
}
