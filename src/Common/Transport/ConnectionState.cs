/*
 * Lists the connection states a sidecar client moves through, starting at Disconnected.
 */
namespace DallaTor.Common.Transport
{
    /// <summary>SidecarClient 的连接状态。</summary>
    public enum ConnectionState
    {
        Disconnected = 0,
        Connecting,
        Handshaking,
        Ready,
        Backoff
    }
}
