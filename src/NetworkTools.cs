using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using log4net;
using log4net.Repository.Hierarchy;
// ReSharper disable IdentifierTypo
#pragma warning disable 1591

namespace Wellano.Network.Models.Network
{
    public static class NetworkTools
    {
        private static readonly ILog Log = LogManager.GetLogger (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        
        private const string ValidIpAddressRegularExpression = "^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])(\\.([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])){3}$";

        private const string ValidMulticastIpAddressRegularExpression = @"^2(?:2[4-9]|3\d)(?:\.(?:25[0-5]|2[0-4]\d|1\d\d|[1-9]\d?|0)){3}$";      
        
        public static bool IsValidIpAddress(string ipAddress)
        {
            if (string.IsNullOrEmpty(ipAddress))
                return false;

            return Regex.IsMatch(ipAddress, ValidIpAddressRegularExpression);
        }

        public static bool IsMulticastIpAddress(string ipAddress)
        {
            if (string.IsNullOrEmpty(ipAddress))
                return false;

            return Regex.IsMatch(ipAddress, ValidMulticastIpAddressRegularExpression);
        }

        /// <summary>
        /// Takes the first IPv4 entry that DNS returns for the local host name, so the result
        /// follows resolver order, not adapter state; throws when the host has no IPv4 entry.
        /// </summary>
        public static string GetLocalIp4Address()
        {
            var localIps = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
            foreach (var addr in localIps)
            {
                // If it's IP4 it's probably the address we're looking for
                if (addr.AddressFamily != AddressFamily.InterNetwork)
                    continue;

                return addr.ToString ();
            }

            throw new Exception("No network adapters with an IPv4 address in the system!");
        }

        /// <summary>
        /// Returns null and puts a message in error on any failure instead of throwing; a null host
        /// also lands in the outer catch.
        /// </summary>
        public static IPEndPoint ResolveHostEndPoint(ref string error, string host, int port)
        {
            try
            {
                // Any host with exactly four dot-separated parts is taken as a literal address and
                // never sent to DNS; a parse failure returns straight away.
                if (host.Split('.').Length == 4)
                {
                    try
                    {
                        return new IPEndPoint(IPAddress.Parse(host), port);
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                        return null;
                    }
                }
                // Resolve the host name to its first IPv4 address
                var address = Dns.GetHostEntry(host).AddressList.FirstOrDefault(p => p.AddressFamily == AddressFamily.InterNetwork);
                if (address != null)
                    return new IPEndPoint(address, port);
                error = "Unable to resolve IP Address";
                return null;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Excludes loopback-type adapters, adapters not in the Up state, and any whose name
        /// contains "loopback" in any letter case.
        /// </summary>
        static bool IsAllowedNetworkInterfaceType(NetworkInterface adapter)
        {
            return adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback
                   && adapter.OperationalStatus == OperationalStatus.Up
                   && !adapter.Name.ToLower().Contains("loopback");
        }

        /// <summary>
        /// Always returns a list, possibly empty; an adapter whose properties throw is logged and
        /// skipped so one bad adapter does not stop the scan.
        /// </summary>
        public static IEnumerable<NetworkAdapterInformation> GetAdapterInfoList()
        {
            var adapterList = new List<NetworkAdapterInformation>();

            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

            foreach (var adapter in networkInterfaces.Where(IsAllowedNetworkInterfaceType))
            {
                try
                {
                    // Only the first IPv4 unicast address of each adapter is used, so an adapter
                    // with several IPv4 addresses appears once.
                    var ipAddress = GetInterfaceIPv4Address(adapter)?.ToString() ?? string.Empty;
                    var ipProperties = adapter.GetIPProperties().GetIPv4Properties();

                    // Adapters with no IPv4 address, or running on automatic private addressing (a
                    // self-assigned 169.254.x.x address), are left out.
                    if (!string.IsNullOrEmpty(ipAddress) && !ipProperties.IsAutomaticPrivateAddressingActive)
                    {
                        adapterList.Add(new NetworkAdapterInformation
                        {
                            Name = adapter.Name,
                            IpAddress = ipAddress,
                            FullName = adapter.Description,
                            Type = adapter.NetworkInterfaceType.ToString(),
                            Index = adapter.Ipv4Index()
                        });
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Unable to get adapter information for " + adapter?.Name, ex);
                }
            }

            return adapterList;
        }

        /// <summary>
        /// Returns null when the interface has no IPv4 unicast address.
        /// </summary>
        public static IPAddress GetInterfaceIPv4Address(NetworkInterface networkInterfaceCard)
        {
            return networkInterfaceCard
                .GetIPProperties()
                .UnicastAddresses
                .FirstOrDefault(p => p.Address.AddressFamily == AddressFamily.InterNetwork)?.Address;
        }

        /// <summary>
        /// Scans every interface without the up or loopback filter; returns the first IPv4 address
        /// of the interface whose Name matches, otherwise the first IPv4 address seen on any
        /// interface, or an empty string when there is none.
        /// </summary>
        public static string GetIpAddressByName(string name)
        {
            string fallbackValue = string.Empty;
            IEnumerable<NetworkInterface> networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var networkInterface in networkInterfaces)
            {
                IPInterfaceProperties properties = networkInterface.GetIPProperties();

                foreach (UnicastIPAddressInformation address in properties.UnicastAddresses)
                {
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        // The fallback is set once, from the very first IPv4 address met, and is
                        // never replaced by later interfaces.
                        if (string.IsNullOrEmpty(fallbackValue))
                            fallbackValue = address.Address.ToString();

                        if (networkInterface.Name == name)
                            return address.Address.ToString();
                    }
                }
            }

            return fallbackValue;
        }

        /// <summary>
        /// Matches the filtered adapter list by either Name or Description (FullName), first match
        /// wins.
        /// </summary>
        public static string IpAddressForNetworkInterface(string networkInterface)
        {
            var adapters = GetAdapterInfoList();

            foreach (var adapter in adapters)
            {
                if (adapter.Name == networkInterface || adapter.FullName == networkInterface)
                    return adapter.IpAddress;
            }

            // With no match the loopback address is returned rather than null or empty.
            return "127.0.0.1";
        }

        /// <summary>
        /// Returns Localhost IPv4 Adress
        /// </summary>
        /// <returns></returns>
        public static IPAddress CheckLocalIpAddress(string ipAddress)
        {
            // Get the IP
            // ReSharper disable once AssignNullToNotNullAttribute
            IPAddress result = Dns.GetHostAddresses(Environment.MachineName)[0];
            // The result starts as the first host address of any family and is replaced by the
            // first IPv4 one, so on a host with only IPv6 entries an IPv6 address comes back; an
            // empty address list makes the indexing above throw.
            foreach (var ip in Dns.GetHostAddresses(Environment.MachineName))
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    result = ip;
                    break;
                }
            }

            // With no requested address the best local IPv4 address is returned.
            if (string.IsNullOrEmpty(ipAddress))
                return result;

            // validation
            for (int i = 0; i <= Dns.GetHostAddresses(Environment.MachineName).Length - 1; i++)
            {
                // The requested address is returned only if it matches one of the host's addresses
                // by exact string; otherwise the default chosen above is returned.
                if (Dns.GetHostAddresses(Environment.MachineName)[i].ToString() == ipAddress)
                    return Dns.GetHostAddresses(Environment.MachineName)[i];
            }

            return result;
        }

        public static int Ipv4Index(this NetworkInterface nic)
        {
            var properties = nic.GetIPProperties().GetIPv4Properties();
            return properties.Index;
        }

        /// <summary>
        /// Only active TCP listeners on any local address are checked; established connections and
        /// UDP ports do not count.
        /// </summary>
        public static bool PortInUse(int port)
        {
            var ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] ipEndPoints = ipGlobalProperties.GetActiveTcpListeners();
            return ipEndPoints.Any(endPoint => endPoint.Port == port);
        }

        /// <summary>
        /// Get Network Interface by IPv4 Name.
        /// </summary>
        /// <param name="interfaceName"></param>
        /// <returns></returns>
        public static NetworkInterface NetworkInterfaceByNameIpV4(string interfaceName)
        {
            // Matches on Description, not Name, and returns null when nothing matches.
            return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(networkInterface => networkInterface.Description == interfaceName);
        }        
    }
}
