/*
 * Reasons a TCP connection ends; Unknown is the default value.
 */
namespace Wellano.Network.Enumeration
{
    /// <summary>
    /// The reason a tcp connection is disconnected.
    /// </summary>
    public enum DisconnectionReason
    {
        Unknown = 0,
        User,
        RemoteConnectionClosed
    }
}
