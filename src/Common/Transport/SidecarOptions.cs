/*
 * Holds the connection and handshake settings for a sidecar client as public fields with defaults;
 * Uri only assembles the WebSocket address from Host and Port, and Clone makes a shallow copy.
 */
using System;

namespace DallaTor.Common.Transport
{
    /// <summary>连接 sidecar 所需的配置。</summary>
    public sealed class SidecarOptions
    {
        /// <summary>WebSocket 主机（客户端不解析它，只原样放进 URL）。</summary>
        public string Host = "127.0.0.1";

        public int Port = Protocol.Protocol.DefaultPort;

        /// <summary>握手鉴权用的令牌。</summary>
        public string Token = string.Empty;

        public string ModVersion = "0.0.0";
        public string GameVersion = "unknown";
        public string GameLanguage = "unknown";
        public string[] Capabilities = Array.Empty<string>();

        /// <summary>存档标识；null 表示未知。</summary>
        public string SaveKey = null;
        public DallaTor.Common.Protocol.ExtensionSummary[] Extensions =
            Array.Empty<DallaTor.Common.Protocol.ExtensionSummary>();

        public int ConnectTimeoutMs = 3000;
        public int HandshakeTimeoutMs = 5000;

        public int MinBackoffMs = 1000;
        public int MaxBackoffMs = 30000;

        /// <summary>空闲心跳周期。</summary>
        public int PingIntervalMs = 15000;

        public int PingMissLimit = 2;

        /// <summary>完整的连接 URL（只拼串，不连接）。IPv6 字面量加方括号。</summary>
        public string Uri
        {
            get
            {
                string host = Host != null && Host.Contains(":") && !Host.StartsWith("[") ? "[" + Host + "]" : Host;
                return string.Format("ws://{0}:{1}/", host, Port);
            }
        }

        public SidecarOptions Clone()
        {
            // MemberwiseClone copies fields shallowly, so the clone shares the Capabilities and
            // Extensions arrays; replacing an array on one copy leaves the other alone, but
            // editing its elements affects both.
            return (SidecarOptions)MemberwiseClone();
        }
    }
}
