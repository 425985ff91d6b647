// Stand-in for the sidecar program (not in this repository): does the sidecar's work without a language model.
// One WebSocket link to the plug-in: hello/ready with the token check, ping/pong, and the
// management messages of PROTOCOL.md §A3 (config, tools, save binding, conversations, history).
// Agent turns live in Agent.cs.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Sidecar;

sealed partial class Connection
{
    readonly Options _o;
    readonly Store _store;
    readonly WebSocket _ws;
    readonly SemaphoreSlim _sendLock = new(1, 1);
    readonly CancellationTokenSource _life = new();
    readonly ConcurrentDictionary<string, TaskCompletionSource<JsonObject>> _waits = new();
    long _seq;
    bool _hello;
    JsonArray _caps = new(), _exts = new();
    List<JsonObject> _catalog = new();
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
                    if (r.MessageType == WebSocketMessageType.Close || ms.Length > 8 << 20)
                    {
                        await _ws.CloseOutputAsync(r.MessageType == WebSocketMessageType.Close ? WebSocketCloseStatus.NormalClosure : WebSocketCloseStatus.MessageTooBig, "bye", default);
                        return;
                    }
                    ms.Write(buf, 0, r.Count);
                } while (!r.EndOfMessage);
                JsonObject env;
                try { env = JsonNode.Parse(ms.ToArray()) as JsonObject; } catch { env = null; }
                string type = env.Str("type"), id = env.Str("id");
                if (type == null) continue;
                try
                {
                    if (!await Handle(type, id, env.Str("replyTo"), env.Obj("payload") ?? new())) return;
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
        env["payload"] = payload ?? new();
        byte[] bytes = Encoding.UTF8.GetBytes(env.ToJsonString(Store.Json));
        await _sendLock.WaitAsync();
        try { if (_ws.State == WebSocketState.Open) await _ws.SendAsync(bytes, WebSocketMessageType.Text, true, default); }
        catch { /* 链路已断：丢弃 */ }
        finally { _sendLock.Release(); }
    }

    static JsonObject Err(string code, string message) => new() { ["code"] = code, ["message"] = message };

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
            case "hello":
                if (p.Str("token") != _o.Token)
                {
                    // 握手失败：先发 error 再关闭（插件只在链路结束时才退避重连）。
                    await Send("error", Err("unauthorized", "token 不匹配"), id);
                    await _ws.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "bad token", default);
                    return false;
                }
                _hello = true;
                _saveKey = string.IsNullOrEmpty(p.Str("saveKey")) ? null : p.Str("saveKey");
                JsonObject ready;
                lock (_store.Gate)
                {
                    SetExtensions(p);
                    ready = new JsonObject
                    {
                        ["sessionId"] = J.Id("s"), ["serverVersion"] = Options.Version, ["config"] = _store.ConfigState(),
                        ["agent"] = new JsonObject { ["model"] = _store.Config.Str("activeModel"), ["provider"] = _store.Config.Str("activeProvider") },
                        ["toolCatalog"] = Catalog.Wire(_catalog)
                    };
                }
                Console.WriteLine($"hello from mod {p.Str("modVersion")}, game {p.Str("gameVersion")}: {_catalog.Count} tools");
                await Send("ready", ready, id);
                break;
            case "ping": await Send("pong", new JsonObject { ["t"] = p.Long("t") }); break;
            case "tool_result": Complete("tool:" + (p.Str("callId") ?? replyTo), p); break;
            case "confirm_result": Complete("confirm:" + p.Str("requestId"), p); break;
            case "prompt": await StartTurn(id, p); break;
            case "abort": await Abort(p.Str("conversationId")); break;
            case "tool_debug": _ = Task.Run(() => Debug(id, p)); break;
            case "provider.catalog": await Send(type, new JsonObject { ["source"] = "builtin", ["providers"] = Catalog.ProviderList() }, id); break;
            case "provider.test":
            case "model.catalog": _ = Task.Run(() => ProviderRequest(type, id, p)); break;
            case "extensions": lock (_store.Gate) SetExtensions(p); break;
            default:
                JsonObject reply;
                string replyType;
                lock (_store.Gate) replyType = Manage(type, p, out reply);
                if (replyType != null) await Send(replyType, reply, id);
                break;
        }
        return true;
    }

    /// <summary>hello / extensions：记下能力与扩展（存进 extensions.json），重建工具目录。</summary>
    void SetExtensions(JsonObject p)
    {
        _caps = p.Arr("capabilities")?.DeepClone() as JsonArray ?? _caps;
        _exts = p.Arr("extensions")?.DeepClone() as JsonArray ?? new();
        _store.Write("extensions.json", new JsonObject { ["capabilities"] = _caps.DeepClone(), ["extensions"] = _exts.DeepClone(), ["at"] = J.Now() });
        Rebuild();
    }

    void Rebuild() => _catalog = Catalog.Build(_caps, _exts, _store.Disabled);

    void Complete(string key, JsonObject p)
    {
        if (_waits.TryGetValue(key, out var tcs)) tcs.TrySetResult(p);
    }

    /// <summary>发出一条请求并等它的回应（tool_result / confirm_result）；超时返回 null。</summary>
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

    /// <summary>
    /// provider.test / model.catalog：请求里的 baseUrl、apiKey 优先，否则用已存的。地址回 404 且不以 /v1
    /// 结尾时再试 &lt;baseUrl&gt;/v1，答上来的那个作为 resolvedBaseUrl 回报。
    /// </summary>
    async Task ProviderRequest(string type, string id, JsonObject p)
    {
        string provider = p.Str("provider", "");
        JsonObject stored;
        lock (_store.Gate) stored = _store.Config.Obj("providers").Obj(provider)?.DeepClone() as JsonObject;
        string baseUrl = string.IsNullOrWhiteSpace(p.Str("baseUrl")) ? stored.Str("baseUrl") : p.Str("baseUrl").Trim();
        string key = string.IsNullOrWhiteSpace(p.Str("apiKey")) ? stored.Str("apiKey") : p.Str("apiKey").Trim();
        var probe = await Catalog.Probe(baseUrl, key);
        if (probe.Long("status") == 404 && !baseUrl.TrimEnd('/').EndsWith("/v1"))
        {
            var v1 = await Catalog.Probe(baseUrl.TrimEnd('/') + "/v1", key);
            if (v1.Long("status") != 404) { probe = v1; baseUrl = baseUrl.TrimEnd('/') + "/v1"; }
        }
        var reply = new JsonObject { ["provider"] = provider, ["resolvedBaseUrl"] = baseUrl };
        if (type == "provider.test")
        {
            foreach (string k in new[] { "ok", "status", "latencyMs", "message" }) reply[k] = probe[k]?.DeepClone();
            reply["source"] = baseUrl == null ? "config" : "http";
        }
        else
        {
            var models = probe.Bool("ok") ? Catalog.ParseModels(probe.Str("body", "")) : new();
            bool remote = models.Count > 0;
            reply["source"] = remote ? "remote" : "builtin";
            if (!remote) reply["error"] = (probe.Bool("ok") ? "响应里没有模型列表" : probe.Str("message")) + "；改用内置列表";
            reply["models"] = remote ? models : Catalog.FallbackModels(provider, stored.Arr("models"));
        }
        await Send(type, reply, id);
    }

    // ================= 管理类消息（持有 Store.Gate） =================

    JsonObject Bucket(string saveKey) => _store.Save(string.IsNullOrEmpty(saveKey) ? _saveKey : saveKey);

    /// <summary>返回回应类型（null = 不回应）与载荷。</summary>
    string Manage(string type, JsonObject p, out JsonObject r)
    {
        string cid = p.Str("conversationId");
        // save.bind 自己加载存档（要知道它之前是否存在）。
        JsonObject save = type == "save.bind" ? null : Bucket(p.Str("saveKey")), conv = save == null ? null : Store.Conv(save, cid);
        r = new JsonObject { ["saveKey"] = save?.Str("saveKey"), ["conversationId"] = cid };
        switch (type)
        {
            case "config.set":
                r = _store.ConfigState(_store.ApplyConfig(p));
                Rebuild();
                return "config.state";
            case "tools.set":
                _store.Config["disabledTools"] = J.Strings((p.Arr("disabled") ?? new()).Select(n => n?.ToString()).Where(s => !string.IsNullOrEmpty(s)).Distinct());
                _store.Write("config.json", _store.Config);
                Rebuild();
                r = new JsonObject { ["ok"] = true, ["disabled"] = J.Strings(_store.Disabled), ["toolCatalog"] = Catalog.Wire(_catalog) };
                return "tools.state";
            case "save.bind":
                _saveKey = string.IsNullOrEmpty(p.Str("saveKey")) ? null : p.Str("saveKey");
                if (_saveKey == null) { r = new JsonObject { ["saveKey"] = null }; return "save.bound"; }
                save = _store.Save(_saveKey, out bool existed);
                save["saveName"] = p.Str("saveName") ?? save.Str("saveName");
                if (p.ContainsKey("sandbox")) save["sandbox"] = p.Bool("sandbox");
                if (p["blueprintTiers"] is JsonObject tiers) save["blueprintTiers"] = tiers.DeepClone();
                save["lastSeen"] = J.Now();
                _store.Persist(save);
                Store.Fill(r, save);
                r["saveName"] = save.Str("saveName");
                r["existed"] = existed;
                return "save.bound";
            case "conversation.create":
                conv = Store.NewConv(save);
                _store.Persist(save);
                Store.Fill(r, save);
                r["ok"] = true;
                r["conversationId"] = conv.Str("id");
                r["conversation"] = Store.Info(conv);
                return "conversation.created";
            case "conversation.switch":
                r["ok"] = conv != null;
                if (conv == null)
                {
                    r["error"] = "conversation_not_found";
                    r["conversation"] = new JsonObject { ["id"] = cid ?? "" };   // 插件在失败时也要这个对象
                    return "conversation.switched";
                }
                save["activeConversationId"] = cid;
                _store.Persist(save);
                Store.Fill(r, save);
                r["conversation"] = Store.Info(conv);
                r["state"] = TurnState(cid);
                r["running"] = TurnState(cid) != "idle";
                return "conversation.switched";
            case "conversation.rename":
            case "conversation.pin":
            case "conversation.delete":
                conv ??= cid == null ? Store.Active(save) : null;
                r["conversationId"] = conv?.Str("id") ?? cid;
                r["ok"] = conv != null;
                string title = (p.Str("title") ?? "").Trim();
                if (type.EndsWith("pin")) r["pinned"] = p.Bool("pinned");   // 失败时也回显请求值：插件据此还原成 !pinned
                if (conv == null) r["error"] = "conversation_not_found";
                else if (type.EndsWith("pin")) conv["pinned"] = p.Bool("pinned");
                else if (type.EndsWith("rename") && (title.Length == 0 || title.Length > 64 || title.Any(char.IsControl))) { r["ok"] = false; r["error"] = "invalid_title"; }
                else if (type.EndsWith("rename")) { conv["title"] = title; r["title"] = title; conv["autoTitle"] = false; }
                else if (TurnState(conv.Str("id")) != "idle") { r = Err("busy", "该会话正在回答，暂时不能删除"); return "error"; }
                else
                {
                    Store.Convs(save).Remove(conv);
                    if (save.Str("activeConversationId") == conv.Str("id")) save.Remove("activeConversationId");
                    Store.Fill(r, save);
                }
                _store.Persist(save);
                return type + (type.EndsWith("pin") ? "ned" : "d");
            case "conversations.index":
                r = new JsonObject { ["saves"] = new JsonArray(_store.AllSaves().Select(s => (JsonNode)new JsonObject
                {
                    ["saveKey"] = s.Str("saveKey"), ["saveName"] = s.Str("saveName"), ["lastSeen"] = s.Long("lastSeen"), ["current"] = s.Str("saveKey") == _saveKey,
                    ["conversations"] = new JsonArray(Store.Convs(s).OfType<JsonObject>().OrderByDescending(c => c.Long("updatedAt")).Select(c => (JsonNode)new JsonObject
                    {
                        ["id"] = c.Str("id"), ["title"] = c.Str("title"), ["messageCount"] = Store.History(c).Count,
                        ["updatedAt"] = c.Long("updatedAt"), ["isActive"] = c.Str("id") == s.Str("activeConversationId")
                    }).ToArray())
                }).ToArray()) };
                return "conversations.indexed";
            case "conversations.export":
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
            case "history.undo_compaction":
                conv ??= Store.Active(save);
                r["conversationId"] = conv.Str("id");
                r["ok"] = false;
                var h = Store.History(conv);
                if (type == "history.undo_compaction")
                {
                    if (UndoCompaction(conv, p.Str("compactionId"), r)) _store.Persist(save);
                    return "history.compaction_undone";
                }
                // 撤回 / 重新生成：删掉最后一条同文（及同时间戳）的提问，连同它后面直到下一条提问的回复。
                string text = p.Str("text", "");
                r["text"] = text;
                long ts = p.Long("timestamp");
                int at = h.ToList().FindLastIndex(m => m.Str("role") == "user" && m.Str("text") == text && (ts <= 0 || m.Long("timestamp") == ts));
                if (TurnState(conv.Str("id")) != "idle") r["error"] = "busy";
                else if (at < 0) r["error"] = "not_found";
                else
                {
                    int end = at + 1;
                    while (end < h.Count && h[end].Str("role") != "user") end++;
                    for (int i = end - 1; i >= at; i--) h.RemoveAt(i);
                    r["ok"] = true;
                    r["removed"] = end - at;
                    _store.Persist(save);
                }
                return "history.deleted";
            case "reply.time":
            case "context.compacted.time":
                // 记下游戏内时间：回复找同文的最后一条助手消息，压缩找 compactionId。
                conv ??= Store.Active(save);
                bool isReply = type == "reply.time";
                var msg = Store.History(conv).LastOrDefault(m => isReply ? m.Str("role") == "assistant" && m.Str("text") == p.Str("reply") : m.Str("compactionId") == p.Str("compactionId"));
                if (msg != null)
                {
                    msg["gameTime"] = p.Str("gameTime", "");
                    if (p.Long("gameTick") > 0) msg["gameTick"] = p.Long("gameTick");
                    if (isReply && p.Long("gameTick") > 0) conv["lastReplyTick"] = p.Long("gameTick");
                    _store.Persist(save);
                }
                break;
            default:
                Console.WriteLine("ignored message type " + type);
                break;
        }
        r = null;
        return null;
    }

    /// <summary>把压缩摘要换回被压掉的原消息（compactionId 缺省 = 最近一次）。</summary>
    bool UndoCompaction(JsonObject conv, string id, JsonObject r)
    {
        var h = Store.History(conv);
        id ??= h.LastOrDefault(m => m.Str("kind") == "compaction").Str("compactionId");
        int at = h.ToList().FindIndex(m => m.Str("kind") == "compaction" && m.Str("compactionId") == id);
        var old = conv.Obj("compactions").Arr(id ?? "");
        r["compactionId"] = id;
        if (at < 0 || old == null) { r["error"] = "compaction_not_found"; return false; }
        h.RemoveAt(at);
        for (int i = old.Count - 1; i >= 0; i--) h.Insert(at, old[i].DeepClone());
        conv.Obj("compactions").Remove(id);
        r["ok"] = true;
        r["removed"] = 1;
        r["mayRecompact"] = h.Count > _store.CompactAfter(_o.CompactAfter);
        return true;
    }

    string Export(JsonObject save, JsonObject conv)
    {
        var md = new StringBuilder("# " + conv.Str("title") + "\n\n- 存档：" + (save.Str("saveName") ?? "（未绑定）") + "\n- 导出时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\n\n");
        foreach (var m in Store.History(conv))
        {
            string who = m.Str("kind") == "compaction" ? "压缩摘要" : m.Str("role") == "user" ? "玩家" : "助手";
            string when = DateTimeOffset.FromUnixTimeMilliseconds(m.Long("timestamp")).ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            md.Append("## " + who + " · " + when + (string.IsNullOrEmpty(m.Str("gameTime")) ? "" : " · " + m.Str("gameTime")) + "\n\n" + m.Str("text") + "\n\n");
        }
        string name = new string(J.Clip(conv.Str("title"), 40).Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' || c == '…' ? '_' : c).ToArray());
        string path = Path.Combine(_store.DataDir, "exports", name + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".md");
        Store.WriteAtomic(path, md.ToString());
        return path;
    }
}
