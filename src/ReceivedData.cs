/*
 * Holds an endpoint together with an array of data bytes.
 */
using System.Net;

namespace Wellano.Network.Models.Network
{
    public class ReceivedData
    {
        public IPEndPoint IpEndPoint { get; set; }
        public byte[] Data { get; set; }
    }
}
