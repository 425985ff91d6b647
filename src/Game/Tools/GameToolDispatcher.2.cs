/*
 * Runs tool calls on the main thread. Begin either answers a call at once or queues the handler's
 * job. It answers at once with an error, or with a result cached for the same save key, tool name
 * and canonicalised args for up to five seconds. Tick steps the queued jobs within a millisecond
 * budget. It turns each finished, failing or expired job into an outcome passed to the caller's
 * callback, and it stores successful results in the cache, except those of the two export tools.
 * CancelAll and a Tick run outside a game empty the queue and report every call that was still in
 * it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using DallaTor.Common.Json;

namespace DallaTor.Game.Tools
{
    /// <summary>
    /// §3.14 — registry, cache, active-job queue, timeouts, cancellation.
    /// Main thread only. Socket thread never touches this.
    /// </summary>
    internal sealed class GameToolDispatcher
    {
        /// <summary>
        /// May be null; every use goes through the null-conditional operator, so a null log only
        /// silences logging.
        /// </summary>
        private readonly ManualLogSource _log;
        /// <summary>
        /// Keyed by each handler's Name with ordinal comparison; Register writes through the
        /// indexer, so a later handler with the same name replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, IGameToolHandler> _handlers =
            new Dictionary<string, IGameToolHandler>(StringComparer.Ordinal);

        /// <summary>
        /// AtMs is the NowMs value when the result was stored and is compared against CacheTtlMs on
        /// lookup; SaveKey is compared again on a hit.
        /// </summary>
        private sealed class CachedResult
        {
            public GameToolJobResult Result;
            public long AtMs;
            public string SaveKey;
        }
        /// <summary>
        /// Entries are only overwritten by a later result for the same key or dropped by
        /// ClearCache; an expired entry stays in the dictionary and is simply ignored by Begin.
        /// </summary>
        private readonly Dictionary<string, CachedResult> _cache =
            new Dictionary<string, CachedResult>(StringComparer.Ordinal);

        /// <summary>
        /// DeadlineMs is StartMs plus TimeoutMs in NowMs units. StartTick feeds tickAtStart in the
        /// reply meta. CacheKey is taken at Begin, so the result is stored under the args the call
        /// started with.
        /// </summary>
        private sealed class ActiveCall
        {
            public string CallId;
            public string Name;
            public IGameToolJob Job;
            public int TimeoutMs;
            public long DeadlineMs;
            public long StartTick;
            public long StartMs;
            public string SaveKey;
            public string CacheKey;
        }
        /// <summary>
        /// Tick walks this list from the end, so the last element is stepped first; a job that uses
        /// up the budget is moved to index 0.
        /// </summary>
        private readonly List<ActiveCall> _active = new List<ActiveCall>();

        /// <summary>
        /// A result stored at NowMs 10000 is served until 15000 inclusive; a call at 15001 starts a
        /// new job.
        /// </summary>
        private const int CacheTtlMs = 5000;
        /// <summary>
        /// Checked only in Begin, before the cache lookup.
        /// </summary>
        private const int MaxActiveCalls = 4;

        /// <summary>
        /// Register skips a null handler or one with an empty name, so the tool set is whatever
        /// survives those checks.
        /// </summary>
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
        }

        private void Register(IGameToolHandler handler)
        {
            if (handler == null || string.IsNullOrEmpty(handler.Name)) return;
            _handlers[handler.Name] = handler;
        }

        /// <summary>
        /// Calls queued by Begin whose outcome has not yet been handed to a callback.
        /// </summary>
        public int PendingCount { get { return _active.Count; } }

        /// <summary>
        /// Validate + start a call. Returns the outcome immediately for invalid
        /// calls or cache hits; otherwise registers the job and returns null
        /// (caller waits for the outcome via the callback).
        /// </summary>
        public GameToolOutcome Begin(string callId, string name, JsonValue args, int timeoutMs)
        {
            // Null or non-object args become an empty object, so handlers and BuildCacheKey always
            // see an object; an array argument is treated like {}.
            args = args != null && args.IsObject ? args : JsonValue.NewObject();

            if (!GameRefs.IsRunning)
                return Error(callId, name, "not_in_game", "当前没有进入存档（或游戏仍在加载）");

            IGameToolHandler handler;
            if (!_handlers.TryGetValue(name, out handler))
                return Error(callId, name, "tool_not_found", "未知工具：" + name);

            // Because this check comes before the cache lookup, a fifth call is refused as busy
            // even when a fresh cached result exists for it.
            if (_active.Count >= MaxActiveCalls)
                return Error(callId, name, "busy", "同时执行的工具过多，请串行调用");

            // The save key is both part of the cache key and compared on the hit, so a result
            // computed in one save is never served in another.
            string saveKey = GameRefs.CurrentSaveKey() ?? string.Empty;
            string cacheKey = BuildCacheKey(name, args, saveKey);
            long now = NowMs();
            CachedResult cached;
            // The export tools skip the cache here and are never stored in Tick. A hit reports 0
            // ms elapsed and the current tick as both start and end, with meta.cached set.
            if (name != "game_export_prototypes" && name != "game_export_text" &&
                _cache.TryGetValue(cacheKey, out cached) &&
                cached.SaveKey == saveKey && now - cached.AtMs <= CacheTtlMs)
            {
                return Success(callId, name, cached.Result, 0, GameMain.gameTick,
                               GameMain.gameTick, true);
            }

            IGameToolJob job;
            // Any exception from Start, not only ArgumentException, is reported as invalid_args
            // with its message; a null job gets the same code.
            try { job = handler.Start(args); }
            catch (Exception e)
            {
                _log?.LogWarning("[tool] " + name + " 参数/初始化失败：" + e.Message);
                return Error(callId, name, "invalid_args", e.Message);
            }
            if (job == null)
                return Error(callId, name, "invalid_args", "工具参数无效");

            // A positive per-call timeout overrides the handler default; timeoutMs 0 with a
            // handler value of 12000 gives a deadline of now + 12000.
            int limit = timeoutMs > 0 ? timeoutMs : handler.TimeoutMs;
            _active.Add(new ActiveCall
            {
                CallId = callId,
                Name = name,
                Job = job,
                TimeoutMs = limit,
                DeadlineMs = now + limit,
                StartTick = GameMain.gameTick,
                StartMs = now,
                SaveKey = saveKey,
                CacheKey = cacheKey
            });
            _log?.LogInfo("[tool] 开始 " + name + " callId=" + callId + " timeout=" + limit + "ms");
            // Null means queued: the outcome arrives later through the callback passed to Tick or
            // CancelAll.
            return null;
        }

        /// <summary>
        /// Drive active jobs for up to <paramref name="budgetMs"/> of main-thread time.
        /// Completed (or errored, or cancelled) calls are handed to <paramref name="onDone"/>.
        /// </summary>
        public void Tick(int budgetMs, Action<GameToolOutcome> onDone)
        {
            if (_active.Count == 0) return;

            // The list is copied and cleared before any callback runs, so each callback already
            // sees an empty queue.
            if (!GameRefs.IsRunning)
            {
                ActiveCall[] snapshot = _active.ToArray();
                _active.Clear();
                foreach (ActiveCall a in snapshot)
                    SafeDone(onDone, Error(a.CallId, a.Name, "not_in_game", "游戏已退出存档"));
                return;
            }

            Stopwatch sw = Stopwatch.StartNew();
            // Iterating backwards keeps RemoveAt(i) from shifting elements that have not been
            // visited yet.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                ActiveCall a = _active[i];
                // The deadline is checked before the budget, so a job that has expired is reported
                // without being stepped again.
                if (NowMs() >= a.DeadlineMs)
                {
                    _active.RemoveAt(i);
                    SafeDone(onDone, Error(a.CallId, a.Name, "timeout",
                        "工具 " + a.Name + " 在 " + a.TimeoutMs + "ms 内未完成"));
                    continue;
                }
                // Once the budget is spent, the loop stops, and jobs at lower indexes wait for the
                // next Tick, including any deadline check.
                int remaining = budgetMs - (int)sw.ElapsedMilliseconds;
                if (remaining <= 0) break;

                bool done;
                // An exception from Step removes only this job and reports it as internal; the
                // other jobs keep running.
                try { done = a.Job.Step(Math.Max(1, remaining)); }
                catch (Exception e)
                {
                    _active.RemoveAt(i);
                    _log?.LogError("[tool] " + a.Name + " 执行异常：" + e);
                    SafeDone(onDone, Error(a.CallId, a.Name, "internal", e.Message));
                    continue;
                }

                // The job is removed before Finish, so an exception while building the result
                // still drops it from the queue.
                if (done)
                {
                    _active.RemoveAt(i);
                    GameToolJobResult result;
                    try { result = a.Job.Finish(); }
                    catch (Exception e)
                    {
                        _log?.LogError("[tool] " + a.Name + " 组装结果异常：" + e);
                        SafeDone(onDone, Error(a.CallId, a.Name, "internal", e.Message));
                        continue;
                    }
                    // Wall-clock time since Begin, including frames between ticks; a call started
                    // at NowMs 1000 and finished at 3500 reports 2500.
                    long elapsed = NowMs() - a.StartMs;
                    GameToolOutcome outcome = Success(a.CallId, a.Name, result, elapsed,
                                                      a.StartTick, GameMain.gameTick, false);
                    _log?.LogInfo("[tool] 完成 " + a.Name + " callId=" + a.CallId + " elapsed=" + elapsed + "ms" +
                                  " truncated=" + (result.Truncated ? "true" : "false"));
                    // Stored under the key and save key captured at Begin, with a fresh timestamp,
                    // so the five-second window starts when the job finishes.
                    if (a.Name != "game_export_prototypes" && a.Name != "game_export_text")
                        _cache[a.CacheKey] = new CachedResult
                        {
                            Result = result,
                            AtMs = NowMs(),
                            SaveKey = a.SaveKey
                        };
                    SafeDone(onDone, outcome);
                }
                else if (budgetMs - (int)sw.ElapsedMilliseconds <= 0)
                {
                    // This job spent the budget, so it moves to the front: the next Tick steps the
                    // other jobs first, and an older job is not left waiting until its timeout.
                    _active.RemoveAt(i);
                    _active.Insert(0, a);
                    break;
                }
            }
        }

        /// <summary>
        /// Cancellation contract (§3.14): drop every active job and, when a
        /// callback is given, close its reply envelope with a cancelled error.
        /// </summary>
        public void CancelAll(string reason, Action<GameToolOutcome> onDone = null)
        {
            // Without a callback, the dropped calls are only logged and no reply is produced for
            // them.
            if (_active.Count == 0) return;
            ActiveCall[] snapshot = _active.ToArray();
            _active.Clear();
            foreach (ActiveCall a in snapshot)
            {
                _log?.LogInfo("[tool] 取消 " + a.Name + " callId=" + a.CallId + "：" + reason);
                if (onDone != null)
                    SafeDone(onDone, Error(a.CallId, a.Name, "cancelled", reason));
            }
        }

        /// <summary>
        /// Affects only cached results; queued calls keep running.
        /// </summary>
        public void ClearCache()
        {
            _cache.Clear();
        }

        // -----------------------------------------------------------------
        // Envelopes (§3.14)
        // -----------------------------------------------------------------

        private void SafeDone(Action<GameToolOutcome> onDone, GameToolOutcome outcome)
        {
            // Callback exceptions are logged and swallowed so that one failing reply does not
            // abort the loops in Tick or CancelAll.
            try { if (onDone != null) onDone(outcome); }
            catch (Exception e) { _log?.LogError("[tool] 完成回调异常：" + e); }
        }

        /// <summary>Build the upstream envelope shape (§3.14 F3) around the data block.</summary>
        private GameToolOutcome Success(string callId, string name, GameToolJobResult result,
                                        long elapsedMs, long tickAtStart, long tickAtEnd, bool cached)
        {
            // A null result or null Data still yields an object, so the display lookup below has
            // something to read.
            JsonValue data = result != null ? result.Data : null;
            if (data == null) data = JsonValue.NewObject();

            // The summary is the data block's display string, or empty when the tool did not set
            // one.
            string summary = data["display"].AsString(string.Empty);
            JsonValue meta = BuildMeta(name, tickAtStart, tickAtEnd, result, elapsedMs);
            if (cached) meta.Set("cached", true);

            return new GameToolOutcome
            {
                CallId = callId,
                Name = name,
                Ok = true,
                Data = data,
                Meta = meta,
                Summary = summary,
                Image = result != null ? result.Image : null,
                ElapsedMs = elapsedMs
            };
        }

        /// <summary>
        /// Error meta uses one tick for gameTick, tickAtStart and tickAtEnd. That tick is 0 outside
        /// a game, elapsedMs is always 0, Data is JsonValue.Null and the summary repeats the
        /// message.
        /// </summary>
        private GameToolOutcome Error(string callId, string name, string code, string message)
        {
            long tick = GameRefs.IsRunning ? GameMain.gameTick : 0;
            JsonValue meta = JsonValue.NewObject();
            meta.Set("gameTick", tick);
            meta.Set("saveKey", GameRefs.CurrentSaveKey() ?? string.Empty);
            meta.Set("tool", name);
            meta.Set("tickAtStart", tick);
            meta.Set("tickAtEnd", tick);
            meta.Set("truncated", false);
            meta.Set("elapsedMs", 0);

            return new GameToolOutcome
            {
                CallId = callId,
                Name = name,
                Ok = false,
                Data = JsonValue.Null,
                ErrorCode = code,
                ErrorMessage = message ?? string.Empty,
                Meta = meta,
                Summary = message ?? string.Empty,
                ElapsedMs = 0
            };
        }

        /// <summary>
        /// nextOffset is written only when the result has a next page; NextOffset -1 leaves it out.
        /// </summary>
        private static JsonValue BuildMeta(string name, long tickAtStart, long tickAtEnd,
                                           GameToolJobResult result, long elapsedMs)
        {
            JsonValue meta = JsonValue.NewObject();
            meta.Set("tool", name);
            meta.Set("gameTick", tickAtEnd);
            meta.Set("saveKey", GameRefs.CurrentSaveKey() ?? string.Empty);
            meta.Set("tickAtStart", tickAtStart);
            meta.Set("tickAtEnd", tickAtEnd);
            meta.Set("elapsedMs", elapsedMs);
            meta.Set("truncated", result != null && result.Truncated);
            if (result != null && result.NextOffset >= 0) meta.Set("nextOffset", result.NextOffset);
            return meta;
        }

        /// <summary>
        /// The key has the form saveKey|name|canonical args; two argument objects differing only in
        /// member order give the same key.
        /// </summary>
        private static string BuildCacheKey(string name, JsonValue args, string saveKey)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(128);
            sb.Append(saveKey).Append('|').Append(name).Append('|');
            WriteCanonical(args, sb);
            return sb.ToString();
        }

        /// <summary>
        /// Object members are sorted by ordinal key so order never changes the key; array items
        /// keep their order, and scalars are written with ToJson.
        /// </summary>
        private static void WriteCanonical(JsonValue value, System.Text.StringBuilder sb)
        {
            if (value == null || value.IsNull) { sb.Append("null"); return; }
            switch (value.Kind)
            {
                case JsonKind.Object:
                {
                    List<KeyValuePair<string, JsonValue>> members =
                        new List<KeyValuePair<string, JsonValue>>();
                    foreach (KeyValuePair<string, JsonValue> kv in value.Members) members.Add(kv);
                    members.Sort(delegate(KeyValuePair<string, JsonValue> a, KeyValuePair<string, JsonValue> b)
                    { return string.CompareOrdinal(a.Key, b.Key); });
                    sb.Append('{');
                    for (int i = 0; i < members.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        sb.Append(members[i].Key).Append(':');
                        WriteCanonical(members[i].Value, sb);
                    }
                    sb.Append('}');
                    break;
                }
                case JsonKind.Array:
                {
                    sb.Append('[');
                    bool first = true;
                    foreach (JsonValue item in value.Items)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        WriteCanonical(item, sb);
                    }
                    sb.Append(']');
                    break;
                }
                default:
                    sb.Append(value.ToJson());
                    break;
            }
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds. The value keeps advancing regardless of game
        /// ticks, so timeouts and cache age count real time.
        /// </summary>
        private static long NowMs()
        {
            return (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
        }
    }
}
