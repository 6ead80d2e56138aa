/*
 * Short example of the library in use: lists the usable IPv4 adapters, sends one UDP line to a
 * listener on loopback, connects a TcpClient to an optional "host:port" argument and sends one
 * line, then prints adapter changes until Enter or the end of input.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using log4net.Config;
using Wellano.Network.Models.Network;

namespace Wellano.Network.Example
{
    public static class Program
    {
        private const int UdpPort = 51000;

        public static void Main(string[] args)
        {
            BasicConfigurator.Configure();

            var watcher = NetworkWatcher.Instance;
            foreach (var adapter in watcher.AvailableAdapters)
            {
                Console.WriteLine("Adapter: " + adapter);
            }

            var received = new ManualResetEvent(false);
            var listener = new UdpClient { Receiving = true, SendReceivePort = UdpPort };
            listener.DataReceived += (sender, data) =>
            {
                Console.WriteLine("UDP from " + data.IpEndPoint + ": " + Encoding.ASCII.GetString(data.Data));
                received.Set();
            };
            listener.StartListening("127.0.0.1");

            var udpSender = new UdpClient { SendReceiveIpAddress = "127.0.0.1", SendReceivePort = UdpPort };
            udpSender.Connect();
            udpSender.Send("Hello over UDP");
            received.WaitOne(2000);

            if (args.Length > 0)
            {
                var tcpClient = new TcpClient();
                tcpClient.Error += (sender, error) => Console.WriteLine("TCP error: " + error.Message);
                tcpClient.Connect(IPAddress.Any.ToString(), args[0]);
                if (tcpClient.IsConnected)
                {
                    tcpClient.Send("Hello over TCP\r\n");
                    Console.WriteLine("TCP line sent to " + args[0]);
                    tcpClient.Close();
                }
            }

            watcher.AdapterAdded += (sender, adapter) => Console.WriteLine("Adapter added: " + adapter);
            watcher.AdapterLost += (sender, adapter) => Console.WriteLine("Adapter lost: " + adapter);
            Console.WriteLine("Watching adapters; press Enter to stop.");
            Console.ReadLine();

            listener.StopListening();
        }
    }
}
