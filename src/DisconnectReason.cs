/*
 * Wraps a DisconnectionReason value; TcpClient.Close raises Disconnected with reason User.
 */
using Wellano.Network.Enumeration;

namespace Wellano.Network.Models.Network
{
    public class DisconnectReason
    {
        public DisconnectionReason DisconnectionReason { get; set; }
    }
}
