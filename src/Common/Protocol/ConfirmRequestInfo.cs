using DallaTor.Common.Json;

namespace DallaTor.Common.Protocol {
    /// <summary>
    /// confirm_request 载荷：sidecar 在执行写操作前请求玩家确认。
    /// </summary>
    public sealed class ConfirmRequestInfo {
        public string RequestId { get; private set; }
        public string CallId { get; private set; }
        public string Tool { get; private set; }
        public string ConversationId { get; private set; }
        /// <summary>第三方 Mod 工具所属插件的 GUID；内置工具为空。</summary>
        public string ModGuid { get; private set; }
        public string Title { get; private set; }
        public string Body { get; private set; }
        /// <summary>确认令牌，confirm_result 原样回传。</summary>
        public string Token { get; private set; }
        public int Risk { get; private set; }

        /// <summary>
        /// Returns null for a non-object payload or one without requestId, callId or tool. A
        /// missing title falls back to the tool name.
        /// </summary>
        public static ConfirmRequestInfo Parse(JsonValue payload) {
            if (payload == null || !payload.IsObject) {
                return null;
            }
            string requestId = payload["requestId"].AsString();
            string callId = payload["callId"].AsString();
            string tool = payload["tool"].AsString();
            if (string.IsNullOrEmpty(requestId) || string.IsNullOrEmpty(callId) || string.IsNullOrEmpty(tool)) {
                return null;
            }
            string title = payload["title"].AsString();
            return new ConfirmRequestInfo {
                RequestId = requestId,
                CallId = callId,
                Tool = tool,
                ConversationId = payload["conversationId"].AsString(),
                ModGuid = payload["modGuid"].AsString(),
                Title = string.IsNullOrEmpty(title) ? tool : title,
                Body = payload["body"].AsString(string.Empty),
                Token = payload["token"].AsString(string.Empty),
                Risk = payload["risk"].AsInt(0)
            };
        }
    }
}
