/*
 * Checks the static helpers of NetworkTools against this host's real state: validation of address
 * text, choice of a local IPv4 address, resolving a host to an endpoint, the adapter list and
 * lookups by name, and the port-in-use check. Tests that touch adapters first read a Veth field,
 * so its static constructor has made the wn0/wn1 pair and given wn0 its addresses. The results are
 * then compared with what the operating system itself reports, such as its unicast address list
 * and the interface index in /sys.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Wellano.Network.Models.Network;
using Xunit;

namespace Wellano.Network.Tests
{
    public class NetworkToolsTests
    {
        [Fact]
        public void AddressTextIsChecked()
        {
            Assert.True(NetworkTools.IsValidIpAddress("192.168.10.255"));
            // Each rejected case breaks a different rule: a 0 first octet, an octet over 255, only
            // three octets, empty text and null.
            Assert.All(new[] { "0.1.2.3", "10.1.2.256", "10.1.2", "", null }, text => Assert.False(NetworkTools.IsValidIpAddress(text)));
            Assert.True(NetworkTools.IsMulticastIpAddress("224.0.0.1") && NetworkTools.IsMulticastIpAddress("239.255.255.255"));
            // Multicast needs 224 through 239 as the first octet, so 223 and 240 sit just outside
            // it on either side; a three-octet group and empty text are rejected too.
            Assert.All(new[] { "223.0.0.1", "240.0.0.1", "239.1.2", "" }, text => Assert.False(NetworkTools.IsMulticastIpAddress(text)));
        }

        [Fact]
        public void LocalIpv4AddressIsOneOfThisHost()
        {
            var vethAddress = Veth.Address;
            var hostAddresses = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(nic => nic.GetIPProperties().UnicastAddresses).Select(unicast => unicast.Address.ToString()).ToList();
            Assert.Contains(vethAddress, hostAddresses);

            var local = NetworkTools.GetLocalIp4Address();
            Assert.Contains(local, hostAddresses);
            Assert.Equal(AddressFamily.InterNetwork, IPAddress.Parse(local).AddressFamily);

            // An empty request falls back to the same address that GetLocalIp4Address picks.
            Assert.Equal(local, NetworkTools.CheckLocalIpAddress("").ToString());
            // First throws if the host name resolves to no IPv4 address other than the chosen
            // local one.
            var other = Dns.GetHostAddresses(Dns.GetHostName())
                .Where(address => address.AddressFamily == AddressFamily.InterNetwork).Select(address => address.ToString()).First(address => address != local);
            Assert.Equal(other, NetworkTools.CheckLocalIpAddress(other).ToString());
            Assert.Equal(local, NetworkTools.CheckLocalIpAddress("10.77.9.9").ToString());
        }

        [Fact]
        public void HostEndPointIsResolved()
        {
            string error = null;
            // "localhost" is resolved by name to loopback, and wn0's address text is taken as it
            // stands.
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 5020), NetworkTools.ResolveHostEndPoint(ref error, "localhost", 5020));
            Assert.Equal(new IPEndPoint(IPAddress.Parse(Veth.Address), 5020), NetworkTools.ResolveHostEndPoint(ref error, Veth.Address, 5020));
            Assert.Null(error);

            // A failed resolution returns null and sets error; error is reset before the next
            // call, so the second NotEmpty proves that this call set it again.
            Assert.Null(NetworkTools.ResolveHostEndPoint(ref error, "10.77.0.300", 5020));
            Assert.NotEmpty(error);
            error = null;
            Assert.Null(NetworkTools.ResolveHostEndPoint(ref error, null, 5020));
            Assert.NotEmpty(error);
        }

        [Fact]
        public void AdaptersAreListedAndLookedUp()
        {
            var vethName = Veth.Name;
            var adapters = NetworkTools.GetAdapterInfoList().ToList();
            // Loopback addresses are left out of the adapter list.
            Assert.DoesNotContain(adapters, adapter => adapter.IpAddress.StartsWith("127."));
            // wn0 carries two addresses, yet it must appear exactly once, with its first address.
            var veth = Assert.Single(adapters, adapter => adapter.Name == vethName);
            // The kernel's own interface index is the reference for both Index and Ipv4Index.
            var index = int.Parse(File.ReadAllText($"/sys/class/net/{Veth.Name}/ifindex"));
            Assert.Equal(Veth.Address, veth.IpAddress);
            Assert.Equal("Ethernet", veth.Type);
            Assert.Equal(index, veth.Index);

            Assert.Equal(Veth.Address, NetworkTools.IpAddressForNetworkInterface(Veth.Name));
            // An unknown adapter name yields loopback text, not null or an exception.
            Assert.Equal("127.0.0.1", NetworkTools.IpAddressForNetworkInterface("no-such-adapter"));
            Assert.Equal(Veth.Address, NetworkTools.GetIpAddressByName(Veth.Name));
            // This lookup goes by FullName, not by Name.
            Assert.Equal(index, NetworkTools.NetworkInterfaceByNameIpV4(veth.FullName).Ipv4Index());

            // ToString renders the adapter as JSON whose property names match the object's.
            var json = JObject.Parse(veth.ToString());
            Assert.Equal(Veth.Name, (string)json["Name"]);
            Assert.Equal(Veth.Address, (string)json["IpAddress"]);
            Assert.Equal(index, (int)json["Index"]);
        }

        [Fact]
        public void PortInUseFollowsTcpListener()
        {
            // Port 0 lets the system pick a free port, so the test does not clash with other
            // listeners.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Assert.True(NetworkTools.PortInUse(port));
            listener.Stop();
            // After Stop, the same port must read as free again.
            Assert.False(NetworkTools.PortInUse(port));
        }
    }
}
