using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Wellano.Network.Tests
{
    /// <summary>
    /// The run's own veth pair, made on first use inside the namespace that the README's test
    /// command creates: Name carries Address and a second one after it, Peer is up with no address
    /// until a test adds one. A test reads one of these before it looks at the adapters.
    /// </summary>
    public static class Veth
    {
        public static readonly string Name = "wn0";
        public static readonly string Peer = "wn1";
        public static readonly string Address = "10.77.0.1";
        public static readonly string SecondAddress = "10.77.1.1";

        static Veth()
        {
            Ip($"link add {Name} type veth peer name {Peer}");
            Ip($"link set {Name} up");
            Ip($"link set {Peer} up");
            Ip($"addr add {Address}/24 dev {Name}");
            Ip($"addr add {SecondAddress}/24 dev {Name}");
        }

        public static void Ip(string arguments)
        {
            var process = Process.Start(new ProcessStartInfo("ip", arguments) { UseShellExecute = false });
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new InvalidOperationException("ip " + arguments + " failed");
        }

        public static int FreePort(SocketType type)
        {
            using (var socket = new Socket(AddressFamily.InterNetwork, type, type == SocketType.Stream ? ProtocolType.Tcp : ProtocolType.Udp))
            {
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint)socket.LocalEndPoint).Port;
            }
        }
    }
}
