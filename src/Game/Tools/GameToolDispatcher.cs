/*
 * Routes tool calls by name to registered handlers, or to tools declared in mod manifests, and
 * runs their jobs cooperatively across frames. Begin validates the call, checks a five-second read
 * cache keyed by save, name and canonicalised arguments, then starts the job and parks it in the
 * active list. Tick must be called each frame to step those jobs within a millisecond budget,
 * enforce deadlines and report outcomes through a callback. Finished read results are cached,
 * finished write results clear the whole cache, and CancelAll or leaving the save flushes every
 * pending call with an error outcome.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using DallaTor.Common.Json;
using DallaTor.Common.Protocol;

namespace DallaTor.Game.Tools;

internal sealed class GameToolDispatcher
{
    /// <summary>只读结果缓存有效期。</summary>
    private const int CacheTtlMs = 5000;

    /// <summary>
    /// AtMs is taken from NowMs when the result is stored and is measured against CacheTtlMs in
    /// Begin; SaveKey must also equal the current save for a hit.
    /// </summary>
    private sealed class CachedResult
    {
        public GameToolJobResult Result;
        public long AtMs; // Stopwatch 毫秒
        public string SaveKey;
    }

    /// <summary>
    /// One in-flight job; DeadlineMs is StartMs plus TimeoutMs, and StartTick is the game tick at
    /// Begin, later reported as tickAtStart.
    /// </summary>
    private sealed class ActiveCall
    {
        public string CallId;
        public string Name;
        public IGameToolJob Job;
        public int TimeoutMs;
        public long DeadlineMs; // Stopwatch 毫秒
        public long StartTick;
        public long StartMs;
        public string SaveKey;
        public string CacheKey;
    }

    private readonly ManualLogSource _log;
    /// <summary>
    /// Keyed ordinally, so tool names match case-sensitively; registering a second handler under
    /// the same name replaces the first.
    /// </summary>
    private readonly Dictionary<string, IGameToolHandler> _handlers = new Dictionary<string, IGameToolHandler>(StringComparer.Ordinal);
    private readonly Dictionary<string, CachedResult> _cache = new Dictionary<string, CachedResult>(StringComparer.Ordinal);
    private readonly List<ActiveCall> _active = new List<ActiveCall>();
    /// <summary>
    /// Begin rejects new calls as busy once this many jobs are pending, and this is checked before
    /// the cache, so even a call that would hit the cache is refused.
    /// </summary>
    private const int MaxActiveCalls = 4;

    public GameToolDispatcher(ManualLogSource log)
    {
        _log = log;
        Register(new OverviewTool());
        Register(new PlayerTool());
        Register(new PlanetTool());
        Register(new PowerTool());
        Register(new ResearchTool());
        Register(new ProductionTool());
        Register(new ExportPrototypesTool());
        Register(new ExportTextTool());
        Register(new EntityTool());
        Register(new EntitiesTool());
        Register(new ProgressTool());
        Register(new CaptureViewTool());
        Register(new AnalyzeAreaTool());
        Register(new RenderLayoutTool());
        Register(new CopyBlueprintTool());
        Register(new TraceLineTool());
        Register(new PlanetsTool());
        Register(new LogisticsTool());
        Register(new PlaceMarkerTool());
        Register(new OpenPanelTool());
        Register(new SetResearchTool());
        Register(new DropItemTool());
        Register(new SetRecipeTool());
        Register(new SetAssemblerBatchTool());
        Register(new StorageSetFilterTool());
        Register(new StorageSetLimitTool());
        Register(new StorageMoveTool());
        Register(new StorageDepositTool());
        Register(new StorageWithdrawTool());
        Register(new FeedInputTool());
        Register(new TetherAddTool());
        Register(new TetherClearTool());
        Register(new TetherListTool());
        Register(new GameTodoTemplatesTool());
        Register(new GameTodoListTool());
        Register(new GameTodoAddTool());
        Register(new GameTodoRemoveTool());
        Register(new TodoWriteTool());
        Register(new TakeOutputTool());
        Register(new UndoLastWriteTool());
        Register(new ModsListTool());
        Register(new ModsConfigListTool());
        Register(new ModsConfigGetTool());
        Register(new ModsConfigSetTool());
        Register(new ModsApiListTool());
        Register(new ModsAdapterCreateTool());
        Register(new ModsAdapterDeleteTool());
        Register(new UiSnapshotTool());
        Register(new UiClickTool());
    }

    /// <summary>写操作执行完毕后丢弃只读缓存，避免 dump/analyze 在 5 秒窗口内读到改写前的状态。</summary>
    private static bool InvalidatesReadCache(string name)
    {
        // Every write tool per Protocol.IsWriteTool, plus game_todo_write, skips the cache lookup
        // in Begin and, on a successful finish, clears the whole cache.
        return IsWriteTool(name) || string.Equals(name, "game_todo_write", StringComparison.Ordinal);
    }

    private static bool IsWriteTool(string name)
    {
        return Protocol.IsWriteTool(name);
    }

    private void Register(IGameToolHandler handler)
    {
        // Handlers with a null or empty name are dropped without any log entry.
        if (handler == null || string.IsNullOrEmpty(handler.Name)) return;
        _handlers[handler.Name] = handler;
    }

    /// <summary>正在执行（已开始但尚未完成）的工具调用数。</summary>
    public int PendingCount { get { return _active.Count; } }

    /// <summary>开始一次调用。返回非 null 表示立即完成（错误/缓存命中），null 表示异步进行中。</summary>
    public GameToolOutcome Begin(string callId, string name, JsonValue args, int timeoutMs)
    {
        // Missing or non-object arguments become an empty object, so handlers and the cache key
        // always see an object.
        if (args == null || !args.IsObject) args = JsonValue.NewObject();
        if (!GameRefs.IsRunning)
        {
            return Error(callId, name, "not_in_game", "当前没有进入存档（或游戏仍在加载）");
        }
        IGameToolHandler handler;
        if (!_handlers.TryGetValue(name, out handler))
        {
            BepInEx.PluginInfo modInfo;
            // Names not registered here are looked up in the mod manifests on every call, and a
            // fresh ManifestToolHandler is built for each one.
            if (ModManifest.TryResolve(name, out modInfo, out ManifestTool manifestTool))
            {
                handler = new ManifestToolHandler(name, modInfo, manifestTool);
            }
            else
            {
                return Error(callId, name, "tool_not_found", "未知工具：" + name);
            }
        }
        if (_active.Count >= MaxActiveCalls)
        {
            return Error(callId, name, "busy", "同时执行的工具过多，请串行调用");
        }

        string saveKey = GameRefs.CurrentSaveKey() ?? string.Empty;
        string cacheKey = BuildCacheKey(name, args, saveKey);
        long now = NowMs();
        // Export tools and cache-invalidating tools always run fresh. Entries live for CacheTtlMs
        // inclusive: a result stored at 10,000 ms is served at 15,000 ms but not at 15,001 ms.
        if (name != "game_export_prototypes" && name != "game_export_text" && !InvalidatesReadCache(name))
        {
            CachedResult cached;
            if (_cache.TryGetValue(cacheKey, out cached) && cached.SaveKey == saveKey && now - cached.AtMs <= CacheTtlMs)
            {
                // A hit reports zero elapsed time and the current tick as both start and end tick,
                // with cached set in the meta.
                return Success(callId, name, cached.Result, 0, GameMain.gameTick, GameMain.gameTick, cached: true);
            }
        }

        IGameToolJob job;
        try
        {
            // Exceptions thrown while starting are treated as bad arguments and become an
            // immediate invalid_args error; nothing is added to the active list.
            job = handler.Start(args);
        }
        catch (Exception ex)
        {
            _log?.LogWarning("[tool] " + name + " 参数/初始化失败：" + ex.Message);
            return Error(callId, name, "invalid_args", ex.Message);
        }
        if (job == null)
        {
            return Error(callId, name, "invalid_args", "工具参数无效");
        }

        // A positive caller timeout overrides the handler default; e.g. 0 for game_get_production
        // gives 12000 ms, so the deadline becomes now plus 12000.
        int effectiveTimeout = timeoutMs > 0 ? timeoutMs : handler.TimeoutMs;
        _active.Add(new ActiveCall
        {
            CallId = callId,
            Name = name,
            Job = job,
            TimeoutMs = effectiveTimeout,
            DeadlineMs = now + effectiveTimeout,
            StartTick = GameMain.gameTick,
            StartMs = now,
            SaveKey = saveKey,
            CacheKey = cacheKey
        });
        _log?.LogInfo(string.Format("[tool] 开始 {0} callId={1} timeout={2}ms", name, callId, effectiveTimeout));
        // Null tells the caller that the outcome will arrive later through the onDone callback
        // passed to Tick.
        return null;
    }

    /// <summary>每个循环帧调用一次，在时间预算内推进进行中的调用。</summary>
    public void Tick(int budgetMs, Action<GameToolOutcome> onDone)
    {
        if (_active.Count == 0) return;
        if (!GameRefs.IsRunning)
        {
            // 游戏退出存档：取消全部进行中的调用。
            ActiveCall[] snapshot = _active.ToArray();
            // The list is cleared before any callback runs, so a callback that calls Begin or
            // CancelAll sees an empty list instead of the calls still being failed.
            _active.Clear();
            foreach (ActiveCall call in snapshot)
            {
                SafeDone(onDone, Error(call.CallId, call.Name, "not_in_game", "游戏已退出存档"));
            }
            return;
        }

        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Walking from the end lets RemoveAt(i) drop a call without shifting the entries still to
        // be visited.
        for (int i = _active.Count - 1; i >= 0; i--)
        {
            ActiveCall call = _active[i];
            // Deadlines are checked only for calls the loop reaches; once the budget breaks the
            // loop, calls at lower indices wait for a later frame for both stepping and timeout.
            if (NowMs() >= call.DeadlineMs)
            {
                _active.RemoveAt(i);
                SafeDone(onDone, Error(call.CallId, call.Name, "timeout", string.Format("工具 {0} 在 {1}ms 内未完成", call.Name, call.TimeoutMs)));
                continue;
            }
            int remaining = budgetMs - (int)sw.ElapsedMilliseconds;
            if (remaining <= 0) break; // 预算用尽，剩余调用留给下一帧
            bool done;
            try
            {
                // Each job gets whatever remains of the frame budget, at least 1 ms; e.g. a budget
                // of 8 with 6 ms already spent passes 2.
                done = call.Job.Step(Math.Max(1, remaining));
            }
            catch (Exception ex)
            {
                _active.RemoveAt(i);
                _log?.LogError(string.Format("[tool] {0} 执行异常：{1}", call.Name, ex));
                SafeDone(onDone, Error(call.CallId, call.Name, "internal", ex.Message));
                continue;
            }
            if (done)
            {
                // The call is removed before Finish, so a Finish exception still takes it off the
                // list and produces an internal error without touching the cache.
                _active.RemoveAt(i);
                GameToolJobResult result;
                try
                {
                    result = call.Job.Finish();
                }
                catch (Exception ex)
                {
                    _log?.LogError(string.Format("[tool] {0} 组装结果异常：{1}", call.Name, ex));
                    SafeDone(onDone, Error(call.CallId, call.Name, "internal", ex.Message));
                    continue;
                }
                long elapsed = NowMs() - call.StartMs;
                GameToolOutcome outcome = Success(call.CallId, call.Name, result, elapsed, call.StartTick, GameMain.gameTick, false);
                _log?.LogInfo(string.Format("[tool] 完成 {0} callId={1} elapsed={2}ms", call.Name, call.CallId, elapsed) + " truncated=" + (result.Truncated ? "true" : "false"));
                // Write results clear the cache only when they finish successfully, so a write
                // that fails or times out leaves earlier read results in place.
                if (InvalidatesReadCache(call.Name)) _cache.Clear();
                // The stored entry is timed from completion, not from Begin, so its five-second
                // lifetime starts when the result becomes available.
                if (call.Name != "game_export_prototypes" && call.Name != "game_export_text" && !InvalidatesReadCache(call.Name))
                    _cache[call.CacheKey] = new CachedResult { Result = result, AtMs = NowMs(), SaveKey = call.SaveKey };
                SafeDone(onDone, outcome);
            }
            else if (budgetMs - (int)sw.ElapsedMilliseconds <= 0)
            {
                // 预算被它用尽：移到队首，下一帧先推进其余调用，免得较早的调用一直轮不到而超时。
                _active.RemoveAt(i);
                // Because the loop runs from the last index down to 0, a call placed at index 0 is
                // stepped last in the next frame, after every other pending call.
                _active.Insert(0, call);
                break;
            }
        }
    }

    /// <summary>取消所有进行中的调用。</summary>
    public void CancelAll(string reason, Action<GameToolOutcome> onDone = null)
    {
        // As in Tick, the list is emptied before any callback runs; without onDone the calls are
        // only logged and no outcome is delivered.
        if (_active.Count == 0) return;
        ActiveCall[] snapshot = _active.ToArray();
        _active.Clear();
        foreach (ActiveCall call in snapshot)
        {
            _log?.LogInfo("[tool] 取消 " + call.Name + " callId=" + call.CallId + "：" + reason);
            if (onDone != null) SafeDone(onDone, Error(call.CallId, call.Name, "cancelled", reason));
        }
    }

    /// <summary>清空只读缓存。</summary>
    public void ClearCache()
    {
        _cache.Clear();
    }

    private void SafeDone(Action<GameToolOutcome> onDone, GameToolOutcome outcome)
    {
        try
        {
            // Callback exceptions are logged and swallowed so that one failing consumer cannot
            // abort the Tick loop or leave calls half-removed.
            if (onDone != null) onDone(outcome);
        }
        catch (Exception ex)
        {
            _log?.LogError(string.Format("[tool] 完成回调异常：{0}", ex));
        }
    }

    private GameToolOutcome Success(string callId, string name, GameToolJobResult result, long elapsedMs, long tickAtStart, long tickAtEnd, bool cached)
    {
        JsonValue data = result != null ? result.Data : null;
        if (data == null) data = JsonValue.NewObject();
        // The summary comes from the handler's display field, such as the one ProductionTool
        // builds; a missing field gives an empty summary.
        string display = data["display"].AsString(string.Empty);
        JsonValue meta = BuildMeta(name, tickAtStart, tickAtEnd, result, elapsedMs);
        if (cached) meta.Set("cached", true);
        return new GameToolOutcome { CallId = callId, Name = name, Ok = true, Data = data, Meta = meta, Summary = display, Image = result != null ? result.Image : null, ElapsedMs = elapsedMs };
    }

    private GameToolOutcome Error(string callId, string name, string code, string message)
    {
        // Outside a running game the tick falls back to 0, and gameTick, tickAtStart and tickAtEnd
        // all hold the same value.
        long tick = GameRefs.IsRunning ? GameMain.gameTick : 0L;
        JsonValue meta = JsonValue.NewObject();
        meta.Set("gameTick", tick);
        meta.Set("saveKey", GameRefs.CurrentSaveKey() ?? string.Empty);
        meta.Set("tool", name);
        meta.Set("tickAtStart", tick);
        meta.Set("tickAtEnd", tick);
        meta.Set("truncated", false);
        meta.Set("elapsedMs", 0);
        return new GameToolOutcome { CallId = callId, Name = name, Ok = false, Data = JsonValue.Null, ErrorCode = code, ErrorMessage = message ?? string.Empty, Meta = meta, Summary = message ?? string.Empty, ElapsedMs = 0 };
    }

    private static JsonValue BuildMeta(string name, long tickAtStart, long tickAtEnd, GameToolJobResult result, long elapsedMs)
    {
        JsonValue meta = JsonValue.NewObject();
        meta.Set("tool", name);
        meta.Set("gameTick", tickAtEnd);
        meta.Set("saveKey", GameRefs.CurrentSaveKey() ?? string.Empty);
        meta.Set("tickAtStart", tickAtStart);
        meta.Set("tickAtEnd", tickAtEnd);
        meta.Set("elapsedMs", elapsedMs);
        meta.Set("truncated", result != null && result.Truncated);
        // nextOffset is written only when it is non-negative; ProductionTool passes -1 when there
        // is no further page.
        if (result != null && result.NextOffset >= 0) meta.Set("nextOffset", result.NextOffset);
        return meta;
    }

    private static string BuildCacheKey(string name, JsonValue args, string saveKey)
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder(128);
        sb.Append(saveKey).Append('|').Append(name).Append('|');
        WriteCanonical(args, sb);
        return sb.ToString();
    }

    private static void WriteCanonical(JsonValue value, System.Text.StringBuilder sb)
    {
        // Canonical form: object keys are sorted ordinally and written unquoted, arrays keep their
        // order, and scalars use ToJson, so {b:1,a:2} and {a:2,b:1} give the same cache key.
        if (value == null || value.IsNull)
        {
            sb.Append("null");
            return;
        }
        switch (value.Kind)
        {
            case JsonKind.Object:
            {
                // 键名排序后序列化，保证同参数不同键顺序时结果一致（缓存键稳定）。
                List<System.Collections.Generic.KeyValuePair<string, JsonValue>> pairs = new List<System.Collections.Generic.KeyValuePair<string, JsonValue>>();
                foreach (System.Collections.Generic.KeyValuePair<string, JsonValue> member in value.Members) pairs.Add(member);
                pairs.Sort(delegate(System.Collections.Generic.KeyValuePair<string, JsonValue> a, System.Collections.Generic.KeyValuePair<string, JsonValue> b) { return string.CompareOrdinal(a.Key, b.Key); });
                sb.Append('{');
                for (int i = 0; i < pairs.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(pairs[i].Key).Append(':');
                    WriteCanonical(pairs[i].Value, sb);
                }
                sb.Append('}');
                return;
            }
            case JsonKind.Array:
                sb.Append('[');
                bool first = true;
                foreach (JsonValue item in value.Items)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteCanonical(item, sb);
                }
                sb.Append(']');
                return;
            default:
                sb.Append(value.ToJson());
                return;
        }
    }

    private static long NowMs()
    {
        // Converts Stopwatch ticks to milliseconds; e.g. a timestamp of 25,000,000 at a frequency
        // of 10,000,000 yields 2500.
        return (long)(System.Diagnostics.Stopwatch.GetTimestamp() * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
    }
}
