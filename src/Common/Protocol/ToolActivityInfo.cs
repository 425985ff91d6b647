/*
 * Turns a tool_activity payload into an object with read-only properties. A null or JSON-null
 * payload returns an instance where every string is null and Ok is false. Otherwise missing fields
 * get defaults.
 */
using DallaTor.Common.Json;

namespace DallaTor.Common.Protocol
{
    /// <summary>
    /// tool_activity 报文的解析结果：单次工具调用的阶段、名称、参数与结果摘要。
    /// </summary>
    public sealed class ToolActivityInfo
    {
        public string CallId { get; private set; }
        public string Phase { get; private set; }
        public string Name { get; private set; }
        public string Args { get; private set; }
        public bool Ok { get; private set; }
        public string Summary { get; private set; }
        public string Detail { get; private set; }

        public static ToolActivityInfo Parse(JsonValue payload)
        {
            var info = new ToolActivityInfo();
            if (payload == null || payload.IsNull) return info;
            info.CallId = payload["callId"].AsString(null);
            // Phase falls back to "end" only when a payload exists; with no payload it stays null.
            info.Phase = payload["phase"].AsString("end");
            info.Name = payload["name"].AsString(string.Empty);
            info.Args = payload["args"].AsString(null);
            info.Ok = payload["ok"].AsBool(false);
            info.Summary = payload["summary"].AsString(null);
            info.Detail = payload["detail"].AsString(null);
            return info;
        }
    }
}
