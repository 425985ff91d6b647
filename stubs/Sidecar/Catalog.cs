// Stand-in for the sidecar program (not in this repository): does the sidecar's work without a language model.
// The tool catalog (from hello capabilities and extension tools), the built-in provider list, and
// the one HTTP probe (GET <baseUrl>/models) used by provider.test and model.catalog.
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace Sidecar;

static class Catalog
{
    public const string KbSearch = "kb_search";

    // capability → 工具 "name|label|risk"（PROTOCOL.md §A7）。risk ≥ 1 的正是插件 Protocol.WriteToolNames
    // 里的写工具与两个沙盒工具；risk 1 = 低风险（标记/面板/方位/撤销/点击），2 = 改存档。
    static readonly (string Cap, string Tools)[] Table =
    {
        ("game.read.v1", "game_get_overview|总览|0,game_get_player|玩家|0,game_get_planet|行星|0,game_get_planets|行星列表|0,game_get_power|电力|0,game_get_research|研究|0,game_get_production|生产|0,game_get_logistics|物流|0,game_export_prototypes|导出原型|0,game_export_text|导出文本|0"),
        ("game.entity.v1", "game_get_entity|建筑详情|0,game_get_entities|建筑列表|0,game_trace_line|追踪产线|0"),
        ("game.progress.v1", "game_get_progress|进度|0"),
        ("game.view.v1", "game_capture_view|截图|0,game_render_layout|布局图|0"),
        ("game.analyze.v1", "game_analyze_area|区域分析|0"),
        ("ui.ask.v1", "ask_user|提问|0"),
        ("game.write.v1", "game_place_marker|放置标记|1,game_open_panel|打开面板|1,game_set_research|设置研究|2,game_set_recipe|设置配方|2,game_set_assembler_batch|批量设配方|2,game_undo_last_write|撤销|1"),
        ("game.drop.v1", "game_drop_item|丢弃物品|2"),
        ("game.build.v1", "game_copy_blueprint|复制蓝图|2"),
        ("game.storage.v1", "game_storage_set_filter|存储过滤|2,game_storage_set_limit|存储上限|2,game_storage_move|搬运物品|2,game_storage_deposit|存入|2,game_storage_withdraw|取出|2,game_feed_input|投料|2,game_take_output|取产物|2"),
        ("game.tether.v1", "game_tether_add|方位指示|1,game_tether_clear|清除指示|1,game_tether_list|指示列表|0"),
        ("game.todo.v1", "game_todo_templates|目标模板|0,game_todo_list|目标列表|0,game_todo_add|添加目标|2,game_todo_remove|移除目标|2"),
        ("game.todo.write.v1", "game_todo_write|待办|0"),
        ("game.sandbox.v1", "game_spawn_item|生成物品|2,game_teleport|传送|2"),
        ("mod.bridge.v1", "mods_list|模组列表|0,mods_config_list|模组配置|0,mods_config_get|读模组配置|0,mods_config_set|改模组配置|2,mods_api_list|模组接口|0,mods_adapter_create|新建适配|2,mods_adapter_delete|删除适配|2"),
        ("ui.tree.v1", "ui_snapshot|界面快照|0,ui_click|点击界面|1"),
    };

    /// <summary>目录条目 {name,label,description,group,risk,source,sourceName,enabled}；"_" 开头的键只在本进程用。</summary>
    public static List<JsonObject> Build(JsonArray capabilities, JsonArray extensions, ICollection<string> disabled)
    {
        var caps = new HashSet<string>((capabilities ?? new JsonArray()).Select(n => n?.ToString()));
        var list = new List<JsonObject>();
        void Add(string name, string label, string desc, string group, long risk, string source, string sourceName, JsonObject extra = null)
        {
            if (string.IsNullOrEmpty(name) || list.Any(e => e.Str("name") == name)) return;
            var e = new JsonObject
            {
                ["name"] = name, ["label"] = label, ["description"] = desc, ["group"] = group, ["risk"] = risk,
                ["source"] = source, ["sourceName"] = sourceName, ["enabled"] = !disabled.Contains(name)
            };
            foreach (var kv in extra ?? new JsonObject()) e[kv.Key] = kv.Value?.DeepClone();
            list.Add(e);
        }
        foreach (var (cap, tools) in Table)
        {
            if (!caps.Contains(cap)) continue;
            foreach (string t in tools.Split(','))
            {
                string[] f = t.Split('|');
                long risk = long.Parse(f[2]);
                string group = f[0] == "ask_user" ? "other" : risk > 0 ? "game.write" : "game.read";
                Add(f[0], f[1], "游戏工具 · " + f[1] + "（" + cap + "）", group, risk, "builtin", "game");
            }
        }
        foreach (var ext in (extensions ?? new JsonArray()).OfType<JsonObject>())
        {
            foreach (var t in (ext.Arr("tools") ?? new JsonArray()).OfType<JsonObject>())
            {
                string name = t.Str("name");
                Add(name, t.Str("label", name), t.Str("description", ""), "other", t.Long("risk"), "mod", ext.Str("name", ext.Str("id")),
                    new JsonObject { ["_modGuid"] = ext.Str("guid"), ["_timeoutMs"] = t.Long("timeoutMs") });
            }
        }
        Add(KbSearch, "知识库搜索", "在游戏导出的原型与文本里搜索：{\"query\":\"…\",\"limit\":5}", "kb", 0, "builtin", "sidecar");
        return list;
    }

    /// <summary>发往插件的目录：去掉 "_" 开头的内部键。</summary>
    public static JsonArray Wire(IEnumerable<JsonObject> catalog) => new JsonArray(catalog.Select(e =>
    {
        var o = new JsonObject();
        foreach (var kv in e) if (!kv.Key.StartsWith("_")) o[kv.Key] = kv.Value?.DeepClone();
        return (JsonNode)o;
    }).ToArray());

    // ---- providers ----

    const string Providers = "deepseek=DeepSeek,cerebras=Cerebras,together=Together AI,openai=OpenAI,google=Google,nvidia=NVIDIA,anthropic=Anthropic,fireworks=Fireworks,google-vertex=Google Vertex,moonshotai=Moonshot AI,moonshotai-cn=Moonshot AI (CN),zai=Z.ai,zai-coding-cn=Z.ai Coding (CN),amazon-bedrock=Amazon Bedrock,github-copilot=GitHub Copilot,openrouter=OpenRouter,minimax=MiniMax,minimax-cn=MiniMax (CN),xai=xAI,groq=Groq,qwen=Qwen,qwen-token-plan=Qwen Token Plan,mistral=Mistral,vercel-ai-gateway=Vercel AI Gateway,openai-codex=OpenAI Codex,azure-openai-responses=Azure OpenAI Responses,huggingface=Hugging Face";

    static readonly Dictionary<string, string> Names = Providers.Split(',').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);

    public static bool IsBuiltinProvider(string id) => id != null && Names.ContainsKey(id);

    public static string ProviderName(string id) => id != null && Names.TryGetValue(id, out var n) ? n : id;

    public static JsonArray ProviderList() => new JsonArray(Names.Select(kv => (JsonNode)new JsonObject { ["id"] = kv.Key, ["name"] = kv.Value }).ToArray());

    /// <summary>拉取失败时的小型内置模型表。</summary>
    public static JsonArray FallbackModels(string provider, JsonArray stored) =>
        provider == "deepseek" ? Store.Models("deepseek-v4-flash", "deepseek-v4-pro") : (JsonArray)(stored?.DeepClone() ?? new JsonArray());

    /// <summary>
    /// GET baseUrl/models（Bearer key）。只访问配置给出的地址：不走代理、不跟随重定向；
    /// 没有 baseUrl 时不发请求。返回 {ok,status,latencyMs,message,body}。
    /// </summary>
    public static async Task<JsonObject> Probe(string baseUrl, string key)
    {
        if (string.IsNullOrWhiteSpace(baseUrl)) return new JsonObject { ["ok"] = false, ["status"] = 0, ["latencyMs"] = 0, ["message"] = "未配置 baseUrl（替身 sidecar 不使用内置地址）" };
        if (!Uri.TryCreate(baseUrl.Trim().TrimEnd('/') + "/models", UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
            return new JsonObject { ["ok"] = false, ["status"] = 0, ["latencyMs"] = 0, ["message"] = "baseUrl 不是 http(s) 地址：" + baseUrl };
        var sw = Stopwatch.StartNew();
        try
        {
            using var http = new HttpClient(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };
            using var req = new HttpRequestMessage(HttpMethod.Get, uri);
            if (!string.IsNullOrEmpty(key)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
            using var resp = await http.SendAsync(req);
            string body = await resp.Content.ReadAsStringAsync();
            int status = (int)resp.StatusCode;
            bool ok = status >= 200 && status < 300;
            string msg = ok ? "HTTP " + status : status == 401 || status == 403 ? "密钥无效（HTTP " + status + "）" : "HTTP " + status + " " + J.Clip(body, 200);
            return new JsonObject { ["ok"] = ok, ["status"] = status, ["latencyMs"] = sw.ElapsedMilliseconds, ["message"] = msg, ["body"] = body };
        }
        catch (Exception e)
        {
            return new JsonObject { ["ok"] = false, ["status"] = 0, ["latencyMs"] = sw.ElapsedMilliseconds, ["message"] = "请求失败：" + e.Message };
        }
    }

    /// <summary>从 /models 响应里取模型 id（{data:[{id}]}、{models:[…]} 或数组）。</summary>
    public static JsonArray ParseModels(string body)
    {
        JsonNode root;
        try { root = JsonNode.Parse(body); } catch { return new JsonArray(); }
        var arr = root as JsonArray ?? root.Arr("data") ?? root.Arr("models") ?? new JsonArray();
        var ids = arr.Select(m => m is JsonObject ? m.Str("id") ?? m.Str("name") : m is JsonValue ? m.ToString() : null).Where(s => !string.IsNullOrEmpty(s)).Distinct();
        return Store.Models(ids.ToArray());
    }
}
