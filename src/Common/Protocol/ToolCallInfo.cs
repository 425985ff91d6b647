/*
 * Turns a T_TOOL_CALL payload into a request to run a named tool, with arguments, a risk level, a
 * timeout and an optional conversation id. Parse returns null when the payload is not an object or
 * has no name. It also returns null when no call id can be found, either in the payload or in the
 * replyTo fallback. Otherwise it replaces non-object args and clamps the timeout.
 */
using DallaTor.Common.Json;

namespace DallaTor.Common.Protocol {
    public sealed class ToolCallInfo {
        public string CallId { get; private set; }
        public string Name { get; private set; }
        public JsonValue Args { get; private set; }
        public int Risk { get; private set; }
        public int TimeoutMs { get; private set; }
        /// <summary>T_TOOL_CALL 的 internal 字段。</summary>
        public bool Internal { get; private set; }
        /// <summary>T_TOOL_CALL 的 conversationId 字段（可为空）。</summary>
        public string ConversationId { get; private set; }

        /// <summary>
        /// 解析 T_TOOL_CALL 载荷为 <see cref="ToolCallInfo"/>。
        /// 载荷缺少非空 name 时返回 null。
        /// callId 缺失时回退到调用方传入的 replyTo；两者都为空时返回 null。
        /// </summary>
        public static ToolCallInfo Parse(JsonValue payload, string replyTo) {
            if (payload == null || payload.IsNull || !payload.IsObject) {
                return null;
            }
            string name = payload["name"].AsString();
            if (string.IsNullOrEmpty(name)) {
                return null;
            }
            string callId = payload["callId"].AsString();
            if (string.IsNullOrEmpty(callId)) {
                callId = replyTo;
            }
            if (string.IsNullOrEmpty(callId)) {
                return null;
            }
            JsonValue args = payload["args"];
            // Args that are not an object are replaced with a new empty object, so the resulting
            // ToolCallInfo always carries an object in Args.
            if (!args.IsObject) {
                args = JsonValue.NewObject();
            }
            // The timeout defaults to 8000 ms and is clamped to the range 500 to 30000. For
            // example, 100 becomes 500, 0 becomes 500, and 60000 becomes 30000.
            int timeoutMs = payload["timeoutMs"].AsInt(8000);
            if (timeoutMs < 500) {
                timeoutMs = 500;
            } else if (timeoutMs > 30000) {
                timeoutMs = 30000;
            }
            return new ToolCallInfo {
                CallId = callId,
                Name = name,
                Args = args,
                Risk = payload["risk"].AsInt(0),
                TimeoutMs = timeoutMs,
                Internal = payload["internal"].AsBool(false),
                ConversationId = payload["conversationId"].AsString()
            };
        }
    }
}
