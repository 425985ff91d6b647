// Stand-in for the sidecar program (not in this repository): does the sidecar's work without a language model.
// State kept as JSON files in the data dir: config.json (providers with their keys, active provider
// and model, thinking and permission levels, disabled tools), extensions.json, and
// saves/<saveKey>.json (one save's conversations with their history). Callers hold Gate.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sidecar
{
    sealed class Store
    {
        public readonly object Gate = new object();
        public JsonObject Config;
        readonly string _dir;
        readonly Dictionary<string, JsonObject> _saves = new Dictionary<string, JsonObject>();
        static readonly JsonSerializerOptions Pretty = new JsonSerializerOptions { WriteIndented = true };
        static readonly string[] ThinkingLevels = { "off", "minimal", "low", "medium", "high", "xhigh", "max" };
        static readonly string[] PermissionLevels = { "readonly", "limited", "takeover" };

        public Store(string dir)
        {
            _dir = dir;
            Config = Load(Path.Combine(dir, "config.json")) ?? new JsonObject
            {
                ["activeProvider"] = "deepseek",
                ["activeModel"] = "deepseek-v4-flash",
                ["thinkingLevel"] = "high",
                ["permissionLevel"] = "limited",
                ["disabledTools"] = new JsonArray(),
                ["providers"] = new JsonObject { ["deepseek"] = new JsonObject { ["models"] = Models("deepseek-v4-flash") } }
            };
        }

        public string DataDir => _dir;

        static JsonObject Load(string path)
        {
            try { return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null; } catch { return null; }
        }

        public static void WriteAtomic(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text);
            File.Move(tmp, path, true);
        }

        public void Write(string name, JsonNode node) => WriteAtomic(Path.Combine(_dir, name), node.ToJsonString(Pretty));

        public static JsonArray Models(params string[] ids) => new JsonArray(ids.Select(id => (JsonNode)new JsonObject { ["id"] = id, ["name"] = id }).ToArray());

        // ================= config =================

        JsonObject Providers => Config.Obj("providers") ?? (JsonObject)(Config["providers"] = new JsonObject());

        public List<string> Disabled => (Config.Arr("disabledTools") ?? new JsonArray()).Select(n => (string)n).Where(s => !string.IsNullOrEmpty(s)).ToList();

        public string PermissionLevel => Config.Str("permissionLevel", "limited");

        public JsonObject ActiveProvider => Providers.Obj(Config.Str("activeProvider") ?? "");

        public bool Ready => !string.IsNullOrEmpty(ActiveProvider.Str("apiKey"));

        /// <summary>config.state：密钥从不回传，只给 hasKey。</summary>
        public JsonObject ConfigState(string message = null)
        {
            string ap = Config.Str("activeProvider"), am = Config.Str("activeModel");
            var list = new JsonArray();
            foreach (var kv in Providers)
            {
                list.Add(new JsonObject
                {
                    ["id"] = kv.Key,
                    ["name"] = Catalog.ProviderName(kv.Key),
                    ["baseUrl"] = kv.Value.Str("baseUrl"),
                    ["hasKey"] = !string.IsNullOrEmpty(kv.Value.Str("apiKey")),
                    ["isActive"] = kv.Key == ap,
                    ["models"] = kv.Value["models"]?.DeepClone() ?? new JsonArray()
                });
            }
            var st = new JsonObject
            {
                ["state"] = Ready ? "ready" : "missing_key",
                ["active"] = new JsonObject { ["provider"] = ap, ["model"] = am },
                ["provider"] = ap,
                ["model"] = am,
                ["thinkingLevel"] = Config.Str("thinkingLevel", "high"),
                ["permissionLevel"] = PermissionLevel,
                ["disabledTools"] = J.Strings(Disabled),
                ["providers"] = list
            };
            if (message != null) st["message"] = message;
            return st;
        }

        /// <summary>应用 config.set；全部校验通过才落盘，否则返回错误说明、配置不变。</summary>
        public string ApplyConfig(JsonObject p)
        {
            var next = (JsonObject)Config.DeepClone();
            var provs = next.Obj("providers") ?? (JsonObject)(next["providers"] = new JsonObject());
            string v = p.Str("thinkingLevel");
            if (v != null) { if (!ThinkingLevels.Contains(v)) return "thinkingLevel 非法：" + v; next["thinkingLevel"] = v; }
            v = p.Str("permissionLevel");
            if (v != null) { if (!PermissionLevels.Contains(v)) return "permissionLevel 非法：" + v; next["permissionLevel"] = v; }
            foreach (var id in (p.Arr("removeProviders") ?? new JsonArray()).Select(n => n?.ToString())) if (id != null) provs.Remove(id);
            foreach (var kv in p.Obj("providerConfig") ?? new JsonObject())
            {
                var entry = provs.Obj(kv.Key) ?? new JsonObject { ["models"] = new JsonArray() };
                string err = ApplyProvider(kv.Key, entry, kv.Value as JsonObject ?? new JsonObject(), true);
                if (err != null) return err;
                provs[kv.Key] = entry.DeepClone();
            }
            // 旧式单供应商字段：provider / model / apiKey / baseUrl。
            string prov = p.Str("provider");
            if (prov != null)
            {
                var entry = provs.Obj(prov) ?? new JsonObject { ["models"] = new JsonArray() };
                var one = new JsonObject();
                foreach (string k in new[] { "apiKey", "baseUrl" }) if (p.ContainsKey(k)) one[k] = p[k]?.DeepClone();
                if (p.Str("model") != null) one["models"] = Models(p.Str("model"));
                string err = ApplyProvider(prov, entry, one, false);
                if (err != null) return err;
                provs[prov] = entry.DeepClone();
                next["activeProvider"] = prov;
                if (p.Str("model") != null) next["activeModel"] = p.Str("model");
            }
            if (p.Str("activeProvider") != null)
            {
                if (provs.Obj(p.Str("activeProvider")) == null) return "未知的供应商：" + p.Str("activeProvider");
                next["activeProvider"] = p.Str("activeProvider");
            }
            if (p.Str("activeModel") != null) next["activeModel"] = p.Str("activeModel");
            if (p["disabledTools"] is JsonArray dis) next["disabledTools"] = dis.DeepClone();
            if (provs.Count == 0) return "至少保留一个供应商";
            if (provs.Obj(next.Str("activeProvider") ?? "") == null) next["activeProvider"] = provs.First().Key;
            var models = provs.Obj(next.Str("activeProvider")).Arr("models") ?? new JsonArray();
            if (!models.Any(m => m.Str("id") == next.Str("activeModel"))) next["activeModel"] = models.FirstOrDefault().Str("id");
            Config = next;
            Write("config.json", Config);
            return null;
        }

        static string ApplyProvider(string id, JsonObject entry, JsonObject cfg, bool replaceModels)
        {
            string key = cfg.Str("apiKey");
            if (!string.IsNullOrWhiteSpace(key)) entry["apiKey"] = key.Trim();   // 空 key = 保留已存的
            if (cfg.ContainsKey("baseUrl"))
            {
                string url = cfg.Str("baseUrl");
                if (string.IsNullOrWhiteSpace(url)) entry.Remove("baseUrl");
                else if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u) || (u.Scheme != "http" && u.Scheme != "https")) return "baseUrl 不是 http(s) 地址：" + url;
                else entry["baseUrl"] = url.Trim();
            }
            var list = entry.Arr("models") ?? new JsonArray();
            if (cfg.Arr("models") is JsonArray given)
            {
                if (replaceModels) list = new JsonArray();
                foreach (var m in given)
                {
                    string mid = m is JsonObject ? m.Str("id") : m?.ToString();
                    if (!string.IsNullOrWhiteSpace(mid) && !list.Any(x => x.Str("id") == mid))
                        list.Add(new JsonObject { ["id"] = mid, ["name"] = m is JsonObject ? m.Str("name", mid) : mid });
                }
            }
            entry["models"] = list.DeepClone();
            if (list.Count == 0) return "供应商 " + id + " 至少需要一个模型";
            if (!Catalog.IsBuiltinProvider(id) && entry.Str("baseUrl") == null) return "自定义供应商 " + id + " 需要 baseUrl";
            return null;
        }

        // ================= saves and conversations =================

        static string FileKey(string saveKey) => saveKey == null ? "_" : new string(saveKey.Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_').ToArray());

        /// <summary>存档的对话簿（saveKey null = 主菜单/未绑定，文件 saves/_.json）；至少有一个对话。</summary>
        public JsonObject Save(string saveKey, out bool existed)
        {
            string fk = FileKey(saveKey);
            existed = true;
            if (!_saves.TryGetValue(fk, out var save))
            {
                save = Load(Path.Combine(_dir, "saves", fk + ".json"));
                existed = save != null;
                save ??= new JsonObject { ["saveKey"] = saveKey, ["saveName"] = saveKey, ["lastSeen"] = J.Now(), ["conversations"] = new JsonArray() };
                _saves[fk] = save;
            }
            Active(save);
            return save;
        }

        public JsonObject Save(string saveKey) => Save(saveKey, out _);

        public void Persist(JsonObject save) => Write(Path.Combine("saves", FileKey(save.Str("saveKey")) + ".json"), save);

        /// <summary>所有已绑定过的存档（不含未绑定的 "_"）。</summary>
        public List<JsonObject> AllSaves()
        {
            string dir = Path.Combine(_dir, "saves");
            if (Directory.Exists(dir))
                foreach (string f in Directory.GetFiles(dir, "*.json"))
                    if (Path.GetFileNameWithoutExtension(f) != "_" && Load(f).Str("saveKey") is string key) Save(key);
            return _saves.Where(kv => kv.Key != "_").Select(kv => kv.Value).OrderByDescending(s => s.Long("lastSeen")).ToList();
        }

        public static JsonArray Convs(JsonObject save) => save.Arr("conversations") ?? (JsonArray)(save["conversations"] = new JsonArray());

        public static JsonObject Conv(JsonObject save, string id) => id == null ? null : Convs(save).OfType<JsonObject>().FirstOrDefault(c => c.Str("id") == id);

        public static JsonObject NewConv(JsonObject save)
        {
            long now = J.Now();
            var conv = new JsonObject
            {
                ["id"] = J.Id("c"), ["title"] = "新对话", ["autoTitle"] = true, ["createdAt"] = now, ["updatedAt"] = now,
                ["pinned"] = false, ["lastReplyTick"] = 0, ["history"] = new JsonArray(), ["compactions"] = new JsonObject()
            };
            Convs(save).Add(conv);
            save["activeConversationId"] = conv.Str("id");
            return conv;
        }

        public static JsonObject Active(JsonObject save)
        {
            var conv = Conv(save, save.Str("activeConversationId")) ?? Convs(save).OfType<JsonObject>().OrderByDescending(c => c.Long("updatedAt")).FirstOrDefault();
            if (conv == null) return NewConv(save);
            save["activeConversationId"] = conv.Str("id");
            return conv;
        }

        public static JsonArray History(JsonObject conv) => conv.Arr("history") ?? (JsonArray)(conv["history"] = new JsonArray());

        /// <summary>ConversationInfo 的线上形状。</summary>
        public static JsonObject Info(JsonObject conv)
        {
            var users = History(conv).Where(m => m.Str("role") == "user").ToList();
            return new JsonObject
            {
                ["id"] = conv.Str("id"), ["title"] = conv.Str("title", ""), ["createdAt"] = conv.Long("createdAt"),
                ["updatedAt"] = conv.Long("updatedAt"), ["recordCount"] = users.Count, ["pinned"] = conv.Bool("pinned"),
                ["lastReplyTick"] = conv.Long("lastReplyTick"),
                ["records"] = new JsonArray(users.Select(m => (JsonNode)new JsonObject { ["text"] = m.Str("text"), ["timestamp"] = m.Long("timestamp"), ["gameTime"] = m.Str("gameTime", "") }).ToArray())
            };
        }

        public static JsonArray List(JsonObject save) => new JsonArray(Convs(save).OfType<JsonObject>()
            .OrderByDescending(c => c.Bool("pinned")).ThenByDescending(c => c.Long("updatedAt")).Select(c => (JsonNode)Info(c)).ToArray());

        /// <summary>会话列表 + 当前对话历史（save.bound / conversation.* 事件共用）。</summary>
        public static void Fill(JsonObject payload, JsonObject save)
        {
            var active = Active(save);
            payload["saveKey"] = save.Str("saveKey");
            payload["activeConversationId"] = active.Str("id");
            payload["conversations"] = List(save);
            payload["history"] = History(active).DeepClone();
            payload["messageCount"] = History(active).Count;
        }
    }
}
