// Stand-in for the sidecar program (not in this repository): does the sidecar's work without a language model.
// One WebSocket link to the plug-in: hello/ready with the token check, ping/pong, and every
// management message of PROTOCOL.md §A3 (config, tools, save binding, conversations, history).
// Agent turns live in Agent.cs.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sidecar
{
    sealed partial class Connection
    {
        static readonly JsonSerializerOptions Wire = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        readonly Options _o;
        readonly Store _store;
        readonly WebSocket _ws;
        readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        readonly CancellationTokenSource _life = new CancellationTokenSource();
        readonly ConcurrentDictionary<string, TaskCompletionSource<JsonObject>> _waits = new ConcurrentDictionary<string, TaskCompletionSource<JsonObject>>();
        long _seq;
        bool _hello;
        JsonArray _caps = new JsonArray(), _exts = new JsonArray();
        List<JsonObject> _catalog = new List<JsonObject>();
        string _saveKey;   // 当前绑定的存档；null = 主菜单 / 未绑定

        public Connection(Options o, Store store, WebSocket ws) { _o = o; _store = store; _ws = ws; }

        public async Task RunAsync()
        {
            var buf = new byte[16384];
            var ms = new MemoryStream();
            try
            {
                while (_ws.State == WebSocketState.Open)
                {
                    ms.SetLength(0);
                    WebSocketReceiveResult r;
                    do
                    {
                        r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), _life.Token);
                        if (r.MessageType == WebSocketMessageType.Close)
                        {
                            await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                            return;
                        }
                        ms.Write(buf, 0, r.Count);
                        if (ms.Length > 8 * 1024 * 1024)
                        {
                            await _ws.CloseOutputAsync(WebSocketCloseStatus.MessageTooBig, "frame too large", CancellationToken.None);
                            return;
                        }
                    } while (!r.EndOfMessage);
                    JsonObject env;
                    try { env = JsonNode.Parse(ms.ToArray()) as JsonObject; } catch { env = null; }
                    string type = env.Str("type");
                    if (type == null) continue;
                    string id = env.Str("id");
                    try
                    {
                        if (!await Handle(type, id, env.Str("replyTo"), env.Obj("payload") ?? new JsonObject())) return;
                    }
                    catch (Exception e) { await Send("error", Err("internal", type + "：" + e.Message), id); }
                }
            }
            finally
            {
                _life.Cancel();
                lock (_turns) foreach (var t in _turns.Values) t.Cts.Cancel();
            }
        }

        public async Task Send(string type, JsonObject payload, string replyTo = null)
        {
            var env = new JsonObject { ["v"] = 1, ["id"] = "s-" + Interlocked.Increment(ref _seq), ["type"] = type };
            if (!string.IsNullOrEmpty(replyTo)) env["replyTo"] = replyTo;
            env["payload"] = payload ?? new JsonObject();
            byte[] bytes = Encoding.UTF8.GetBytes(env.ToJsonString(Wire));
            await _sendLock.WaitAsync();
            try { if (_ws.State == WebSocketState.Open) await _ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
            catch { /* 链路已断：丢弃 */ }
            finally { _sendLock.Release(); }
        }

        static JsonObject Err(string code, string message) => new JsonObject { ["code"] = code, ["message"] = message };

        /// <summary>处理一条消息；返回 false 表示关闭链路。</summary>
        async Task<bool> Handle(string type, string id, string replyTo, JsonObject p)
        {
            if (!_hello && type != "hello")
            {
                await Send("error", Err("hello_required", "请先发送 hello"), id);
                return true;
            }
            switch (type)
            {
                case "hello": return await Hello(id, p);
                case "ping": await Send("pong", new JsonObject { ["t"] = p.Long("t") }); break;
                case "tool_result": Complete("tool:" + (p.Str("callId") ?? replyTo), p); break;
                case "confirm_result": Complete("confirm:" + p.Str("requestId"), p); break;
                case "prompt": await StartTurn(id, p); break;
                case "abort": await Abort(p.Str("conversationId")); break;
                case "tool_debug": _ = Task.Run(() => Debug(id, p)); break;
                case "provider.catalog":
                    await Send(type, new JsonObject { ["source"] = "builtin", ["providers"] = Catalog.ProviderList() }, id);
                    break;
                case "provider.test":
                case "model.catalog":
                    _ = Task.Run(() => ProviderRequest(type, id, p));
                    break;
                case "extensions":
                    _caps = p.Arr("capabilities")?.DeepClone() as JsonArray ?? _caps;
                    _exts = p.Arr("extensions")?.DeepClone() as JsonArray ?? new JsonArray();
                    lock (_store.Gate) { Rebuild(); _store.Write("extensions.json", new JsonObject { ["capabilities"] = _caps.DeepClone(), ["extensions"] = _exts.DeepClone(), ["at"] = J.Now() }); }
                    break;
                default:
                    string replyType;
                    JsonObject reply;
                    lock (_store.Gate) replyType = Manage(type, p, out reply);
                    if (replyType != null) await Send(replyType, reply, id);
                    else if (reply == null && !type.EndsWith(".time")) Console.WriteLine("ignored message type " + type);
                    break;
            }
            return true;
        }

        async Task<bool> Hello(string id, JsonObject p)
        {
            if (p.Str("token") != _o.Token)
            {
                // 握手失败：先发 error 再关闭（插件只在链路结束时才退避重连）。
                await Send("error", Err("unauthorized", "token 不匹配"), id);
                await _ws.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "bad token", CancellationToken.None);
                return false;
            }
            _hello = true;
            _caps = p.Arr("capabilities")?.DeepClone() as JsonArray ?? new JsonArray();
            _exts = p.Arr("extensions")?.DeepClone() as JsonArray ?? new JsonArray();
            _saveKey = string.IsNullOrEmpty(p.Str("saveKey")) ? null : p.Str("saveKey");
            JsonObject ready;
            lock (_store.Gate)
            {
                Rebuild();
                _store.Write("extensions.json", new JsonObject { ["capabilities"] = _caps.DeepClone(), ["extensions"] = _exts.DeepClone(), ["at"] = J.Now() });
                ready = new JsonObject
                {
                    ["sessionId"] = J.Id("s"),
                    ["serverVersion"] = Options.Version,
                    ["agent"] = new JsonObject { ["model"] = _store.Config.Str("activeModel"), ["provider"] = _store.Config.Str("activeProvider") },
                    ["config"] = _store.ConfigState(),
                    ["toolCatalog"] = Catalog.Wire(_catalog)
                };
            }
            Console.WriteLine($"hello from mod {p.Str("modVersion")} game {p.Str("gameVersion")}: {_catalog.Count} tools");
            await Send("ready", ready, id);
            return true;
        }

        void Rebuild() => _catalog = Catalog.Build(_caps, _exts, _store.Disabled);

        void Complete(string key, JsonObject p)
        {
            if (_waits.TryGetValue(key, out var tcs)) tcs.TrySetResult(p);
        }

        /// <summary>发出一条请求并等待对应的回应（tool_result / confirm_result）；超时返回 null。</summary>
        async Task<JsonObject> Call(string key, string type, JsonObject payload, int ms, CancellationToken ct)
        {
            var tcs = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            _waits[key] = tcs;
            try
            {
                await Send(type, payload);
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct, _life.Token);
                limit.CancelAfter(ms);
                try { return await tcs.Task.WaitAsync(limit.Token); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested && !_life.IsCancellationRequested) { return null; }
            }
            finally { _waits.TryRemove(key, out _); }
        }

        async Task ProviderRequest(string type, string id, JsonObject p)
        {
            string provider = p.Str("provider", "");
            JsonObject stored;
            lock (_store.Gate) stored = _store.Config.Obj("providers").Obj(provider)?.DeepClone() as JsonObject;
            string baseUrl = string.IsNullOrWhiteSpace(p.Str("baseUrl")) ? stored.Str("baseUrl") : p.Str("baseUrl").Trim();
            string key = string.IsNullOrWhiteSpace(p.Str("apiKey")) ? stored.Str("apiKey") : p.Str("apiKey").Trim();
            var probe = await Catalog.Probe(baseUrl, key);
            var reply = new JsonObject { ["provider"] = provider, ["resolvedBaseUrl"] = baseUrl };
            if (type == "provider.test")
            {
                foreach (string k in new[] { "ok", "status", "latencyMs", "message" }) reply[k] = probe[k]?.DeepClone();
                reply["source"] = baseUrl == null ? "config" : "http";
            }
            else
            {
                var models = probe.Bool("ok") ? Catalog.ParseModels(probe.Str("body", "")) : new JsonArray();
                if (models.Count > 0) reply["source"] = "remote";
                else
                {
                    reply["source"] = "builtin";
                    reply["error"] = probe.Bool("ok") ? "响应里没有模型列表，改用内置列表" : probe.Str("message") + "；改用内置列表";
                    models = Catalog.FallbackModels(provider, stored.Arr("models"));
                }
                reply["models"] = models;
            }
            await Send(type, reply, id);
        }

        // ================= 管理类消息（持有 Store.Gate） =================

        JsonObject Bucket(string saveKey) => _store.Save(string.IsNullOrEmpty(saveKey) ? _saveKey : saveKey);

        /// <summary>返回回应类型（null = 不回应）与载荷。</summary>
        string Manage(string type, JsonObject p, out JsonObject r)
        {
            r = new JsonObject();
            JsonObject save, conv;
            string cid = p.Str("conversationId");
            switch (type)
            {
                case "config.set":
                    string err = _store.ApplyConfig(p);
                    Rebuild();
                    r = _store.ConfigState(err);
                    return "config.state";
                case "tools.set":
                    _store.Config["disabledTools"] = J.Strings((p.Arr("disabled") ?? new JsonArray()).Select(n => n?.ToString()).Where(s => !string.IsNullOrEmpty(s)).Distinct());
                    _store.Write("config.json", _store.Config);
                    Rebuild();
                    r["ok"] = true;
                    r["disabled"] = J.Strings(_store.Disabled);
                    r["toolCatalog"] = Catalog.Wire(_catalog);
                    return "tools.state";
                case "save.bind":
                    _saveKey = string.IsNullOrEmpty(p.Str("saveKey")) ? null : p.Str("saveKey");
                    if (_saveKey == null) { r["saveKey"] = null; return "save.bound"; }
                    save = _store.Save(_saveKey, out bool existed);
                    if (p.Str("saveName") != null) save["saveName"] = p.Str("saveName");
                    if (p.ContainsKey("sandbox")) save["sandbox"] = p.Bool("sandbox");
                    if (p.Obj("blueprintTiers") is JsonObject tiers) save["blueprintTiers"] = tiers.DeepClone();
                    save["lastSeen"] = J.Now();
                    _store.Persist(save);
                    r["saveName"] = save.Str("saveName");
                    r["existed"] = existed;
                    Store.Fill(r, save);
                    return "save.bound";
                case "conversation.create":
                    save = Bucket(null);
                    conv = Store.NewConv(save);
                    _store.Persist(save);
                    r["ok"] = true;
                    r["conversationId"] = conv.Str("id");
                    r["conversation"] = Store.Info(conv);
                    Store.Fill(r, save);
                    return "conversation.created";
                case "conversation.switch":
                    save = Bucket(null);
                    conv = Store.Conv(save, cid);
                    r["conversationId"] = cid;
                    if (conv == null)
                    {
                        r["ok"] = false;
                        r["error"] = "conversation_not_found";
                        r["conversation"] = new JsonObject { ["id"] = cid ?? "" };
                        return "conversation.switched";
                    }
                    save["activeConversationId"] = cid;
                    _store.Persist(save);
                    r["ok"] = true;
                    r["conversation"] = Store.Info(conv);
                    r["running"] = TurnState(cid) != "idle";
                    r["state"] = TurnState(cid);
                    Store.Fill(r, save);
                    return "conversation.switched";
                case "conversation.rename":
                case "conversation.pin":
                case "conversation.delete":
                    save = Bucket(p.Str("saveKey"));
                    conv = Store.Conv(save, cid) ?? (cid == null ? Store.Active(save) : null);
                    r["conversationId"] = conv?.Str("id") ?? cid;
                    r["saveKey"] = save.Str("saveKey");
                    string title = (p.Str("title") ?? "").Trim();
                    if (type == "conversation.delete" && conv != null && TurnState(conv.Str("id")) != "idle")
                    {
                        r = Err("busy", "该会话正在回答，暂时不能删除");
                        return "error";
                    }
                    r["ok"] = conv != null;
                    if (conv == null) r["error"] = "conversation_not_found";
                    else if (type == "conversation.pin") { conv["pinned"] = p.Bool("pinned"); r["pinned"] = p.Bool("pinned"); }
                    else if (type == "conversation.rename")
                    {
                        r["title"] = title;
                        if (title.Length == 0 || title.Length > 64 || title.Any(char.IsControl)) { r["ok"] = false; r["error"] = "invalid_title"; }
                        else { conv["title"] = title; conv["autoTitle"] = false; }
                    }
                    else
                    {
                        Store.Convs(save).Remove(conv);
                        if (save.Str("activeConversationId") == conv.Str("id")) save.Remove("activeConversationId");
                        Store.Fill(r, save);
                    }
                    _store.Persist(save);
                    return type.Replace("rename", "renamed").Replace("pin", "pinned").Replace("delete", "deleted");
                case "conversations.index":
                    var saves = new JsonArray();
                    foreach (var s in _store.AllSaves())
                    {
                        var list = new JsonArray(Store.Convs(s).OfType<JsonObject>().OrderByDescending(c => c.Long("updatedAt")).Select(c => (JsonNode)new JsonObject
                        {
                            ["id"] = c.Str("id"), ["title"] = c.Str("title"), ["messageCount"] = Store.History(c).Count,
                            ["updatedAt"] = c.Long("updatedAt"), ["isActive"] = c.Str("id") == s.Str("activeConversationId")
                        }).ToArray());
                        saves.Add(new JsonObject { ["saveKey"] = s.Str("saveKey"), ["saveName"] = s.Str("saveName"), ["lastSeen"] = s.Long("lastSeen"), ["current"] = s.Str("saveKey") == _saveKey, ["conversations"] = list });
                    }
                    r["saves"] = saves;
                    return "conversations.indexed";
                case "conversations.export":
                    save = Bucket(p.Str("saveKey"));
                    conv = Store.Conv(save, cid);
                    r["conversationId"] = cid;
                    r["ok"] = false;
                    if (conv == null) r["error"] = "conversation_not_found";
                    else if (Store.History(conv).Count == 0) r["error"] = "empty";
                    else
                    {
                        try { r["path"] = Export(save, conv); r["ok"] = true; }
                        catch (Exception e) { r["error"] = "io_error：" + e.Message; }
                    }
                    return "conversations.exported";
                case "history.delete":
                    save = Bucket(p.Str("saveKey"));
                    conv = Store.Conv(save, cid) ?? Store.Active(save);
                    var h = Store.History(conv);
                    string text = p.Str("text", "");
                    long ts = p.Long("timestamp");
                    int at = -1;
                    for (int i = h.Count - 1; i >= 0 && at < 0; i--)
                        if (h[i].Str("role") == "user" && h[i].Str("text") == text && (ts <= 0 || h[i].Long("timestamp") == ts)) at = i;
                    r["saveKey"] = save.Str("saveKey");
                    r["conversationId"] = conv.Str("id");
                    r["text"] = text;
                    r["ok"] = false;
                    if (TurnState(conv.Str("id")) != "idle") r["error"] = "busy";
                    else if (at < 0) r["error"] = "not_found";
                    else
                    {
                        // 删掉这一轮：该提问及其后直到下一条提问的回复。
                        int end = at + 1;
                        while (end < h.Count && h[end].Str("role") != "user") end++;
                        for (int i = end - 1; i >= at; i--) h.RemoveAt(i);
                        r["ok"] = true;
                        r["removed"] = end - at;
                        _store.Persist(save);
                    }
                    return "history.deleted";
                case "history.undo_compaction":
                    save = Bucket(p.Str("saveKey"));
                    conv = Store.Conv(save, cid) ?? Store.Active(save);
                    h = Store.History(conv);
                    string kid = p.Str("compactionId") ?? h.LastOrDefault(m => m.Str("kind") == "compaction").Str("compactionId");
                    int idx = h.ToList().FindIndex(m => m.Str("kind") == "compaction" && m.Str("compactionId") == kid);
                    var old = conv.Obj("compactions").Arr(kid ?? "");
                    r["saveKey"] = save.Str("saveKey");
                    r["conversationId"] = conv.Str("id");
                    r["compactionId"] = kid;
                    r["ok"] = idx >= 0 && old != null;
                    if (idx < 0 || old == null) { r["error"] = "compaction_not_found"; return "history.compaction_undone"; }
                    h.RemoveAt(idx);
                    for (int i = old.Count - 1; i >= 0; i--) h.Insert(idx, old[i].DeepClone());
                    conv.Obj("compactions").Remove(kid);
                    _store.Persist(save);
                    r["removed"] = 1;
                    r["mayRecompact"] = h.Count > _o.CompactAfter;
                    return "history.compaction_undone";
                case "reply.time":
                case "context.compacted.time":
                    // 记下游戏内时间：回复找同文的最后一条助手消息，压缩找 compactionId。
                    save = Bucket(null);
                    bool reply = type == "reply.time";
                    foreach (var c in Store.Convs(save).OfType<JsonObject>().Where(c => cid == null ? c.Str("id") == save.Str("activeConversationId") : c.Str("id") == cid))
                    {
                        var m = Store.History(c).LastOrDefault(x => reply ? x.Str("role") == "assistant" && x.Str("text") == p.Str("reply") : x.Str("compactionId") == p.Str("compactionId"));
                        if (m == null) continue;
                        m["gameTime"] = p.Str("gameTime", "");
                        if (p.Long("gameTick") > 0) m["gameTick"] = p.Long("gameTick");
                        if (reply && p.Long("gameTick") > 0) c["lastReplyTick"] = p.Long("gameTick");
                        _store.Persist(save);
                    }
                    r = null;
                    return null;
            }
            r = null;
            return null;
        }

        string Export(JsonObject save, JsonObject conv)
        {
            var md = new StringBuilder();
            md.Append("# ").Append(conv.Str("title")).Append("\n\n");
            md.Append("- 存档：").Append(save.Str("saveName") ?? "（未绑定）").Append('\n');
            md.Append("- 导出时间：").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append("\n\n");
            foreach (var m in Store.History(conv))
            {
                string who = m.Str("kind") == "compaction" ? "压缩摘要" : m.Str("role") == "user" ? "玩家" : "助手";
                string when = DateTimeOffset.FromUnixTimeMilliseconds(m.Long("timestamp")).ToLocalTime().ToString("yyyy-MM-dd HH:mm");
                md.Append("## ").Append(who).Append(" · ").Append(when);
                if (!string.IsNullOrEmpty(m.Str("gameTime"))) md.Append(" · ").Append(m.Str("gameTime"));
                md.Append("\n\n").Append(m.Str("text")).Append("\n\n");
            }
            string name = new string(conv.Str("title", "conversation").Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '_' : c).ToArray());
            string path = Path.Combine(_store.DataDir, "exports", J.Clip(name, 40).TrimEnd('…') + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".md");
            Store.WriteAtomic(path, md.ToString());
            return path;
        }
    }
}
