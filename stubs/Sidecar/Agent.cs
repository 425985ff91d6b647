// Stand-in for the sidecar program (not in this repository): does the sidecar's work without a language model.
// One agent turn per prompt by a fixed rule instead of a model: the tool named by requiredTool, by a
// leading "/name" or by the first catalog tool name in the text is called with the first JSON object
// in the text as its args (a write tool asks confirm_request first; a "timeoutMs" in the args sets
// the call's deadline); with none, a plain reply built from the text. Also abort, steer, cards,
// compaction, kb_search and tool_debug.
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sidecar;

sealed class Turn
{
    public string PromptId, ConversationId, State = "thinking";
    public readonly CancellationTokenSource Cts = new();
    public readonly List<string> Steers = new();
    /// <summary>回复两段增量之间的间隔（毫秒）；提问里写 pace=N 可放慢，便于测试在回合进行中操作。</summary>
    public int DeltaMs = 8;
}

sealed partial class Connection
{
    readonly Dictionary<string, Turn> _turns = new();
    readonly Dictionary<string, List<JsonObject>> _kb = new();

    static string Js(JsonNode n) => n?.ToJsonString(Store.Json) ?? "null";

    string TurnState(string convId)
    {
        lock (_turns) return convId != null && _turns.TryGetValue(convId, out var t) ? t.State : "idle";
    }

    Task Status(string state, string convId) => Send("status", new JsonObject { ["state"] = state, ["conversationId"] = convId });

    Task Activity(string convId, string state, string reason = null) =>
        Send("conversation.activity", new JsonObject { ["conversationId"] = convId, ["state"] = state, ["reason"] = reason });

    static JsonObject Fail(string code, string message) => new() { ["ok"] = false, ["data"] = null, ["error"] = Err(code, message) };

    async Task StartTurn(string promptId, JsonObject p)
    {
        string text = p.Str("text", "");
        JsonObject save, conv;
        bool ready;
        lock (_store.Gate)
        {
            save = _store.Save(_saveKey);
            conv = p.Str("conversationId") is string cid ? Store.Conv(save, cid) : Store.Active(save);
            ready = _store.Ready;
        }
        var tool = PickTool(text, p.Str("requiredTool"), out string why);
        Turn turn = null;
        if (conv != null)
        {
            lock (_turns)
            {
                // 运行中收到插话：并入当前回合的回答。
                if (_turns.TryGetValue(conv.Str("id"), out var running) && p.Str("mode") == "steer") { running.Steers.Add(text); return; }
                if (running == null && ready && why == null)
                    _turns[conv.Str("id")] = turn = new Turn { PromptId = promptId, ConversationId = conv.Str("id"), DeltaMs = Pace(text) };
            }
        }
        if (turn != null) { _ = Task.Run(() => RunTurn(turn, save, conv, text, tool, !string.IsNullOrEmpty(p.Str("requiredTool")))); return; }
        var error = conv == null ? Err("conversation_not_found", "找不到会话 " + p.Str("conversationId"))
            : !ready ? Err("config_required", "尚未配置 API Key：当前供应商没有密钥")
            : why != null ? Err("tool_required", why) : Err("conversation_busy", "该会话正在回答");
        error["conversationId"] = conv?.Str("id");
        await Send("error", error, promptId);
    }

    async Task RunTurn(Turn t, JsonObject save, JsonObject conv, string text, JsonObject tool, bool required)
    {
        string convId = t.ConversationId, title = null;
        var reply = new StringBuilder();
        var steps = new JsonArray();
        var cards = new JsonArray();
        var links = new JsonArray();
        bool interrupted = false;
        try
        {
            lock (_store.Gate)
            {
                Store.History(conv).Add(new JsonObject { ["role"] = "user", ["text"] = text, ["timestamp"] = J.Now(), ["gameTime"] = "" });
                conv["updatedAt"] = J.Now();
                if (conv.Bool("autoTitle") && text.Trim().Length > 0)
                {
                    // 标题取第一条提问的首行。
                    conv["title"] = title = J.Clip(text.Trim().Split('\n')[0].Trim(), 24);
                    conv["autoTitle"] = false;
                }
                _store.Persist(save);
            }
            await Activity(convId, "running");
            if (title != null) await Send("conversation.updated", new JsonObject { ["conversationId"] = convId, ["title"] = title });
            await Status("thinking", convId);
            var args = FirstObject(text);
            string reasoning = tool != null ? "规则：调用 " + tool.Str("name") + (required ? "（requiredTool 指定）" : "") + "，参数 " + Js(args) + "。"
                : "规则：消息里没有点名可用的工具，直接按原文回复（" + text.Trim().Length + " 字）。";
            await Send("stream", new JsonObject { ["channel"] = "reasoning", ["delta"] = reasoning, ["conversationId"] = convId });
            steps.Add(new JsonObject { ["kind"] = "thinking", ["text"] = reasoning });
            string body = Plain(text);
            if (tool != null)
            {
                t.State = "tools";
                await Status("tools", convId);
                var res = await RunTool(tool, args, convId, t.Cts.Token);
                body = Describe(tool, args, res);
                steps.Add(new JsonObject
                {
                    ["kind"] = "tool", ["name"] = tool.Str("name"), ["args"] = Js(args), ["ok"] = res.Bool("ok"),
                    ["summary"] = res.Obj("data").Str("display") ?? res.Obj("error").Str("message") ?? "", ["detail"] = J.Clip(Js(res["data"]), 2000)
                });
                await Cards(tool.Str("name"), res, convId, cards, links);
                t.State = "thinking";
                await Status("thinking", convId);
            }
            await Stream(reply, body, convId, t.DeltaMs, t.Cts.Token);
            // 插话逐条并入；没有剩余插话时才在同一把锁里结束回合，免得漏掉。
            for (int i = 0; ; i++)
            {
                string steer;
                lock (_turns)
                {
                    if (i >= t.Steers.Count) { _turns.Remove(convId); break; }
                    steer = t.Steers[i];
                }
                await Stream(reply, "\n\n收到插话「" + J.Clip(steer.Trim(), 200) + "」，已并入本轮回答。", convId, t.DeltaMs, t.Cts.Token);
            }
        }
        catch (OperationCanceledException) { interrupted = true; }
        catch (Exception e) { reply.Append("\n\n[内部错误] " + e.Message); }
        finally
        {
            lock (_turns) if (_turns.TryGetValue(convId, out var cur) && cur == t) _turns.Remove(convId);
        }
        string final = reply.ToString();
        steps.Add(new JsonObject { ["kind"] = "text", ["text"] = final });
        lock (_store.Gate)
        {
            Store.History(conv).Add(new JsonObject
            {
                ["role"] = "assistant", ["text"] = interrupted ? final + "（已中断）" : final, ["timestamp"] = J.Now(), ["gameTime"] = "",
                ["steps"] = steps, ["cards"] = cards, ["linkCards"] = links
            });
            conv["updatedAt"] = J.Now();
            _store.Persist(save);
        }
        var msg = new JsonObject { ["final"] = true, ["conversationId"] = convId, ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = final }) };
        if (interrupted) msg["interrupted"] = true;
        await Send("message", msg, t.PromptId);
        if (!interrupted) await MaybeCompact(save, conv, convId);
        await Status("idle", convId);
        await Activity(convId, interrupted ? "idle" : "completed");
    }

    async Task Abort(string convId)
    {
        List<Turn> hit;
        lock (_turns) hit = _turns.Values.Where(t => convId == null || t.ConversationId == convId).ToList();
        foreach (var t in hit) { t.State = "aborting"; t.Cts.Cancel(); }
        if (hit.Count == 0) await Status("idle", convId);
    }

    static bool IsWord(char c) => char.IsAsciiLetterOrDigit(c) || c == '_';

    /// <summary>选工具：requiredTool，或开头的 /name，或正文里最先出现的（整词）已启用目录工具名。</summary>
    JsonObject PickTool(string text, string required, out string error)
    {
        error = null;
        var enabled = _catalog.Where(e => e.Bool("enabled")).ToList();
        if (!string.IsNullOrEmpty(required))
        {
            var e = enabled.Find(x => x.Str("name") == required);
            if (e == null) error = "工具 " + required + " 不可用（未提供或已禁用）";
            return e;
        }
        string lead = text.TrimStart().StartsWith("/") ? new string(text.TrimStart().Skip(1).TakeWhile(IsWord).ToArray()) : null;
        JsonObject best = enabled.Find(x => x.Str("name") == lead);
        int at = int.MaxValue;
        foreach (var e in best == null ? enabled : new())
        {
            string n = e.Str("name");
            for (int i = text.IndexOf(n, StringComparison.Ordinal); i >= 0 && i <= at; i = text.IndexOf(n, i + 1, StringComparison.Ordinal))
            {
                if ((i > 0 && IsWord(text[i - 1])) || (i + n.Length < text.Length && IsWord(text[i + n.Length]))) continue;
                if (i < at || n.Length > best.Str("name").Length) { best = e; at = i; }
                break;
            }
        }
        return best;
    }

    /// <summary>正文里第一个能解析的 JSON 对象；没有则 {}。</summary>
    static JsonObject FirstObject(string text)
    {
        for (int i = text.IndexOf('{'); i >= 0; i = text.IndexOf('{', i + 1))
        {
            try
            {
                var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(text[i..]));
                if (JsonNode.Parse(ref reader) is JsonObject o) return o;
            }
            catch (JsonException) { }
        }
        return new JsonObject();
    }

    string Plain(string text)
    {
        string t = text.Trim();
        var hits = _catalog.Where(e => e.Bool("enabled") && t.Contains(e.Str("label"))).Take(3).ToList();
        return "收到你的消息（" + t.Length + " 字）：「" + J.Clip(t, 200) + "」。\n" + (hits.Count > 0
            ? "提到了" + string.Join("、", hits.Select(e => "「" + e.Str("label") + "」（/" + e.Str("name") + "）")) + "：以 /工具名 开头再发一次即可调用。"
            : "这是没有语言模型的替身 sidecar：在消息里写出工具名（当前可用 " + _catalog.Count(e => e.Bool("enabled")) + " 个）并附一个 JSON 对象作参数，即可调用该工具。");
    }

    /// <summary>由工具结果生成回复：data.display 加上前几个字段。</summary>
    static string Describe(JsonObject tool, JsonObject args, JsonObject res)
    {
        var sb = new StringBuilder("「" + tool.Str("label") + "」（" + tool.Str("name") + (args.Count > 0 ? " " + Js(args) : "") + "）");
        if (!res.Bool("ok")) return sb + "没有完成：[" + res.Obj("error").Str("code", "unknown") + "] " + res.Obj("error").Str("message", "");
        sb.Append("的结果：");
        if (res["data"] is JsonObject d)
        {
            if (!string.IsNullOrEmpty(d.Str("display"))) sb.Append('\n').Append(d.Str("display"));
            foreach (var kv in d.Where(kv => kv.Key != "display").Take(8))
            {
                string v = kv.Value is JsonArray a ? a.Count + " 项" : kv.Value is JsonObject ? "{…}" : kv.Value is JsonValue jv && jv.TryGetValue(out string str) ? str : Js(kv.Value);
                sb.Append("\n- " + kv.Key + "：" + J.Clip(v, 80));
            }
        }
        else if (res["data"] != null) sb.Append('\n').Append(J.Clip(Js(res["data"]), 400));
        if (res["image"] is JsonObject img) sb.Append("\n（附图 " + img.Long("width") + "×" + img.Long("height") + "）");
        return sb.ToString();
    }

    /// <summary>提问里的 pace=N（1..2000 毫秒）；没有则 8。</summary>
    static int Pace(string text)
    {
        var m = System.Text.RegularExpressions.Regex.Match(text, @"\bpace=(\d{1,4})\b");
        return m.Success ? Math.Clamp(int.Parse(m.Groups[1].Value), 1, 2000) : 8;
    }

    async Task Stream(StringBuilder sb, string text, string convId, int deltaMs, CancellationToken ct)
    {
        for (int i = 0, n; i < text.Length; i += n)
        {
            ct.ThrowIfCancellationRequested();
            n = Math.Min(32, text.Length - i);
            if (char.IsHighSurrogate(text[i + n - 1]) && i + n < text.Length) n++;
            sb.Append(text, i, n);
            await Send("stream", new JsonObject { ["channel"] = "text", ["delta"] = text.Substring(i, n), ["conversationId"] = convId });
            await Task.Delay(deltaMs, ct);
        }
    }

    /// <summary>调一个工具：kb_search 在本进程；其余经 tool_call（写工具先 confirm_request，同一个 callId）。</summary>
    async Task<JsonObject> RunTool(JsonObject tool, JsonObject args, string convId, CancellationToken ct, bool isInternal = false)
    {
        string name = tool.Str("name"), callId = J.Id("call"), token = null;
        if (name == Catalog.KbSearch) return await KbSearch(args, convId, ct, isInternal);
        long risk = tool.Long("risk");
        if (risk > 0)
        {
            string requestId = J.Id("req");
            token = J.Id("tok");
            var req = new JsonObject
            {
                ["requestId"] = requestId, ["callId"] = callId, ["tool"] = name, ["risk"] = risk, ["title"] = "允许执行「" + tool.Str("label") + "」？",
                ["body"] = name + " " + Js(args), ["token"] = token, ["conversationId"] = convId
            };
            if (!string.IsNullOrEmpty(tool.Str("_modGuid"))) req["modGuid"] = tool.Str("_modGuid");
            await Activity(convId, "attention", "confirm");
            var answer = await Call("confirm:" + requestId, "confirm_request", req, 65000, ct);
            await Activity(convId, "running");
            if (answer == null) return Fail("timeout", "等待确认超时");
            if (answer.Str("decision") != "allow" || answer.Str("token") != token) return Fail("confirmation_denied", "玩家拒绝了这次操作");
        }
        // 参数里的 timeoutMs 定本次调用的时限（替身的规则：代替模型选的等待时长）。
        long asked = args.Long("timeoutMs");
        int timeout = (int)Math.Clamp(asked > 0 ? asked : tool.Long("_timeoutMs") > 0 ? tool.Long("_timeoutMs") : name.StartsWith("game_export_") ? 30000 : 15000, 500, 30000);
        var call = new JsonObject { ["callId"] = callId, ["name"] = name, ["args"] = args.DeepClone(), ["risk"] = risk, ["timeoutMs"] = timeout, ["conversationId"] = convId };
        if (token != null) call["token"] = token;
        if (isInternal) call["internal"] = true;
        return await Call("tool:" + callId, "tool_call", call, timeout + 5000, ct) ?? Fail("timeout", "等待 tool_result 超时");
    }

    /// <summary>game_copy_blueprint 存了文件 → blueprint_card；game_tether_add → link_card。</summary>
    async Task Cards(string name, JsonObject res, string convId, JsonArray cards, JsonArray links)
    {
        var d = res.Obj("data");
        bool blueprint = name == "game_copy_blueprint" && d.Bool("saved"), link = name == "game_tether_add" && !string.IsNullOrWhiteSpace(d.Str("name"));
        if (!res.Bool("ok") || !(blueprint || link)) return;
        var card = new JsonObject { ["conversationId"] = convId };
        foreach (string k in blueprint ? new[] { "path", "relPath", "fileName", "name", "buildings", "width", "height", "author", "version", "attributes", "description", "source" }
            : new[] { "kind", "planetId", "buildingId", "veinId", "name", "subtitle", "description", "iconLabel" })
            if (d[k] != null) card[k] = d[k].DeepClone();
        if (blueprint) card["itemId"] = d.Long("iconItemId");
        (blueprint ? cards : links).Add(card.DeepClone());
        await Send(blueprint ? "blueprint_card" : "link_card", card);
    }

    /// <summary>历史超过阈值时把较早的部分压成一条摘要；原消息留在 compactions 里供撤销。</summary>
    async Task MaybeCompact(JsonObject save, JsonObject conv, string convId)
    {
        JsonObject ev = null;
        lock (_store.Gate)
        {
            var h = Store.History(conv);
            int limit = _store.CompactAfter(_o.CompactAfter);
            if (h.Count > limit)
            {
                int n = h.Count - limit / 2;
                long Tokens(IEnumerable<JsonNode> ms) => ms.Sum(m => Encoding.UTF8.GetByteCount(m.Str("text", ""))) / 4 + 1;
                var old = h.Take(n).Select(m => m.DeepClone()).ToArray();
                var asked = old.Where(m => m.Str("role") == "user").Select(m => J.Clip(m.Str("text"), 30)).ToList();
                string id = J.Id("cmp"), summary = "已压缩较早的 " + n + " 条消息（其中提问 " + asked.Count + " 条）：" + string.Join("；", asked.Take(6)) + (asked.Count > 6 ? "；…" : "");
                long before = Tokens(h);
                for (int i = 0; i < n; i++) h.RemoveAt(0);
                long after = Tokens(h) + Encoding.UTF8.GetByteCount(summary) / 4;
                ev = new JsonObject
                {
                    ["summary"] = summary, ["compactionId"] = id, ["conversationId"] = convId, ["timestamp"] = J.Now(),
                    ["tokensBefore"] = before, ["estimatedTokensAfter"] = after, ["reason"] = "threshold"
                };
                h.Insert(0, new JsonObject
                {
                    ["role"] = "assistant", ["kind"] = "compaction", ["compactionId"] = id, ["text"] = summary, ["timestamp"] = J.Now(), ["gameTime"] = "",
                    ["tokensBefore"] = before, ["estimatedTokensAfter"] = after
                });
                (conv.Obj("compactions") ?? (JsonObject)(conv["compactions"] = new JsonObject()))[id] = new JsonArray(old);
                _store.Persist(save);
            }
        }
        if (ev == null) return;
        await Status("compacting", convId);
        await Send("context.compacted", ev);
    }

    // ================= kb_search =================

    async Task<JsonObject> KbSearch(JsonObject args, string convId, CancellationToken ct, bool isInternal)
    {
        var activity = new JsonObject { ["callId"] = J.Id("kb"), ["conversationId"] = convId, ["phase"] = "start", ["name"] = Catalog.KbSearch, ["args"] = Js(args) };
        // 内部调用（调试）不属于可见回合，不发 tool_activity。
        if (!isInternal) await Send("tool_activity", (JsonObject)activity.DeepClone());
        string query = (args.Str("query") ?? args.Str("q") ?? "").Trim();
        var (rows, error) = query.Length == 0 ? (null, "缺少 query") : await KbRows(convId, ct);
        JsonObject res = error != null ? Fail(query.Length == 0 ? "invalid_args" : "tool_unavailable", error) : null;
        if (res == null)
        {
            string[] terms = query.ToLowerInvariant().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var hits = rows.Select(r =>
            {
                string title = r.Str("name") ?? r.Str("title") ?? "", hay = string.Join(" ", r.Select(kv => kv.Value is JsonValue ? kv.Value.ToString() : "")).ToLowerInvariant();
                return (r, title, score: terms.Sum(t => (title.ToLowerInvariant().Contains(t) ? 2 : 0) + (hay.Contains(t) ? 1 : 0)));
            }).Where(x => x.score > 0).OrderByDescending(x => x.score).Take((int)Math.Clamp(args.Long("limit", 5), 1, 20)).ToList();
            string display = "在 " + rows.Count + " 条导出数据里" + (hits.Count == 0 ? "没有找到「" + query + "」" : "找到 " + hits.Count + " 条与「" + query + "」相关：")
                + string.Concat(hits.Select(x => "\n- [" + x.r.Str("_source") + " #" + x.r["id"] + "] " + x.title + (string.IsNullOrEmpty(x.r.Str("body")) ? "" : "：" + J.Clip(x.r.Str("body"), 80))));
            res = new JsonObject
            {
                ["ok"] = true, ["data"] = new JsonObject
                {
                    ["display"] = display, ["query"] = query,
                    ["hits"] = new JsonArray(hits.Select(x => (JsonNode)new JsonObject { ["source"] = x.r.Str("_source"), ["id"] = x.r["id"]?.DeepClone(), ["title"] = x.title }).ToArray())
                }
            };
        }
        activity["phase"] = "end";
        activity["ok"] = res.Bool("ok");
        activity["summary"] = res.Bool("ok") ? res.Obj("data").Arr("hits").Count + " 条" : res.Obj("error").Str("message");
        activity["detail"] = res.Obj("data").Str("display") ?? "";
        if (!isInternal) await Send("tool_activity", activity);
        return res;
    }

    /// <summary>经内部 tool_call 取 game_export_prototypes（items/recipes/techs）与 game_export_text 的行，按存档缓存。</summary>
    async Task<(List<JsonObject>, string)> KbRows(string convId, CancellationToken ct)
    {
        string key = _saveKey ?? "_", error = null;
        lock (_kb) if (_kb.TryGetValue(key, out var cached)) return (cached, null);
        var rows = new List<JsonObject>();
        foreach (var (name, set) in new[] { ("game_export_prototypes", "items"), ("game_export_prototypes", "recipes"), ("game_export_prototypes", "techs"), ("game_export_text", null) })
        {
            var tool = _catalog.Find(e => e.Str("name") == name);
            if (tool == null) { error ??= name + " 不可用"; continue; }
            for (int offset = 0, page = 0; page < 40; page++)
            {
                var a = new JsonObject { ["offset"] = offset, ["limit"] = 500 };
                if (set != null) a["set"] = set;
                var r = await RunTool(tool, a, convId, ct, true);
                if (!r.Bool("ok")) { error ??= name + "：" + r.Obj("error").Str("message"); break; }
                var got = r.Obj("data").Arr("rows")?.OfType<JsonObject>().ToList() ?? new();
                foreach (var row in got)
                {
                    var c = (JsonObject)row.DeepClone();
                    c["_source"] = set ?? row.Str("kind", "text");
                    rows.Add(c);
                }
                offset += got.Count;
                if (got.Count == 0 || r.Obj("data").Bool("done", true)) break;
            }
        }
        if (rows.Count == 0) return (rows, error ?? "没有可搜索的导出数据");
        lock (_kb) _kb[key] = rows;
        return (rows, null);
    }

    // ================= tool_debug =================

    async Task Debug(string id, JsonObject p)
    {
        try
        {
            if (!_o.DebugTools) { await Send("error", Err("debug_disabled", "sidecar 未以 --debug-tools 启动"), id); return; }
            string name = (p.Str("name") ?? "").Trim().TrimStart('/'), convId;
            var args = p.Obj("args")?.DeepClone() as JsonObject ?? new();
            var tool = _catalog.Find(e => e.Str("name") == name);
            lock (_store.Gate) convId = Store.Active(_store.Save(_saveKey)).Str("id");
            var sw = Stopwatch.StartNew();
            var res = tool == null ? Fail("tool_not_found", "没有这个工具：" + name) : await RunTool(tool, args, convId, _life.Token, true);
            var o = new JsonObject
            {
                ["ok"] = res.Bool("ok"), ["tool"] = name, ["source"] = tool == null ? "unknown" : name == Catalog.KbSearch ? "sidecar" : "game",
                ["durationMs"] = sw.ElapsedMilliseconds, ["content"] = tool == null ? res.Obj("error").Str("message") : Describe(tool, args, res),
                ["details"] = res["data"]?.DeepClone(), ["truncated"] = res.Obj("meta").Bool("truncated"), ["error"] = res["error"]?.DeepClone()
            };
            if (res["image"] is JsonObject img)
                o["image"] = new JsonObject { ["mimeType"] = img.Str("mimeType"), ["width"] = img.Long("width"), ["height"] = img.Long("height"), ["bytes"] = img.Str("data", "").Length * 3L / 4 };
            await Send("tool_debug_result", o, id);
        }
        catch (Exception e) { await Send("error", Err("internal", "tool_debug：" + e.Message), id); }
    }
}
