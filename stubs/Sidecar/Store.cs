// Stand-in for the sidecar program (not in this repository): does the sidecar's work without a language model.
// State kept as JSON files in the data dir: config.json (providers with their keys, active provider
// and model, thinking and permission levels, disabled tools, compactAfter), extensions.json, and
// saves/<saveKey>.json (one save's conversations with their history). Callers hold Gate.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sidecar;

sealed class Store
{
    public readonly object Gate = new();
    public JsonObject Config;
    public readonly string DataDir;
    readonly Dictionary<string, JsonObject> _saves = new();
    public static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly string[] ThinkingLevels = { "off", "minimal", "low", "medium", "high", "xhigh", "max" };
    static readonly string[] PermissionLevels = { "readonly", "limited", "takeover" };

    public Store(string dir)
    {
        DataDir = dir;
        Config = Load(Path.Combine(dir, "config.json")) ?? new JsonObject
        {
            ["activeProvider"] = "deepseek", ["activeModel"] = "deepseek-v4-flash", ["thinkingLevel"] = "high", ["permissionLevel"] = "limited",
            ["disabledTools"] = new JsonArray(), ["providers"] = new JsonObject { ["deepseek"] = new JsonObject { ["models"] = Models("deepseek-v4-flash") } }
        };
        if (Config.Obj("providers") == null) Config["providers"] = new JsonObject();
    }

    static JsonObject Load(string path)
    {
        try { return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null; } catch { return null; }
    }

    public static void WriteAtomic(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path + ".tmp", text);
        File.Move(path + ".tmp", path, true);
    }

    public void Write(string name, JsonNode node) => WriteAtomic(Path.Combine(DataDir, name), node.ToJsonString(Json));

    public static JsonArray Models(params string[] ids) => new(ids.Select(id => (JsonNode)new JsonObject { ["id"] = id, ["name"] = id }).ToArray());

    // ================= config =================

    JsonObject Providers => Config.Obj("providers");

    public List<string> Disabled => (Config.Arr("disabledTools") ?? new()).Select(n => n?.ToString()).Where(s => !string.IsNullOrEmpty(s)).ToList();

    /// <summary>压缩阈值：config.json 的 compactAfter（config.set 可改），否则命令行的 --compact-after。</summary>
    public int CompactAfter(int fallback) => Config.Long("compactAfter") >= 4 ? (int)Config.Long("compactAfter") : fallback;

    public bool Ready => !string.IsNullOrEmpty(Providers.Obj(Config.Str("activeProvider") ?? "").Str("apiKey"));

    /// <summary>config.state：密钥从不回传，只给 hasKey。</summary>
    public JsonObject ConfigState(string message = null)
    {
        string ap = Config.Str("activeProvider"), am = Config.Str("activeModel");
        var list = new JsonArray(Providers.Select(kv => (JsonNode)new JsonObject
        {
            ["id"] = kv.Key, ["name"] = Catalog.ProviderName(kv.Key), ["baseUrl"] = kv.Value.Str("baseUrl"),
            ["hasKey"] = !string.IsNullOrEmpty(kv.Value.Str("apiKey")), ["isActive"] = kv.Key == ap, ["models"] = kv.Value["models"]?.DeepClone()
        }).ToArray());
        return new JsonObject
        {
            ["state"] = Ready ? "ready" : "missing_key", ["message"] = message, ["active"] = new JsonObject { ["provider"] = ap, ["model"] = am },
            ["provider"] = ap, ["model"] = am, ["thinkingLevel"] = Config.Str("thinkingLevel"), ["permissionLevel"] = Config.Str("permissionLevel"),
            ["disabledTools"] = J.Strings(Disabled), ["providers"] = list
        };
    }

    /// <summary>应用 config.set；全部校验通过才落盘，否则返回错误说明、配置不变。</summary>
    public string ApplyConfig(JsonObject p)
    {
        var next = (JsonObject)Config.DeepClone();
        var provs = next.Obj("providers");
        foreach (var (key, allowed) in new[] { ("thinkingLevel", ThinkingLevels), ("permissionLevel", PermissionLevels) })
        {
            string v = p.Str(key);
            if (v != null && !allowed.Contains(v)) return key + " 非法：" + v;
            if (v != null) next[key] = v;
        }
        foreach (var n in p.Arr("removeProviders") ?? new()) provs.Remove(n?.ToString() ?? "");
        foreach (var kv in p.Obj("providerConfig") ?? new())
        {
            var entry = provs.Obj(kv.Key)?.DeepClone() as JsonObject ?? new JsonObject();
            var cfg = kv.Value as JsonObject ?? new();
            if (!string.IsNullOrWhiteSpace(cfg.Str("apiKey"))) entry["apiKey"] = cfg.Str("apiKey").Trim();   // 空 key = 保留已存的
            if (cfg.ContainsKey("baseUrl"))
            {
                string url = cfg.Str("baseUrl")?.Trim();
                if (string.IsNullOrEmpty(url)) entry.Remove("baseUrl");
                else if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || (u.Scheme != "http" && u.Scheme != "https")) return "baseUrl 不是 http(s) 地址：" + url;
                else entry["baseUrl"] = url;
            }
            if (cfg.Arr("models") is JsonArray given)
                entry["models"] = Models(given.Select(m => m is JsonObject ? m.Str("id") : m?.ToString()).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToArray());
            if ((entry.Arr("models")?.Count ?? 0) == 0) return "供应商 " + kv.Key + " 至少需要一个模型";
            if (!Catalog.IsBuiltinProvider(kv.Key) && entry.Str("baseUrl") == null) return "自定义供应商 " + kv.Key + " 需要 baseUrl";
            provs[kv.Key] = entry;
        }
        if (p["compactAfter"] != null)
        {
            // 替身自己的键（测试用）：历史超过这么多条就压缩。
            if (p.Long("compactAfter") < 4) return "compactAfter 至少为 4";
            next["compactAfter"] = p.Long("compactAfter");
        }
        if (provs.Count == 0) return "至少保留一个供应商";
        string ap = p.Str("activeProvider");
        if (ap != null && provs.Obj(ap) == null) return "未知的供应商：" + ap;
        if (ap != null) next["activeProvider"] = ap;
        if (p.Str("activeModel") != null) next["activeModel"] = p.Str("activeModel");
        if (provs.Obj(next.Str("activeProvider") ?? "") == null) next["activeProvider"] = provs.First().Key;
        var models = provs.Obj(next.Str("activeProvider")).Arr("models") ?? new();
        if (!models.Any(m => m.Str("id") == next.Str("activeModel"))) next["activeModel"] = models.FirstOrDefault().Str("id");
        Config = next;
        Write("config.json", Config);
        return null;
    }

    // ================= saves and conversations =================

    static string FileKey(string saveKey) => saveKey == null ? "_" : new string(saveKey.Select(c => char.IsAsciiLetterOrDigit(c) || c == '-' ? c : '_').ToArray());

    /// <summary>一个存档的对话簿（saveKey null = 主菜单 / 未绑定，文件 saves/_.json）；至少有一个对话。</summary>
    public JsonObject Save(string saveKey, out bool existed)
    {
        string fk = FileKey(saveKey);
        existed = true;
        if (!_saves.TryGetValue(fk, out var save))
        {
            save = Load(Path.Combine(DataDir, "saves", fk + ".json"));
            existed = save != null;
            _saves[fk] = save ??= new JsonObject { ["saveKey"] = saveKey, ["saveName"] = saveKey, ["lastSeen"] = J.Now(), ["conversations"] = new JsonArray() };
        }
        Active(save);
        return save;
    }

    public JsonObject Save(string saveKey) => Save(saveKey, out _);

    public void Persist(JsonObject save) => Write(Path.Combine("saves", FileKey(save.Str("saveKey")) + ".json"), save);

    /// <summary>所有绑定过的存档（不含未绑定的 "_"），最近的在前。</summary>
    public List<JsonObject> AllSaves()
    {
        string dir = Path.Combine(DataDir, "saves");
        foreach (string f in Directory.Exists(dir) ? Directory.GetFiles(dir, "*.json") : Array.Empty<string>())
            if (Path.GetFileNameWithoutExtension(f) != "_" && Load(f).Str("saveKey") is string key) Save(key);
        return _saves.Where(kv => kv.Key != "_").Select(kv => kv.Value).OrderByDescending(s => s.Long("lastSeen")).ToList();
    }

    public static JsonArray Convs(JsonObject save) => save.Arr("conversations");

    public static JsonObject Conv(JsonObject save, string id) => Convs(save).OfType<JsonObject>().FirstOrDefault(c => id != null && c.Str("id") == id);

    public static JsonObject NewConv(JsonObject save)
    {
        var conv = new JsonObject
        {
            ["id"] = J.Id("c"), ["title"] = "新对话", ["autoTitle"] = true, ["createdAt"] = J.Now(), ["updatedAt"] = J.Now(),
            ["pinned"] = false, ["lastReplyTick"] = 0, ["history"] = new JsonArray(), ["compactions"] = new JsonObject()
        };
        Convs(save).Add(conv);
        save["activeConversationId"] = conv.Str("id");
        return conv;
    }

    public static JsonObject Active(JsonObject save)
    {
        var conv = Conv(save, save.Str("activeConversationId")) ?? Convs(save).OfType<JsonObject>().MaxBy(c => c.Long("updatedAt"));
        if (conv == null) return NewConv(save);
        save["activeConversationId"] = conv.Str("id");
        return conv;
    }

    public static JsonArray History(JsonObject conv) => conv.Arr("history");

    /// <summary>ConversationInfo 的线上形状；records = 玩家的提问。</summary>
    public static JsonObject Info(JsonObject conv)
    {
        var users = History(conv).Where(m => m.Str("role") == "user").ToList();
        return new JsonObject
        {
            ["id"] = conv.Str("id"), ["title"] = conv.Str("title"), ["createdAt"] = conv.Long("createdAt"), ["updatedAt"] = conv.Long("updatedAt"),
            ["recordCount"] = users.Count, ["pinned"] = conv.Bool("pinned"), ["lastReplyTick"] = conv.Long("lastReplyTick"),
            ["records"] = new JsonArray(users.Select(m => (JsonNode)new JsonObject { ["text"] = m.Str("text"), ["timestamp"] = m.Long("timestamp"), ["gameTime"] = m.Str("gameTime") }).ToArray())
        };
    }

    /// <summary>会话列表（置顶在前）+ 当前对话的历史：save.bound 与 conversation.* 共用。</summary>
    public static JsonObject Fill(JsonObject payload, JsonObject save)
    {
        var active = Active(save);
        payload["saveKey"] = save.Str("saveKey");
        payload["activeConversationId"] = active.Str("id");
        payload["conversations"] = new JsonArray(Convs(save).OfType<JsonObject>().OrderByDescending(c => c.Bool("pinned"))
            .ThenByDescending(c => c.Long("updatedAt")).Select(c => (JsonNode)Info(c)).ToArray());
        payload["history"] = History(active).DeepClone();
        payload["messageCount"] = History(active).Count;
        return payload;
    }
}
