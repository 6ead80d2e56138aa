/*
 * Describes one usable IPv4 adapter as built by NetworkTools.GetAdapterInfoList; NetworkWatcher
 * matches these by FullName, flags SentAdapterLost, and ToString serialises the object to JSON.
 */
using Newtonsoft.Json;

namespace Wellano.Network.Models.Network
{
    public class NetworkAdapterInformation
    {
        public string Name { get; set; }
        public string IpAddress { get; set; }
        public string Type { get; set; }
        public string FullName { get; set; }
        public int Index { get; set; } = 0;
        public bool SentAdapterLost { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
