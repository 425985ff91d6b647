/*
 * Defines the message protocol shared by the game-side code and its clients. It holds the string
 * names for message types, capabilities, tools, error codes, states, thinking levels and
 * permission levels, plus a few numeric limits. Static predicates classify tool names as write,
 * local-write or sandbox-only and decide whether a write runs without a confirmation prompt;
 * IsWriteTool also consults the shared ExtraWriteTool hook. The Build* helpers each return a bare
 * payload object, which a caller then wraps with Envelope together with a type constant. Two small
 * parser classes turn incoming tool_activity and tool_debug_result payloads into read-only
 * objects, filling defaults for missing fields.
 */
using System;
using DallaTor.Common.Json;

namespace DallaTor.Common.Protocol
{
    /// <summary>
    /// 协议常量与消息信封。Mod 与 Client 共享同一份常量（Link 为独立复制品，改动时需同步）。
    /// </summary>
    public static class Protocol
    {
        /// <summary>
        /// Envelope writes this value as the "v" field of every outgoing message, so changing it
        /// changes the version stamp on all traffic at once.
        /// </summary>
        public const int Version = 1;

        // 消息类型
        public const string Hello = "hello";
        /// <summary>
        /// Besides naming a message type, this constant is the JSON key that BuildClientState and
        /// BuildHello use for the extensions array, so renaming it also renames that payload field.
        /// </summary>
        public const string Extensions = "extensions";
        /// <summary>
        /// Message type names are matched as exact strings on both ends; a prompt payload comes
        /// from BuildPrompt, an abort from BuildAbort and a ping from BuildPing.
        /// </summary>
        public const string Prompt = "prompt";
        public const string Ping = "ping";
        public const string Pong = "pong";
        public const string Abort = "abort";
        public const string Ready = "ready";
        public const string Status = "status";
        public const string Stream = "stream";
        public const string Message = "message";
        public const string Error = "error";
        // Sidecar management
        public const string ConfigSet = "config.set";
        /// <summary>
        /// config.set payloads come from BuildConfigSet, which leaves out every field the caller
        /// did not supply.
        /// </summary>
        public const string ConfigState = "config.state";
        public const string ModelCatalog = "model.catalog";
        public const string ProviderCatalog = "provider.catalog";
        public const string ProviderTest = "provider.test";
        public const string ToolsSet = "tools.set";
        public const string ToolsState = "tools.state";
        public const string ConversationsIndex = "conversations.index";
        public const string ConversationsIndexed = "conversations.indexed";
        public const string ConversationsExport = "conversations.export";
        public const string ConversationsExported = "conversations.exported";

        // ready.state 与错误码
        public const string ConfigReady = "ready";
        public const string ConfigMissingKey = "missing_key";
        public const string ConfigInvalidKey = "invalid_key";
        public const string ConfigUnreachable = "unreachable";
        /// <summary>
        /// save.bind payloads come from BuildSaveBind; the conversation create, rename and pin
        /// requests have their own builders further down.
        /// </summary>
        public const string SaveBind = "save.bind";
        public const string SaveBound = "save.bound";
        public const string ConversationCreate = "conversation.create";
        public const string ConversationCreated = "conversation.created";
        public const string ConversationSwitch = "conversation.switch";
        public const string ConversationSwitched = "conversation.switched";
        public const string ConversationDelete = "conversation.delete";
        public const string ConversationDeleted = "conversation.deleted";
        public const string ConversationUpdated = "conversation.updated";
        public const string ConversationActivity = "conversation.activity";   // Client → Mod：会话后台活动状态
        public const string ConversationRename = "conversation.rename";
        public const string ConversationRenamed = "conversation.renamed";
        public const string ConversationPin = "conversation.pin";
        public const string ConversationPinned = "conversation.pinned";
        public const string HistoryDelete = "history.delete";
        public const string HistoryDeleted = "history.deleted";
        public const string ContextCompacted = "context.compacted";
        /// <summary>
        /// The undo request names the compaction by compactionId through
        /// BuildHistoryUndoCompaction.
        /// </summary>
        public const string HistoryUndoCompaction = "history.undo_compaction";
        public const string HistoryCompactionUndone = "history.compaction_undone";
        public const string ToolActivity = "tool_activity";
        public const string BlueprintCard = "blueprint_card";          // Mod → Link：蓝图生成/修改卡片
        public const string LinkCard = "link_card";                    // Link 自产卡片（announce_link/done_link 工具）
        public const string ReplyTime = "reply.time";                  // Mod → Link：存档内回复后的游戏时间
        public const string ContextCompactedTime = "context.compacted.time"; // Mod → Link：压缩落盘后的游戏时间

        /// <summary>
        /// A tool_result answers a tool_call; BuildToolResult echoes the call's id as "callId" so
        /// the two can be matched.
        /// </summary>
        public const string ToolCall = "tool_call";
        public const string ToolResult = "tool_result";
        /// <summary>
        /// tool_debug payloads are built by BuildToolDebug, which caps argument size at
        /// ToolDebugArgsMaxBytes; replies are read with ToolDebugResultInfo.Parse.
        /// </summary>
        public const string ToolDebug = "tool_debug";
        public const string ToolDebugResult = "tool_debug_result";

        // Capabilities（Mod → Link）：显式列出能力包，而不是靠计数猜测
        public const string CapabilityGameRead = "game.read.v1";
        /// <summary>
        /// Capability strings travel verbatim in the "capabilities" array of BuildHello and
        /// BuildClientState; the ".v1" or ".v2" suffix is part of the compared string, so a new
        /// suffix is a different capability.
        /// </summary>
        public const string CapabilityGameEntity = "game.entity.v1";
        public const string CapabilityGameProgress = "game.progress.v1";
        public const string CapabilityGameView = "game.view.v1";
        public const string CapabilityGameAnalyze = "game.analyze.v1";
        public const string CapabilityUiAsk = "ui.ask.v1";
        public const string CapabilityGameWrite = "game.write.v1";
        public const string CapabilityGameSandbox = "game.sandbox.v1";
        public const string CapabilityGameDrop = "game.drop.v1";
        public const string CapabilityGameBuild = "game.build.v1";
        public const string CapabilityGameStorage = "game.storage.v1";
        public const string CapabilityGameTether = "game.tether.v1";
        public const string CapabilityGameTodo = "game.todo.v1";
        public const string CapabilityGameTodoWrite = "game.todo.write.v1";
        public const string CapabilityScriptWrite = "script.write.v1";
        public const string CapabilityModBridge = "mod.bridge.v1";
        public const string CapabilityUiTree = "ui.tree.v1";
        /// <summary>
        /// Confirmation messages pair with ConfirmTimeoutMs below and with the confirmation_* error
        /// codes.
        /// </summary>
        public const string ConfirmRequest = "confirm_request";
        public const string ConfirmResult = "confirm_result";
        public const string ConfirmRelease = "confirm_release";

        // 工具名
        public const string ToolPlaceMarker = "game_place_marker";
        public const string ToolOpenPanel = "game_open_panel";
        public const string ToolSetResearch = "game_set_research";
        public const string ToolUndoLastWrite = "game_undo_last_write";
        public const string ToolDropItem = "game_drop_item";
        public const string ToolSetRecipe = "game_set_recipe";
        public const string ToolSetAssemblerBatch = "game_set_assembler_batch";
        public const string ToolStorageSetFilter = "game_storage_set_filter";
        public const string ToolStorageSetLimit = "game_storage_set_limit";
        public const string ToolStorageMove = "game_storage_move";
        public const string ToolStorageDeposit = "game_storage_deposit";
        public const string ToolStorageWithdraw = "game_storage_withdraw";
        public const string ToolFeedInput = "game_feed_input";
        public const string ToolTetherAdd = "game_tether_add";
        public const string ToolTetherClear = "game_tether_clear";
        public const string ToolTetherList = "game_tether_list";
        public const string ToolTodoTemplates = "game_todo_templates";
        public const string ToolTodoList = "game_todo_list";
        public const string ToolTodoAdd = "game_todo_add";
        public const string ToolTodoRemove = "game_todo_remove";
        public const string ToolTodoWrite = "game_todo_write";
        public const string ToolTakeOutput = "game_take_output";
        public const string ToolCopyBlueprint = "game_copy_blueprint";
        public const string ToolModsList = "mods_list";
        public const string ToolModsConfigList = "mods_config_list";
        public const string ToolModsConfigGet = "mods_config_get";
        public const string ToolModsConfigSet = "mods_config_set";
        public const string ToolModsApiList = "mods_api_list";
        public const string ToolModsAdapterCreate = "mods_adapter_create";
        public const string ToolModsAdapterDelete = "mods_adapter_delete";
        public const string ToolUiSnapshot = "ui_snapshot";
        public const string ToolUiClick = "ui_click";
        public const string ToolBlueprintSave = "blueprint_save";
        public const string ToolBlueprintGenerate = "blueprint_generate";
        public const string ToolBlueprintFs = "blueprint_fs";
        /// <summary>
        /// These two names are the only ones IsSandboxOnlyTool recognises, and neither is in
        /// WriteToolNames, so their gating comes from the sandbox check rather than the write
        /// check.
        /// </summary>
        public const string ToolSpawnItem = "game_spawn_item";
        public const string ToolTeleport = "game_teleport";

        /// <summary>
        /// 60000 ms is 60 seconds.
        /// </summary>
        public const int ConfirmTimeoutMs = 60000;
        // 脚本租约：单个 IIAPI 执行的最长墙钟时间（防止一段握着原生模块不放的脚本）。
        public const int ScriptLeaseMs = 300000;

        public const string ToolAskUser = "ask_user";
        public const string ToolRunScript = "run_script";
        public const string ToolUiAskUser = "ui_ask_user";
        /// <summary>
        /// 600000 ms is 10 minutes, ten times ConfirmTimeoutMs.
        /// </summary>
        public const int AskTimeoutMs = 600000;

        /// <summary>
        /// Like the other capabilities, this string is compared exactly, including the ".v2"
        /// suffix.
        /// </summary>
        public const string CapabilityRichTextV2 = "ui.richtext.v2";

        // 错误码
        public const string CodeToolNotFound = "tool_not_found";
        public const string CodeToolUnavailable = "tool_unavailable";
        public const string CodeNotInGame = "not_in_game";
        public const string CodeInvalidArgs = "invalid_args";
        public const string CodeTimeout = "timeout";
        public const string CodeBusy = "busy";
        public const string CodeCancelled = "cancelled";
        public const string CodeDebugDisabled = "debug_disabled";
        public const string CodeToolRequired = "tool_required";
        public const string CodeConfirmationRequired = "confirmation_required";
        public const string CodeSandboxRequired = "sandbox_required";
        public const string CodeConfirmationInvalid = "confirmation_invalid";
        public const string CodeConfirmationExpired = "confirmation_expired";
        public const string CodeConfirmationDenied = "confirmation_denied";
        public const string CodeInvalidKey = "invalid_key";
        public const string CodeUpstreamError = "upstream_error";
        public const string CodeRateLimited = "rate_limited";
        public const string CodeConfigRequired = "config_required";
        public const string CodeSaveRequired = "save_required";
        public const string CodeConversationNotFound = "conversation_not_found";
        public const string CodeConversationMismatch = "conversation_mismatch";
        public const string CodeConversationBusy = "conversation_busy";  // 会话正在处理中（流式占用/串行锁），不接受切换/删除
        public const string CodeNotFocused = "not_focused"; // 游戏窗口未聚焦，UI 写工具不受理
        public const string CodeResourceLocked = "resource_locked"; // 蓝图库等互斥资源被另一会话占用
        public const string CodeInvalidTitle = "invalid_title";   // 会话标题非法（空/超长/含控制字符）

        // hello.state 取值
        public const string StateIdle = "idle";
        public const string StateThinking = "thinking";
        public const string StateTools = "tools";
        public const string StateRetrying = "retrying";
        public const string StateCompacting = "compacting";
        public const string StateAborting = "aborting";

        // 思考强度（listener 协商等级集合）
        public const string ThinkingOff = "off";
        public const string ThinkingLow = "low";
        public const string ThinkingHigh = "high";
        public const string ThinkingMax = "max";

        // 权限等级：readonly 只允许只读工具，limited 自动执行低风险写入，takeover 无人值守执行写入。
        public const string PermissionReadonly = "readonly";
        public const string PermissionLimited = "limited";
        public const string PermissionTakeover = "takeover";
        /// <summary>
        /// The default equals PermissionLimited, so with the default level AutoApprovesWrite runs
        /// writes of risk 1 or less and asks for the rest.
        /// </summary>
        public const string DefaultPermission = "limited";

        public const int DefaultPort = 8765;

        /// <summary>
        /// 非游玩态可用的"本地写工具"（蓝图研究室），与游戏存档解耦；
        /// 不参与自动批准判定（无风险、无状态，Risk=LOCAL）。
        /// </summary>
        public static readonly string[] LocalWriteToolNames = new string[]
        {
            ToolBlueprintSave,
            ToolBlueprintGenerate,
            // 后台数据名片库（IIAPI.BlueprintFs）——删除已由确认门兜底
            ToolBlueprintFs
        };

        /// <summary>写工具集合（executor 拦截）。</summary>
        public static readonly string[] WriteToolNames = new string[]
        {
            ToolPlaceMarker,
            ToolOpenPanel,
            ToolSetResearch,
            ToolDropItem,
            ToolSetRecipe,
            ToolSetAssemblerBatch,
            ToolStorageSetFilter,
            ToolStorageSetLimit,
            ToolStorageMove,
            ToolStorageDeposit,
            ToolStorageWithdraw,
            ToolFeedInput,
            ToolTetherAdd,
            ToolTetherClear,
            ToolTodoAdd,
            ToolTodoRemove,
            ToolTakeOutput,
            ToolUndoLastWrite,
            ToolCopyBlueprint,
            ToolModsConfigSet,
            ToolModsAdapterCreate,
            ToolModsAdapterDelete,
            ToolUiClick
        };

        /// <summary>
        /// Linear ordinal scan, so matching is case-sensitive: "blueprint_save" matches but
        /// "Blueprint_Save" does not; null or empty returns false before the loop.
        /// </summary>
        public static bool IsLocalWriteTool(string toolName)
        {
            if (string.IsNullOrEmpty(toolName)) return false;
            for (int i = 0; i < LocalWriteToolNames.Length; i++)
            {
                if (string.Equals(LocalWriteToolNames[i], toolName, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>写类工具（存档内或本地研究室）——所有需要权限/确认审查的工具。</summary>
        public static bool IsAnyWriteTool(string toolName) => IsWriteTool(toolName) || IsLocalWriteTool(toolName);

        /// <summary>沙盒专属工具：沙盒开局（Cheat Mode）档点名创造物品、玩家传送。</summary>
        public static bool IsSandboxOnlyTool(string name)
        {
            // Only these two exact names count, and a null name fails both comparisons. Through
            // SandboxAllows, sandboxEnabled=false with "game_teleport" gives false, while any
            // other name, or any name with the sandbox enabled, gives true.
            return string.Equals(name, ToolSpawnItem, StringComparison.Ordinal)
                || string.Equals(name, ToolTeleport, StringComparison.Ordinal);
        }

        /// <summary>沙盒开关 + 工具的总判定；关闭时沙盒工具对模型不可见、执行端拒绝。</summary>
        public static bool SandboxAllows(string toolName, bool sandboxEnabled)
            => sandboxEnabled || !IsSandboxOnlyTool(toolName);

        /// <summary>
        /// 运行期追加的写工具判定钩子（由 Mod 端注入）；
        /// <see cref="IsWriteTool"/> 在内置白名单未命中时回落到它。
        /// </summary>
        public static System.Func<string, bool> ExtraWriteTool;

        /// <summary>
        /// A name counts as a write if it is in the built-in list or if the hook says so; null or
        /// empty is false and the hook is never called for it.
        /// </summary>
        public static bool IsWriteTool(string toolName)
        {
            if (string.IsNullOrEmpty(toolName)) return false;

            for (int i = 0; i < WriteToolNames.Length; i++)
            {
                if (string.Equals(WriteToolNames[i], toolName, StringComparison.Ordinal)) return true;
            }

            // The static field is read once into a local, so an assignment on another thread
            // between the null check and the call cannot leave a null delegate to invoke.
            var hook = ExtraWriteTool;
            return hook != null && hook(toolName);
        }

        /// <summary>
        /// 自动批准判定：风险 0 总是自动执行；takeover 自动执行全部写入；
        /// limited 只自动执行风险 ≤ 1 的写入；其余需弹框确认。
        /// </summary>
        public static bool AutoApprovesWrite(string permission, int risk)
        {
            // Risk 0 or below is approved under any permission, even readonly or an unknown
            // string. Examples: readonly with risk 1 gives false, limited with risk 1 gives true,
            // limited with risk 2 gives false, takeover with risk 5 gives true, and an
            // unrecognised permission with risk 1 gives false.
            if (risk <= 0) return true;                                                            // 风险 0 工具无需确认
            if (string.Equals(permission, PermissionTakeover, StringComparison.Ordinal)) return true;
            return string.Equals(permission, PermissionLimited, StringComparison.Ordinal) && risk <= 1;
        }

        /// <summary>是否为环回地址（仅这类监听地址允许明文连接）。</summary>
        public static bool IsLoopbackHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return false;
            string h = host.Trim().ToLowerInvariant();
            return h == "127.0.0.1" || h == "::1" || h == "localhost" || h.StartsWith("127.", StringComparison.Ordinal);
        }

        /// <summary>权限等级白名单校验（未知值一律拒绝，不静默回落）。</summary>
        public static bool IsValidPermissionLevel(string level)
        {
            // Exact, case-sensitive match against the three levels, so "Limited", null and "" all
            // return false.
            return string.Equals(level, PermissionReadonly, StringComparison.Ordinal)
                || string.Equals(level, PermissionLimited, StringComparison.Ordinal)
                || string.Equals(level, PermissionTakeover, StringComparison.Ordinal);
        }

        /// <summary>
        /// "provider" is always present, as an empty string when null; "baseUrl" and "apiKey" are
        /// omitted when null or empty, so an empty key is never sent.
        /// </summary>
        public static JsonValue BuildModelCatalogRequest(string provider, string baseUrl, string apiKey)
        {
            var payload = JsonValue.NewObject();
            payload.Set("provider", provider ?? string.Empty);
            if (!string.IsNullOrEmpty(baseUrl)) payload.Set("baseUrl", baseUrl);
            if (!string.IsNullOrEmpty(apiKey)) payload.Set("apiKey", apiKey);
            return payload;
        }

        /// <summary>
        /// The provider catalog request carries no parameters, so its payload is an empty object.
        /// </summary>
        public static JsonValue BuildProviderCatalogRequest()
        {
            return JsonValue.NewObject();
        }

        /// <summary>
        /// Same field rules as BuildModelCatalogRequest; the two payloads differ only in the
        /// message type the caller wraps them with.
        /// </summary>
        public static JsonValue BuildProviderTestRequest(string provider, string baseUrl, string apiKey)
        {
            var payload = JsonValue.NewObject();
            payload.Set("provider", provider ?? string.Empty);
            if (!string.IsNullOrEmpty(baseUrl)) payload.Set("baseUrl", baseUrl);
            if (!string.IsNullOrEmpty(apiKey)) payload.Set("apiKey", apiKey);
            return payload;
        }

        /// <summary>
        /// Fields are written in the order v, id, type, replyTo, payload. replyTo is left out when
        /// null or empty, and a null payload becomes an empty object, so "payload" is always
        /// present.
        /// </summary>
        public static JsonValue Envelope(string type, JsonValue payload, string id, string replyTo = null)
        {
            var obj = JsonValue.NewObject();
            obj.Set("v", Version);
            obj.Set("id", id);
            obj.Set("type", type);
            if (!string.IsNullOrEmpty(replyTo)) obj.Set("replyTo", replyTo);
            obj.Set("payload", payload ?? JsonValue.NewObject());
            return obj;
        }

        /// <summary>
        /// 已安装扩展的可见载荷数组（<c>[{id,guid,name,version,configCount}]</c>）。
        /// id 是 IIAPI 的稳定短名（模型写 ops 认它）；guid 留作精确路由。hello 与
        /// extensions.changed 共用同一形状。
        /// </summary>
        public static JsonValue BuildExtensions(ExtensionSummary[] extensions)
        {
            // A null extensions array still yields an empty JSON array rather than no value.
            var arr = JsonValue.NewArray();
            if (extensions != null)
            {
                foreach (var e in extensions)
                {
                    // Null entries are skipped, so the output can hold fewer items than the input.
                    if (e == null) continue;
                    var item = JsonValue.NewObject();
                    item.Set("id", e.Id ?? string.Empty);
                    item.Set("guid", e.Guid ?? string.Empty);
                    item.Set("name", e.Name ?? string.Empty);
                    item.Set("version", e.Version ?? string.Empty);
                    // The string fields above fall back to empty strings; the config count is
                    // written as given.
                    item.Set("configCount", e.ConfigCount);

                    // 扩展自注册工具（ModTool）——models 看这份清单来知道"这个 mod 暴露了什么工具"
                    if (e.Tools != null && e.Tools.Length > 0)
                    {
                        var toolArr = JsonValue.NewArray();
                        foreach (var t in e.Tools)
                        {
                            // A tool with no name is dropped; a missing label falls back to the
                            // name, so "label" is never empty when "name" is set.
                            if (t == null || string.IsNullOrEmpty(t.Name)) continue;
                            var ti = JsonValue.NewObject();
                            ti.Set("name", t.Name);
                            ti.Set("label", t.Label ?? t.Name);
                            ti.Set("description", t.Description ?? string.Empty);
                            ti.Set("risk", t.Risk);
                            // A timeout of zero or below is replaced by 8000 ms, so every listed
                            // tool carries a positive timeout.
                            ti.Set("timeoutMs", t.TimeoutMs > 0 ? t.TimeoutMs : 8000);
                            // parameters 是 JSON Schema（已是 protocol-level JsonValue）—— 直接透传
                            ti.Set("parameters", t.Parameters != null ? t.Parameters : JsonValue.NewObject());
                            toolArr.Add(ti);
                        }
                        // "tools" is added only when at least one named tool survives, so an
                        // extension whose tools are all null or unnamed carries no "tools" key.
                        if (toolArr.Count > 0) item.Set("tools", toolArr);
                    }

                    // The extension object is added whether or not it has tools.
                    arr.Add(item);
                }
            }
            return arr;
        }

        /// <summary>
        /// extensions.changed 的载荷：能力集 + 已安装扩展 + 每个扩展的工具列表。
        /// 扩展签到/注销、配置变更、工具注册/撤销时发，让 Link 刷新而不必重连。
        /// </summary>
        public static JsonValue BuildClientState(string[] capabilities, ExtensionSummary[] extensions)
        {
            // Unlike BuildHello, this payload always contains both "capabilities" and
            // "extensions", each possibly an empty array.
            var payload = JsonValue.NewObject();
            var caps = JsonValue.NewArray();
            if (capabilities != null)
            {
                foreach (var c in capabilities) caps.Add(c);
            }
            payload.Set("capabilities", caps);
            // The key here is the Extensions message-type constant, "extensions".
            payload.Set(Extensions, BuildExtensions(extensions));
            return payload;
        }

        /// <summary>
        /// hello 载荷。<paramref name="capabilities"/> 显式列出本次存档暴露的能力包（协议契约里"应在握手显式携带"的字段）；
        /// <paramref name="extensions"/> 是已安装扩展的可见载荷（默认空）；
        /// <paramref name="saveKey"/> 可为 null（未进入存档）。
        /// </summary>
        public static JsonValue BuildHello(
            string token,
            string modVersion,
            string gameVersion,
            string gameLanguage,
            string[] capabilities,
            string saveKey,
            ExtensionSummary[] extensions = null)
        {
            // Missing strings get placeholders: empty token, "0.0.0" mod version, and "unknown"
            // game version and language.
            var payload = JsonValue.NewObject();
            payload.Set("token", token ?? string.Empty);
            payload.Set("modVersion", modVersion ?? "0.0.0");
            payload.Set("gameVersion", gameVersion ?? "unknown");
            payload.Set("gameLanguage", gameLanguage ?? "unknown");
            var caps = JsonValue.NewArray();
            if (capabilities != null)
            {
                foreach (var c in capabilities) caps.Add(c);
            }
            payload.Set("capabilities", caps);
            // The extensions key is left out entirely when there are none, whereas
            // BuildClientState always writes it.
            if (extensions != null && extensions.Length > 0)
            {
                payload.Set(Extensions, BuildExtensions(extensions));
            }
            // saveKey is always written, as an explicit JSON null when no save is loaded, so the
            // field is present either way.
            payload.Set("saveKey", saveKey == null ? JsonValue.Null : JsonValue.Of(saveKey));
            return payload;
        }

        /// <summary>
        /// "text" is always present, empty if null; conversationId, requiredTool and mode are left
        /// out when empty, with mode set to PromptModeSteer for a steering prompt.
        /// </summary>
        public static JsonValue BuildPrompt(string text, string conversationId, string requiredTool = null, string mode = null)
        {
            var payload = JsonValue.NewObject();
            payload.Set("text", text ?? string.Empty);
            if (!string.IsNullOrEmpty(conversationId)) payload.Set("conversationId", conversationId);
            if (!string.IsNullOrEmpty(requiredTool)) payload.Set("requiredTool", requiredTool);
            if (!string.IsNullOrEmpty(mode)) payload.Set("mode", mode);
            return payload;
        }

        /// <summary>抢占回合：Mod 把正文行内注入进当前回合（PromptModeSteer = "steer"）。</summary>
        public const string PromptModeSteer = "steer";

        /// <summary>
        /// With no conversation id the abort payload is an empty object.
        /// </summary>
        public static JsonValue BuildAbort(string conversationId = null)
        {
            var payload = JsonValue.NewObject();
            if (!string.IsNullOrEmpty(conversationId)) payload.Set("conversationId", conversationId);
            return payload;
        }

        /// <summary>
        /// Every field is optional and written only when supplied, so the payload carries just the
        /// settings the caller wants to send.
        /// </summary>
        public static JsonValue BuildConfigSet(
            string provider,
            string model,
            string apiKey,
            string baseUrl,
            string thinkingLevel = null,
            JsonValue providerConfig = null,
            JsonValue removeProviders = null,
            string activeProvider = null,
            string activeModel = null,
            string permissionLevel = null,
            bool clearBaseUrl = false,
            System.Collections.Generic.IList<string> disabledTools = null)
        {
            var payload = JsonValue.NewObject();
            if (!string.IsNullOrEmpty(provider)) payload.Set("provider", provider);
            if (!string.IsNullOrEmpty(model)) payload.Set("model", model);
            if (!string.IsNullOrEmpty(apiKey)) payload.Set("apiKey", apiKey);
            // baseUrl has three outcomes: a non-empty value is sent, an empty value with
            // clearBaseUrl sends an explicit JSON null, and an empty value without the flag leaves
            // the key out.
            if (!string.IsNullOrEmpty(baseUrl)) payload.Set("baseUrl", baseUrl);
            else if (clearBaseUrl) payload.Set("baseUrl", JsonValue.Null);
            // nameof yields "thinkingLevel", so renaming this parameter would also rename the wire
            // key.
            if (!string.IsNullOrEmpty(thinkingLevel)) payload.Set(nameof(thinkingLevel), thinkingLevel);
            // Both JSON values are passed through unchanged when they are neither C# null nor JSON
            // null.
            if (providerConfig != null && !providerConfig.IsNull) payload.Set("providerConfig", providerConfig);
            if (removeProviders != null && !removeProviders.IsNull) payload.Set("removeProviders", removeProviders);
            if (!string.IsNullOrEmpty(activeProvider)) payload.Set("activeProvider", activeProvider);
            if (!string.IsNullOrEmpty(activeModel)) payload.Set("activeModel", activeModel);
            if (!string.IsNullOrEmpty(permissionLevel)) payload.Set("permissionLevel", permissionLevel);
            // A null list leaves the key out, while an empty list sends [], so callers can
            // distinguish "no change" from "none disabled".
            if (disabledTools != null) payload.Set("disabledTools", BuildStringArray(disabledTools));
            return payload;
        }

        /// <summary>
        /// Null and empty names are dropped, so ["a", "", null, "b"] becomes ["a","b"]; a null list
        /// gives [].
        /// </summary>
        static JsonValue BuildStringArray(System.Collections.Generic.IList<string> values)
        {
            var arr = JsonValue.NewArray();
            if (values != null)
            {
                for (int i = 0; i < values.Count; i++)
                {
                    var value = values[i];
                    if (!string.IsNullOrEmpty(value)) arr.Add(value);
                }
            }
            return arr;
        }

        /// <summary>
        /// 会话级工具选择（tools.set）：回传被禁用的工具名列表（空名跳过）。
        /// </summary>
        public static JsonValue BuildToolsSet(System.Collections.Generic.IList<string> disabled)
        {
            var payload = JsonValue.NewObject();
            // nameof yields the key "disabled", and the array is always present, empty when the
            // list is null.
            payload.Set(nameof(disabled), BuildStringArray(disabled));
            return payload;
        }

        /// <summary>
        /// The index request has no parameters, so its payload is an empty object.
        /// </summary>
        public static JsonValue BuildConversationsIndex()
        {
            return JsonValue.NewObject();
        }

        /// <summary>
        /// A null or empty format falls back to "md", so "format" is always present; saveKey and
        /// conversationId are optional.
        /// </summary>
        public static JsonValue BuildConversationsExport(string saveKey, string conversationId, string format = "md")
        {
            var payload = JsonValue.NewObject();
            if (!string.IsNullOrEmpty(saveKey)) payload.Set("saveKey", saveKey);
            if (!string.IsNullOrEmpty(conversationId)) payload.Set("conversationId", conversationId);
            payload.Set("format", string.IsNullOrEmpty(format) ? "md" : format);
            return payload;
        }

        /// <summary>
        /// As in BuildHello, saveKey is written as explicit JSON null when absent, never omitted.
        /// </summary>
        public static JsonValue BuildSaveBind(
            string saveKey,
            string saveName,
            JsonValue blueprintTiers = null,
            bool? sandbox = null)
        {
            var payload = JsonValue.NewObject();
            payload.Set("saveKey", saveKey == null ? JsonValue.Null : JsonValue.Of(saveKey));
            if (!string.IsNullOrEmpty(saveName)) payload.Set("saveName", saveName);
            if (blueprintTiers != null && !blueprintTiers.IsNull) payload.Set("blueprintTiers", blueprintTiers);
            // sandbox is written only when it has a value, so false is sent explicitly while null
            // leaves the key out.
            if (sandbox.HasValue) payload.Set("sandbox", sandbox.Value);
            return payload;
        }

        /// <summary>
        /// "text" is always present; a timestamp of zero or below is left out, so 0 means none.
        /// </summary>
        public static JsonValue BuildHistoryDelete(string saveKey, string text, long timestampMs, string conversationId = null)
        {
            var payload = JsonValue.NewObject();
            if (!string.IsNullOrEmpty(saveKey)) payload.Set("saveKey", saveKey);
            if (!string.IsNullOrEmpty(conversationId)) payload.Set("conversationId", conversationId);
            payload.Set("text", text ?? string.Empty);
            if (timestampMs > 0) payload.Set("timestamp", timestampMs);
            return payload;
        }

        /// <summary>
        /// Each identifier is included only when non-empty, so with none supplied the payload is an
        /// empty object.
        /// </summary>
        public static JsonValue BuildHistoryUndoCompaction(string saveKey, string compactionId, string conversationId = null)
        {
            var payload = JsonValue.NewObject();
            if (!string.IsNullOrEmpty(saveKey)) payload.Set("saveKey", saveKey);
            if (!string.IsNullOrEmpty(conversationId)) payload.Set("conversationId", conversationId);
            if (!string.IsNullOrEmpty(compactionId)) payload.Set("compactionId", compactionId);
            return payload;
        }

        /// <summary>
        /// 65536 bytes is 64 KiB, measured on the UTF-8 encoding of the serialised args.
        /// </summary>
        public const int ToolDebugArgsMaxBytes = 65536;

        /// <summary>
        /// Null args become an empty object and are then serialised and measured in UTF-8 bytes,
        /// where one CJK character costs three bytes. Above the limit it throws ArgumentException
        /// before any payload is built, so the caller must catch it.
        /// </summary>
        public static JsonValue BuildToolDebug(string name, JsonValue args)
        {
            var actual = args ?? JsonValue.NewObject();
            int bytes = System.Text.Encoding.UTF8.GetByteCount(actual.ToJson());
            if (bytes > ToolDebugArgsMaxBytes)
            {
                throw new ArgumentException($"tool_debug args 超过 {ToolDebugArgsMaxBytes} 字节：{bytes}");
            }
            var payload = JsonValue.NewObject();
            payload.Set("name", name ?? string.Empty);
            payload.Set("args", actual);
            return payload;
        }

        /// <summary>
        /// Creating a conversation takes no parameters, so the payload is an empty object.
        /// </summary>
        public static JsonValue BuildConversationCreate()
        {
            return JsonValue.NewObject();
        }

        /// <summary>
        /// Both fields are optional and skipped when empty.
        /// </summary>
        public static JsonValue BuildConversationTarget(string conversationId, string saveKey = null)
        {
            var payload = JsonValue.NewObject();
            if (!string.IsNullOrEmpty(conversationId)) payload.Set("conversationId", conversationId);
            if (!string.IsNullOrEmpty(saveKey)) payload.Set("saveKey", saveKey);
            return payload;
        }

        /// <summary>
        /// An empty title is left out rather than sent as an empty string.
        /// </summary>
        public static JsonValue BuildConversationUpdated(string conversationId, string title)
        {
            var payload = JsonValue.NewObject();
            if (!string.IsNullOrEmpty(conversationId)) payload.Set("conversationId", conversationId);
            if (!string.IsNullOrEmpty(title)) payload.Set("title", title);
            return payload;
        }

        /// <summary>
        /// Unlike BuildConversationUpdated, "title" is always present here, as an empty string when
        /// null.
        /// </summary>
        public static JsonValue BuildConversationRename(string conversationId, string title, string saveKey = null)
        {
            var payload = JsonValue.NewObject();
            if (!string.IsNullOrEmpty(conversationId)) payload.Set("conversationId", conversationId);
            payload.Set("title", title ?? string.Empty);
            if (!string.IsNullOrEmpty(saveKey)) payload.Set("saveKey", saveKey);
            return payload;
        }

        /// <summary>
        /// "pinned" is always written, so false is sent explicitly to unpin.
        /// </summary>
        public static JsonValue BuildConversationPin(string conversationId, bool pinned, string saveKey = null)
        {
            var payload = JsonValue.NewObject();
            if (!string.IsNullOrEmpty(conversationId)) payload.Set("conversationId", conversationId);
            payload.Set("pinned", pinned);
            if (!string.IsNullOrEmpty(saveKey)) payload.Set("saveKey", saveKey);
            return payload;
        }

        /// <summary>
        /// reply.time：回复完成后附带的游戏时间。
        /// </summary>
        public static JsonValue BuildReplyTime(string prompt, string reply, string gameTime,
            string conversationId = null, long gameTick = 0)
        {
            // prompt, reply and gameTime are always present, empty if null; gameTick is left out
            // when zero or below.
            var payload = JsonValue.NewObject();
            if (!string.IsNullOrEmpty(conversationId)) payload.Set("conversationId", conversationId);
            payload.Set("prompt", prompt ?? string.Empty);
            payload.Set("reply", reply ?? string.Empty);
            payload.Set("gameTime", gameTime ?? string.Empty);
            if (gameTick > 0) payload.Set("gameTick", gameTick);
            return payload;
        }

        /// <summary>
        /// context.compacted.time：压缩落盘后的游戏时间。
        /// </summary>
        public static JsonValue BuildContextCompactedTime(string compactionId, string conversationId,
            string gameTime, long gameTick = 0, long timestamp = 0)
        {
            // gameTick and timestamp are left out when zero or below; gameTime is always present.
            var payload = JsonValue.NewObject();
            if (!string.IsNullOrEmpty(compactionId)) payload.Set("compactionId", compactionId);
            if (!string.IsNullOrEmpty(conversationId)) payload.Set("conversationId", conversationId);
            payload.Set("gameTime", gameTime ?? string.Empty);
            if (gameTick > 0) payload.Set("gameTick", gameTick);
            if (timestamp > 0) payload.Set("timestamp", timestamp);
            return payload;
        }

        /// <summary>
        /// "data" becomes JSON null when missing, and "meta" becomes an empty object.
        /// </summary>
        public static JsonValue BuildToolResult(string callId, bool ok, JsonValue data, string errorCode, string errorMessage, JsonValue meta, JsonValue image = null)
        {
            var payload = JsonValue.NewObject();
            if (!string.IsNullOrEmpty(callId)) payload.Set("callId", callId);
            payload.Set("ok", ok);
            payload.Set("data", data ?? JsonValue.Null);
            // On success "error" is an explicit JSON null. On failure it is an object whose code
            // falls back to CodeToolUnavailable when none is given; an image is attached only on
            // success.
            if (ok)
            {
                payload.Set("error", JsonValue.Null);
            }
            else
            {
                var errorObj = JsonValue.NewObject();
                errorObj.Set("code", string.IsNullOrEmpty(errorCode) ? CodeToolUnavailable : errorCode);
                errorObj.Set("message", errorMessage ?? string.Empty);
                payload.Set("error", errorObj);
            }
            // 图片附件是 ok 结果的可选字段（游戏 GPU 截图回传模型）；老 Link 忽略未知字段
            if (ok && image != null && !image.IsNull) payload.Set("image", image);
            payload.Set("meta", meta ?? JsonValue.NewObject());
            return payload;
        }

        /// <summary>
        /// The time goes under the short key "t"; NowMs supplies a matching value.
        /// </summary>
        public static JsonValue BuildPing(long timestampMs)
        {
            var payload = JsonValue.NewObject();
            payload.Set("t", timestampMs);
            return payload;
        }

        /// <summary>
        /// Milliseconds since the Unix epoch, in UTC.
        /// </summary>
        public static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
    /// <summary>
    /// Read-only view of a tool_activity payload; the setters are private, so values come only from
    /// Parse.
    /// </summary>
    public sealed class ToolActivityInfo
    {
        public string CallId { get; private set; }
        public string ConversationId { get; private set; }
        public string Phase { get; private set; }
        public string Name { get; private set; }
        public string Args { get; private set; }
        public bool Ok { get; private set; }
        public string Summary { get; private set; }
        public string Detail { get; private set; }

        public static ToolActivityInfo Parse(JsonValue payload)
        {
            var info = new ToolActivityInfo();
            // A null or JSON-null payload returns an object with every field at its C# default, so
            // Phase is null and Name is null here, not "end" or "".
            if (payload == null || payload.IsNull) return info;
            info.CallId = payload["callId"].AsString(null);
            info.ConversationId = payload["conversationId"].AsString(null);
            // For a present payload, each argument to AsString is the fallback for that field: a
            // missing phase reads as "end" and a missing name as "".
            info.Phase = payload["phase"].AsString("end");
            info.Name = payload["name"].AsString(string.Empty);
            info.Args = payload["args"].AsString(null);
            info.Ok = payload["ok"].AsBool(false);
            info.Summary = payload["summary"].AsString(null);
            info.Detail = payload["detail"].AsString(null);
            return info;
        }
    }
    /// <summary>
    /// Read-only view of a tool_debug_result payload, filled only through Parse.
    /// </summary>
    public sealed class ToolDebugResultInfo
    {
        public bool Ok { get; private set; }
        public string Tool { get; private set; }
        public string Source { get; private set; }
        public long DurationMs { get; private set; }
        public string Content { get; private set; }
        public JsonValue Details { get; private set; }
        public bool Truncated { get; private set; }
        public string ErrorCode { get; private set; }
        public string ErrorMessage { get; private set; }
        public string ImageMimeType { get; private set; }
        public int ImageWidth { get; private set; }
        public int ImageHeight { get; private set; }
        public long ImageBytes { get; private set; }

        /// <summary>
        /// Renders Details for display: C# null or JSON null becomes the text "null", a JSON string
        /// is returned without quotes, and anything else is serialised, so {"a":1} comes back as
        /// its JSON text.
        /// </summary>
        public string DetailsText()
        {
            if (Details == null || Details.IsNull) return "null";
            if (!Details.IsString) return Details.ToJson();
            return Details.AsString(null);
        }

        public static ToolDebugResultInfo Parse(JsonValue payload)
        {
            var info = new ToolDebugResultInfo();
            // As in ToolActivityInfo, a null payload leaves every field at its default, so Source
            // is null rather than "unknown".
            if (payload == null || payload.IsNull) return info;
            info.Ok = payload["ok"].AsBool(false);
            info.Tool = payload["tool"].AsString(string.Empty);
            info.Source = payload["source"].AsString("unknown");
            info.DurationMs = payload["durationMs"].AsLong(0);
            info.Content = payload["content"].AsString(string.Empty);
            // Details is kept as the raw JsonValue; DetailsText renders it later.
            info.Details = payload["details"];
            info.Truncated = payload["truncated"].AsBool(false);
            var error = payload["error"];
            // Error fields are read only when "error" is an object; otherwise both stay null.
            if (error != null && error.IsObject)
            {
                info.ErrorCode = error["code"].AsString(null);
                info.ErrorMessage = error["message"].AsString(null);
            }
            var image = payload["image"];
            // Image metadata is read only when "image" is an object; otherwise the sizes stay 0
            // and the MIME type null.
            if (image != null && image.IsObject)
            {
                info.ImageMimeType = image["mimeType"].AsString(null);
                info.ImageWidth = image["width"].AsInt(0);
                info.ImageHeight = image["height"].AsInt(0);
                info.ImageBytes = image["bytes"].AsLong(0);
            }
            return info;
        }
    }
}
