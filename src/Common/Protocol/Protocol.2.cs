/*
 * Defines the string constants for message types, status values, error codes, capabilities, model
 * states and thinking levels used on the sidecar WebSocket link, plus static builders that return
 * payload objects. Envelope wraps any payload with the protocol version, a caller-supplied id, the
 * type and an optional replyTo, and the client sends that wrapped object. Most builders leave an
 * optional field out when it is null or empty and fill a required field with a default, so the
 * payload shape stays predictable. The builders hold no state and can be called from any thread.
 */
using DallaTor.Common.Json;

namespace DallaTor.Common.Protocol
{
    /// <summary>
    /// DallaTor ⇄ 控制平面 WebSocket 协议常量与报文工厂。
    /// 本层不依赖任何游戏类型，仅使用 Common.Json。
    /// </summary>
    public static class Protocol
    {
        /// <summary>协议版本；任何破坏兼容的变更必须递增。</summary>
        public const int Version = 1;

        // ---- 消息类型：模组 → sidecar ----
        public const string Hello = "hello";
        public const string Prompt = "prompt";
        public const string Ping = "ping";
        public const string Pong = "pong";

        // ---- 消息类型：sidecar → 模组 ----
        public const string Abort = "abort";
        public const string Ready = "ready";

        // ---- 分析闭环状态 ----
        public const string Status = "status";
        public const string Stream = "stream";
        public const string Message = "message";
        public const string Error = "error";

        // ---- 运行时配置 ----
        public const string ConfigSet = "config.set";
        public const string ConfigState = "config.state";

        /// <summary>枚举当前 provider 的可用模型。</summary>
        public const string ModelCatalog = "model.catalog";

        /// <summary>测试 provider 的 baseUrl/apiKey 是否可用。</summary>
        public const string ProviderTest = "provider.test";

        // ---- config.state.payload.status 取值 ----
        public const string ConfigReady = "ready";
        /// <summary>
        /// Shares the string "ready" with the Ready message type; the two are told apart by where
        /// they appear, a type field versus a config.state status field.
        /// </summary>
        public const string ConfigMissingKey = "missing_key";
        /// <summary>
        /// Has the same value, "invalid_key", as CodeInvalidKey, so a config status and an error
        /// code can match textually.
        /// </summary>
        public const string ConfigInvalidKey = "invalid_key";
        public const string ConfigUnreachable = "unreachable";

        // ---- 存档绑定 ----
        public const string SaveBind = "save.bind";
        public const string SaveBound = "save.bound";

        /// <summary>
        /// Request type sent by SidecarClient.SendHistoryDelete with a payload from
        /// BuildHistoryDelete.
        /// </summary>
        public const string HistoryDelete = "history.delete";

        public const string HistoryDeleted = "history.deleted";
        public const string ToolActivity = "tool_activity";
        public const string BlueprintCard = "blueprint_card";
        /// <summary>
        /// Sent by SidecarClient.SendReplyTime with the payload built by BuildReplyTime.
        /// </summary>
        public const string ReplyTime = "reply.time";

        // ---- 错误码 ----
        // error.payload.code 取值
        public const string CodeInvalidKey = "invalid_key";
        public const string CodeUpstreamError = "upstream_error";
        public const string CodeRateLimited = "rate_limited";
        // 分析能力落点
        public const string CodeConfigRequired = "config_required";
        public const string CodeSaveRequired = "save_required";

        // ---- 工具报文 ----
        public const string ToolCall = "tool_call";
        public const string ToolResult = "tool_result";

        // ---- capabilities 取值（hello.capabilities）----
        public const string CapabilityGameRead = "game.read.v1";
        public const string CapabilityGameEntity = "game.entity.v1";
        public const string CapabilityGameProgress = "game.progress.v1";
        public const string CapabilityGameView = "game.view.v1";
        public const string CapabilityGameAnalyze = "game.analyze.v1";

        // ---- 工具结果 error.code 落点 ----
        public const string CodeToolNotFound = "tool_not_found";
        /// <summary>
        /// Also the fallback error code that BuildToolResult uses when a failure has no code.
        /// </summary>
        public const string CodeToolUnavailable = "tool_unavailable";
        public const string CodeNotInGame = "not_in_game";
        public const string CodeInvalidArgs = "invalid_args";
        public const string CodeTimeout = "timeout";
        public const string CodeBusy = "busy";
        public const string CodeCancelled = "cancelled";

        // ---- 语言模型状态 ----
        public const string StateIdle = "idle";
        public const string StateThinking = "thinking";
        public const string StateTools = "tools";
        public const string StateRetrying = "retrying";
        public const string StateCompacting = "compacting";
        public const string StateAborting = "aborting";

        // ---- 思考模式档位 ----
        public const string ThinkingOff = "off";
        public const string ThinkingHigh = "high";
        public const string ThinkingMax = "max";

        public const int DefaultPort = 8765;

        /// <summary>
        /// Provider is always written, as an empty string when null; baseUrl and apiKey appear only
        /// when non-empty.
        /// </summary>
        public static JsonValue BuildModelCatalogRequest(string provider, string baseUrl, string apiKey)
        {
            var p = JsonValue.NewObject();
            p.Set("provider", provider ?? string.Empty);
            if (!string.IsNullOrEmpty(baseUrl)) p.Set("baseUrl", baseUrl);
            if (!string.IsNullOrEmpty(apiKey)) p.Set("apiKey", apiKey);
            return p;
        }

        /// <summary>
        /// Produces the same payload shape as BuildModelCatalogRequest; only the envelope type
        /// chosen by the caller differs.
        /// </summary>
        public static JsonValue BuildProviderTestRequest(string provider, string baseUrl, string apiKey)
        {
            var p = JsonValue.NewObject();
            p.Set("provider", provider ?? string.Empty);
            if (!string.IsNullOrEmpty(baseUrl)) p.Set("baseUrl", baseUrl);
            if (!string.IsNullOrEmpty(apiKey)) p.Set("apiKey", apiKey);
            return p;
        }

        /// <summary>构造信封。replyTo 非空时指向触发本消息的客户端 id。</summary>
        public static JsonValue Envelope(string type, JsonValue payload, string id, string replyTo)
        {
            // The envelope's type and id fields are written even when null; every envelope gets a
            // payload, because a null payload becomes an empty object.
            var env = JsonValue.NewObject();
            env.Set("v", Version);
            env.Set("id", id);
            env.Set("type", type);
            if (!string.IsNullOrEmpty(replyTo)) env.Set("replyTo", replyTo);
            env.Set("payload", payload ?? JsonValue.NewObject());
            return env;
        }

        /// <summary>
        /// Unlike most builders, saveKey is tested only for null, so an empty string is still sent
        /// as "saveKey": "". Missing version and language strings become "0.0.0" or "unknown".
        /// </summary>
        public static JsonValue BuildHello(string token, string modVersion, string gameVersion, string gameLanguage, string[] capabilities, string saveKey)
        {
            var p = JsonValue.NewObject();
            // 口令可空
            p.Set("token", token ?? string.Empty);
            p.Set("modVersion", modVersion ?? "0.0.0");
            // 游戏版本号缺失时填 unknown
            p.Set("gameVersion", gameVersion ?? "unknown");
            // 游戏界面语言
            p.Set("gameLanguage", gameLanguage ?? "unknown");
            // The capabilities array is always present, and a null input gives an empty array
            // rather than an absent field.
            var caps = JsonValue.NewArray();
            if (capabilities != null)
            {
                foreach (var c in capabilities) caps.Add(c);
            }
            p.Set("capabilities", caps);
            // saveKey 可选：为 null 表示不在 hello 上携带
            if (saveKey != null) p.Set("saveKey", saveKey);
            return p;
        }

        public static JsonValue BuildPrompt(string text, string conversationId)
        {
            var p = JsonValue.NewObject();
            // Text is always present, even as an empty string; conversationId appears only when
            // non-empty.
            p.Set("text", text ?? string.Empty);
            if (!string.IsNullOrEmpty(conversationId)) p.Set("conversationId", conversationId);
            return p;
        }

        /// <summary>
        /// Every field is optional: empty strings and null or JSON-null objects are left out, so
        /// calling it with all defaults yields an empty object.
        /// </summary>
        public static JsonValue BuildConfigSet(string provider, string model, string apiKey, string baseUrl, string thinkingLevel = null,
            JsonValue providerConfig = null, JsonValue removeProviders = null, string activeProvider = null, string activeModel = null)
        {
            var p = JsonValue.NewObject();
            if (!string.IsNullOrEmpty(provider)) p.Set("provider", provider);
            if (!string.IsNullOrEmpty(model)) p.Set("model", model);
            if (!string.IsNullOrEmpty(apiKey)) p.Set("apiKey", apiKey);
            if (!string.IsNullOrEmpty(baseUrl)) p.Set("baseUrl", baseUrl);
            if (!string.IsNullOrEmpty(thinkingLevel)) p.Set("thinkingLevel", thinkingLevel);
            if (providerConfig != null && !providerConfig.IsNull) p.Set("providerConfig", providerConfig);
            if (removeProviders != null && !removeProviders.IsNull) p.Set("removeProviders", removeProviders);
            if (!string.IsNullOrEmpty(activeProvider)) p.Set("activeProvider", activeProvider);
            if (!string.IsNullOrEmpty(activeModel)) p.Set("activeModel", activeModel);
            return p;
        }

        /// <summary>
        /// 构造 save.bind payload。
        /// blueprintTiers 三态：
        /// null=不携带，沿用 sidecar 最近一次明确设置；空数组=显式"全档位放行"；非空数组=后续扫描结构文件只允许这些等级。
        /// </summary>
        public static JsonValue BuildSaveBind(string saveKey, string saveName, JsonValue blueprintTiers = null)
        {
            var payload = JsonValue.NewObject();
            // Only a C# null becomes a JSON null that clears the binding; an empty string is sent
            // as "".
            payload.Set("saveKey", saveKey == null ? JsonValue.Null : JsonValue.Of(saveKey));
            if (!string.IsNullOrEmpty(saveName)) payload.Set("saveName", saveName);
            // A JSON-null value counts the same as a C# null and is left out.
            if (blueprintTiers != null && !blueprintTiers.IsNull) payload.Set("blueprintTiers", blueprintTiers);
            return payload;
        }

        public static JsonValue BuildHistoryDelete(string saveKey, string text, long timestampMs)
        {
            var payload = JsonValue.NewObject();
            if (!string.IsNullOrEmpty(saveKey)) payload.Set("saveKey", saveKey);
            payload.Set("text", text ?? string.Empty);
            // A timestamp of zero or below is left out; for example, 0 gives a payload with only
            // text, plus saveKey when one is set.
            if (timestampMs > 0) payload.Set("timestamp", timestampMs);
            return payload;
        }

        public static JsonValue BuildReplyTime(string prompt, string reply, string gameTime)
        {
            var p = JsonValue.NewObject();
            // The key comes from the Prompt constant, whose value is "prompt", so the field is
            // named "prompt".
            p.Set(Protocol.Prompt, prompt ?? string.Empty);
            p.Set("reply", reply ?? string.Empty);
            p.Set("gameTime", gameTime ?? string.Empty);
            return p;
        }

        /// <summary>
        /// 构造工具执行结果报文：成功带 data、失败带 error；image 仅在成功时可选携带。
        /// meta 缺省为空对象。
        /// </summary>
        public static JsonValue BuildToolResult(string callId, bool ok, JsonValue data, string errorCode, string errorMessage, JsonValue meta, JsonValue image = null)
        {
            // Fixed shape: data and error are always present. On success error is JSON null; on
            // failure it is an object with code and message. For example, ok=false with errorCode
            // "" and errorMessage null gives {"code":"tool_unavailable","message":""}.
            var payload = JsonValue.NewObject();
            if (!string.IsNullOrEmpty(callId)) payload.Set("callId", callId);
            payload.Set("ok", ok);
            // Data is written even on failure, as JSON null when none is given.
            payload.Set("data", data ?? JsonValue.Null);
            if (ok)
            {
                payload.Set(Protocol.Error, JsonValue.Null);
            }
            else
            {
                var err = JsonValue.NewObject();
                err.Set("code", string.IsNullOrEmpty(errorCode) ? CodeToolUnavailable : errorCode);
                err.Set(Protocol.Message, errorMessage ?? string.Empty);
                payload.Set(Protocol.Error, err);
            }
            // An image is attached only when ok is true, so a failed result drops any image passed
            // in.
            if (ok && image != null && !image.IsNull) payload.Set("image", image);
            payload.Set("meta", meta ?? JsonValue.NewObject());
            return payload;
        }

        public static JsonValue BuildPing(long timestampMs)
        {
            var p = JsonValue.NewObject();
            // Carries the send time in milliseconds under "t".
            p.Set("t", timestampMs);
            return p;
        }

        public static long NowMs()
        {
            // Milliseconds since the Unix epoch in UTC; the client uses it for ping timestamps and
            // pong tracking.
            return System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }
}
