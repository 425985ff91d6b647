/*
 * Runs a chat assistant inside the game through BepInEx. Awake builds the config, dispatcher, game
 * tool executor, hotkey service and chat window, then starts a background task that prepares the
 * sidecar process and connects a client to it. Client callbacks arrive off the main thread; they
 * only log, store the latest config state or post work to the dispatcher. Update drains that work
 * under a per-frame time budget, keeps the save binding in sync, ticks game tools and maintains
 * the window. HandleMessage routes server messages by type to the chat window, runs tool calls
 * through the game tool dispatcher and sends their results back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Logging;
using DallaTor.Common.Json;
using DallaTor.Common.Protocol;
using DallaTor.Common.Transport;
using DallaTor.Config;
using DallaTor.Core;
using DallaTor.Game;
using DallaTor.Game.Tools;
using DallaTor.I18n;
using DallaTor.Input;
using DallaTor.UI;
using UnityEngine;

namespace DallaTor
{
    /// <summary>
    /// DallaTor 入口。Unity 适配层：负责生命周期、运行在主线程，
    /// 把拉起进程与网络收发派发到后台线程。
    /// </summary>
    [BepInPlugin(Guid, PluginName, PluginVersion)]
    [BepInProcess("DSPGAME.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid, name and version feed the BepInPlugin attribute; the name and version are also
        /// printed in the load log line.
        /// </summary>
        public const string Guid = "dallator";
        public const string PluginName = "DallaTor";
        public const string PluginVersion = "0.3.1";
        // 每帧从后台线程投递过来的任务，最多跑这么久（ms）
        private const int MainThreadBudgetMs = 4;

        /// <summary>
        /// Status colors passed to SetStatus: accent while thinking or running tools, OK when
        /// ready, warning for backoff, retries and failed tools.
        /// </summary>
        private static readonly Color AccentColor = new Color(0.353f, 0.749f, 1f, 1f); // #5abfff
        private static readonly Color OkColor = new Color(0.45f, 0.85f, 0.55f);
        private static readonly Color WarnColor = new Color(0.95f, 0.75f, 0.35f);

        /// <summary>
        /// Instance is set in Awake and cleared in OnDestroy; Log mirrors the BepInEx logger and is
        /// also used from background callbacks.
        /// </summary>
        internal static Plugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }

        private PluginConfig _config;
        private MainThreadDispatcher _dispatcher;
        private SidecarLauncher _launcher;
        /// <summary>
        /// _client is assigned on a pool thread in PrepareSidecar, so main-thread handlers
        /// null-check it before sending and treat null as not connected.
        /// </summary>
        private SidecarClient _client;
        private HotkeyService _hotkey;
        private ChatWindow _chat;
        private GameToolDispatcher _tools;

        private string _pluginDir;
        /// <summary>
        /// _uiInitialized gates all per-frame UI work; it drops back to false when the scene
        /// destroys the window, so EnsureUi builds it again.
        /// </summary>
        private bool _uiInitialized;
        /// <summary>
        /// _streaming is true from the first text delta of a reply until the stream is closed;
        /// idle, final message and error handling each close the stream when it is set.
        /// </summary>
        private bool _streaming;
        /// <summary>
        /// Holds one hint raised before the window exists; a later hint overwrites an earlier one,
        /// and EnsureUi flushes it after creation.
        /// </summary>
        private string _pendingHint;
        /// <summary>
        /// Volatile because PrepareSidecar reads and sets it on a pool thread.
        /// </summary>
        private volatile bool _sidecarStartAttempted;
        private bool _uiCreateFailureLogged;
        private bool _styleApplied;
        /// <summary>
        /// Set when Awake throws; Update then stops right after ModelSettingsTab.Watch.
        /// </summary>
        private bool _initFailed;

        // 投递给 sidecar 的提问里用到的一些短暂映射
        private readonly Dictionary<string, string> _promptById = new Dictionary<string, string>(StringComparer.Ordinal);
        // 内部工具调用（tool_call 且 internal）的 callId：结果不在聊天面板显示卡片。
        private readonly HashSet<string> _internalCalls = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a history.delete request id to the prompt text to resend once the sidecar confirms
        /// the deletion; it is cleared on backoff or disconnect, so a confirmation arriving after
        /// that takes the plain-delete path.
        /// </summary>
        private readonly Dictionary<string, string> _regenerateDeleteId = new Dictionary<string, string>(StringComparer.Ordinal);
        // 最近一次 config.state（来自 sidecar）；UI 状态机据此切换模型/密钥录入。
        private ConfigState _lastConfig;
        // 本地改动了思考档位但尚未确认送达 sidecar（连接未就绪时暂存，连上后重发）
        private bool _thinkingLevelDirty;
        // 上一条已处理的最终回复的 replyTo——防止同一回复被重复处理。
        private string _lastFinalReplyTo;
        // 当前生效的存档绑定（游戏侧）
        private string _saveKey;
        // 是否已经把 _saveKey 上报给 sidecar（连接恢复后补发）
        private bool _saveSynced;
        // 已回放过历史的存档；避免把同一存档历史重复插入聊天面板。
        private string _historyReplayedFor;
        // 是否已经显示过欢迎语（每次游戏会话只展示一次）
        private bool _welcomeShown;

        // 游戏原生样式是否已捕获。
        private bool _styleCaptured;
        // 最大等待帧数兜底：约 6 秒。样式仍捕获不到时退回内置配色，不让 UI 永久建不起来。
        private int _styleWaitFrames;
        /// <summary>
        /// EnsureUi stops waiting at the 360th failed capture attempt; at 60 fps that is about 6
        /// seconds.
        /// </summary>
        private const int StyleWaitFramesBeforeFallback = 360;

        /// <summary>
        /// Builds every component inside one try. If any step throws, _initFailed is set and the
        /// background sidecar start is never scheduled, so the plugin stays inert while OnDestroy
        /// still tears down cleanly.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            try
            {
                _config = new PluginConfig(Config);
                _dispatcher = new MainThreadDispatcher();
                _tools = new GameToolDispatcher(Log);
                _hotkey = new HotkeyService(_config);
                _chat = new ChatWindow();
                // Chat events are subscribed before any window exists; they can only fire after
                // EnsureUi creates it.
                _chat.Submitted += OnUserSubmitted;
                _chat.KeySubmitted += OnKeySubmitted;
                _chat.ThinkingLevelChanged += OnThinkingLevelChanged;
                _chat.ModelSelectionChanged += OnModelSelectionChanged;
                _chat.TurnDeleted += OnTurnDeleted;
                _chat.RegenerateRequested += OnRegenerateRequested;
                _chat.BlueprintCardActionRequested += OnBlueprintCardAction;

                // The plugin directory is resolved before the launcher because the launcher takes
                // it as its base path.
                _pluginDir = ResolvePluginDir();
                _launcher = new SidecarLauncher(_config, Log, _pluginDir);
            }
            catch (Exception ex)
            {
                _initFailed = true;
                Logger.LogError($"初始化失败，插件将不可用：{ex}");
                return;
            }

            Log.LogInfo(PluginName + " " + PluginVersion + " 已加载");
            Log.LogInfo("插件目录：" + _pluginDir);
            Log.LogInfo($"热键：{_config.Hotkey}（建造模式让位 = {_config.HotkeyRequireNoBuildTool}）");
            Log.LogInfo($"sidecar：{_config.LaunchMode} @ {_config.SidecarHost}:{_config.SidecarPort}");
            Log.LogInfo("数据目录：" + _launcher.DataDir);

            // sidecar 准备放到后台线程，不占用主线程。
            Task.Run(PrepareSidecar);
        }

        /// <summary>
        /// Runs the frame in a fixed order. Posted work is drained first so state from background
        /// callbacks is current, then save sync and tool ticking, then window lifecycle, then
        /// input. Save sync and tool ticks run even before the window exists or outside a game.
        /// </summary>
        private void Update()
        {
            // 模型设置页的共享轮询与 UI 是否就绪无关，先于 _initFailed 检查。
            ModelSettingsTab.Watch();
            if (_initFailed) return;

            // ---------- 1) 把后台线程需要回到主线程的工作跑完 ----------
            _dispatcher.Drain(MainThreadBudgetMs, ex => Log.LogError("主线程任务异常：" + ex));

            // 存档切换上报（只在变化时发一次）
            SyncSaveBinding();
            // Advances pending game tools, passing 2 as the first argument, and sends each
            // finished outcome to OnToolDone, which reports it to the sidecar.
            _tools.Tick(2, OnToolDone);

            // ---------- 2) UI 是否已跟随游戏场景销毁 ----------
            if (_uiInitialized && !_chat.Alive)
            {
                // Clearing _streaming means the next text delta opens a new stream in the rebuilt
                // window instead of appending to one it never began.
                _uiInitialized = false;
                _streaming = false;
                _chat.Reset();
                Log.LogInfo("UI 随场景销毁，将在新场景中重建。");
            }

            // ---------- 3) 创建 UI（须在游戏内）----------
            EnsureUi();
            // Everything below needs a live window.
            if (!_uiInitialized) return;

            // ---------- 4) 不在游戏中就只保证窗口收起 ----------
            if (!GameRefs.IsInGame)
            {
                // Outside a game the window is forced closed each frame but not destroyed.
                if (_chat.IsOpen) _chat.SetOpen(false);
                return;
            }

            // ---------- 5) 正常帧 ----------
            _chat.Tick();
            // Retried each frame until the game style has been applied once.
            TryApplyGameStyle();

            // With DebugLogGate on, diagnostics print on every 60th frame, for example frames 60,
            // 120 and 180.
            if (_config.DebugLogGate && Time.frameCount % 60 == 0)
            {
                Log.LogInfo("[诊断] 热键判定：" + GameRefs.DescribeHotkeyGate());
                Log.LogInfo("[诊断] 窗口：" + _chat.DescribeVisibility());
                Log.LogInfo("[诊断] 焦点：" + _chat.DescribeFocus());
            }

            // Escape is handled before the toggle check and returns, so one press never both blurs
            // input and toggles the window.
            if (_chat.IsOpen && _hotkey.EscapePressedThisFrame)
            {
                // 焦点在输入框里：先退出输入；否则关闭窗口。
                if (_chat.InputFocused) _chat.BlurInput();
                else _chat.SetOpen(false);
                return;
            }

            string holdReason;
            // ShouldToggle decides from the window-open and input-focus state; when it refuses,
            // holdReason carries the reason that is logged below.
            if (_hotkey.ShouldToggle(_chat.IsOpen, _chat.InputFocused, out holdReason))
            {
                bool open = !_chat.IsOpen;
                _chat.SetOpen(open);
                if (open)
                {
                    // Opening shows the welcome line and connection hints.
                    OnWindowOpened();
                    Log.LogInfo("[热键] 已打开窗口。" + _chat.DescribeVisibility());
                }
                else
                {
                    Log.LogInfo("[热键] 已关闭窗口。");
                }
            }
            else if (_hotkey.KeyPressedThisFrame)
            {
                // 按了键但没切换：把判定依据写进日志，方便用户"自己去找原因"
                Log.LogInfo("[热键] " + _hotkey.Key + " 已按下但被拒绝：" + holdReason);
                Log.LogInfo("[热键]   判定依据：" + GameRefs.DescribeHotkeyGate());
            }
        }

        /// <summary>
        /// Unity calls LateUpdate after every Update in the frame, so this sets the game's
        /// text-input flag late in each frame where the chat wants game input suppressed.
        /// </summary>
        private void LateUpdate()
        {
            if (_uiInitialized && _chat.WantsInputSuppressed)
            {
                GameRefs.SetTextInputActive(true);
            }
        }

        /// <summary>
        /// Tears down in dependency order: window, pending tools, client, then the sidecar process.
        /// Each step has its own try, so a failure in one does not skip the rest.
        /// </summary>
        private void OnDestroy()
        {
            try { _chat?.Destroy(); } catch (Exception ex) { Log?.LogWarning("清理 UI 失败：" + ex.Message); }
            try { _tools?.CancelAll("插件卸载"); } catch { }
            try { _client?.Stop(); } catch (Exception ex) { Log?.LogWarning("停止客户端失败：" + ex.Message); }
            try { _launcher?.Shutdown(); } catch (Exception ex) { Log?.LogWarning("回收 sidecar 失败：" + ex.Message); }
            Instance = null;
        }

        // =============================================================
        // 后台线程：拉起进程 + 建立客户端（绝不触碰 Unity API）
        // =============================================================
        private void PrepareSidecar()
        {
            // 只启动一次，防止重复拉起第二份 sidecar 进程。
            if (_sidecarStartAttempted) return;
            // The flag is set before any work, so a second call returns even when the first one
            // failed; this method never retries.
            _sidecarStartAttempted = true;
            try
            {
                string error;
                Log.LogInfo("正在准备 sidecar…");
                SidecarOptions options;
                if (!_launcher.TryPrepare(out options, out error))
                {
                    // The failure hint is posted because ShowHint touches the chat window, which
                    // must happen on the main thread.
                    Post(() =>
                    {
                        ShowHint(Strings.Get("hint.disconnected") + "\n" + error);
                    });
                    Log.LogError("sidecar 准备失败：" + error);
                    return;
                }

                var client = new SidecarClient(options);
                // All handlers are attached before Start, so events raised once the client starts
                // already have listeners.
                client.StateChanged += OnClientStateChanged;
                client.Received += OnClientMessage;
                client.Log += msg => Log.LogInfo("[client] " + msg);
                client.ConfigChanged += OnConfigChanged;
                // _client is published only after its handlers are attached; main-thread code sees
                // null until then.
                _client = client;
                // Binds the settings tab to the same client instance.
                ModelSettingsTab.Bind(client);

                client.Start();
            }
            catch (Exception ex)
            {
                // This runs on a pool thread; the exception is logged and posted as a hint so it
                // reaches the user.
                Log.LogError("准备 sidecar 时异常：" + ex);
                Post(() => ShowHint("准备 sidecar 失败：" + ex.Message));
            }
        }

        // WebSocket 状态回调在后台线程，这里统一切回主线程再动 UI
        private void OnClientStateChanged(ConnectionState state, string detail)
        {
            // Logs at once on the callback thread; only the UI change is posted.
            Log.LogInfo($"[连接] {state} {detail}");
            Post(() =>
            {
                switch (state)
                {
                    case ConnectionState.Connecting:
                        _chat.SetStatus(Strings.Get("status.connecting"));
                        break;
                    case ConnectionState.Handshaking:
                        _chat.SetStatus(Strings.Get("status.handshaking"));
                        break;
                    // Ready clears _saveSynced, so the next SyncSaveBinding sends the binding
                    // again over the new connection.
                    case ConnectionState.Ready:
                        _chat.SetStatus(Strings.Get("status.ready"), OkColor);
                        // 重连后（可能是新的 sidecar 进程）重新上报存档绑定
                        _saveSynced = false;
                        break;
                    case ConnectionState.Backoff:
                        // Backoff and every other non-connected state cancel in-flight game tools
                        // and drop pending regenerate requests, so later deletion replies are not
                        // matched to them.
                        _tools.CancelAll("连接退避");
                        _regenerateDeleteId.Clear();
                        _chat.SetStatus(Strings.Get("status.backoff") + " " + detail, WarnColor);
                        break;
                    default:
                        _tools.CancelAll("连接断开");
                        _regenerateDeleteId.Clear();
                        _chat.SetStatus(Strings.Get("status.disconnected"));
                        break;
                }
            });
        }

        // 收到服务端消息：调度到主线程再动 UI
        private void OnClientMessage(string type, JsonValue payload, string replyTo)
        {
            // Server messages are raised off the main thread; HandleMessage always runs from the
            // dispatcher.
            Post(() =>
            {
                HandleMessage(type, payload, replyTo);
            });
        }

        // -------------------------------------------------------------
        // 主线程：消息分发
        // -------------------------------------------------------------
        private void HandleMessage(string type, JsonValue payload, string replyTo)
        {
            // Dispatches on the message type; unknown types do nothing. replyTo carries the id of
            // the request being answered, as returned by the client's send methods.
            switch (type)
            {
                case "ready":
                {
                    // Missing fields fall back to "?" through the AsString defaults; Short trims
                    // the session id for display.
                    string model = payload["agent"]["model"].AsString("?");
                    string session = payload["sessionId"].AsString("?");
                    _chat.AppendSystem("已连接 sidecar（会话 " + Short(session) + "，模型 " + model + "）");
                    break;
                }
                case "status":
                {
                    string st = payload["state"].AsString("");
                    // Only thinking, tools, idle and retrying change the UI; other state strings
                    // are ignored.
                    if (st == "thinking" || st == "tools")
                    {
                        _chat.SetStatus(st == "tools" ? Strings.Get("status.tools") : Strings.Get("status.thinking"), AccentColor);
                    }
                    else if (st == "idle")
                    {
                        // 一轮结束 → 收起思考
                        _chat.EndThinking(true);
                        // 流式段落若未收到 final，这里兜底收掉
                        if (_streaming)
                        {
                            _chat.EndStream();
                            _streaming = false;
                        }
                        // Idle is the turn boundary: thinking collapses, any open stream is
                        // closed, the turn is finished and the status returns to ready.
                        _chat.FinishTurn();
                        _chat.SetStatus(Strings.Get("status.ready"), OkColor);
                    }
                    else if (st == "retrying")
                    {
                        // Retrying ends thinking with false, unlike idle and final messages, which
                        // pass true.
                        _chat.EndThinking(false);
                        _chat.SetStatus("重试中…", WarnColor);
                    }
                    break;
                }
                case "save.bound":
                {
                    // The parsed payload goes to OnSaveBound, which queues its UI work through the
                    // dispatcher again.
                    OnSaveBound(SaveBoundInfo.Parse(payload));
                    break;
                }
                case "tool_activity":
                {
                    ToolActivityInfo act = ToolActivityInfo.Parse(payload);
                    // Activity without a call id cannot be matched to a card and is dropped; phase
                    // "start" opens a card, and any other phase finishes it.
                    if (act == null || string.IsNullOrEmpty(act.CallId)) break;
                    string label = ToolLabel(act.Name);
                    if (act.Phase == "start")
                        _chat.BeginToolCard(act.CallId, label, act.Args);
                    else
                        _chat.FinishToolCard(act.CallId, label, act.Ok, act.Summary, act.Detail);
                    break;
                }
                case "blueprint_card":
                {
                    BlueprintCardInfo memory = BlueprintCardInfo.Parse(payload);
                    // A card needs at least a file name or a path; otherwise nothing is shown.
                    if (memory == null || (string.IsNullOrEmpty(memory.FileName) && string.IsNullOrEmpty(memory.Path)))
                        break;
                    _chat.AppendBlueprintCard(memory);
                    break;
                }
                case "history.deleted":
                {
                    HistoryDeletedInfo deleted = HistoryDeletedInfo.Parse(payload);
                    string prompt;
                    // A replyTo found in _regenerateDeleteId marks the first half of a regenerate,
                    // and the original prompt is resent. Any other reply is a plain delete, where
                    // only failures are reported.
                    if (!string.IsNullOrEmpty(replyTo) && _regenerateDeleteId.TryGetValue(replyTo, out prompt))
                    {
                        _regenerateDeleteId.Remove(replyTo);
                        if (deleted == null || !deleted.Ok)
                        {
                            string refreshError = deleted == null || string.IsNullOrEmpty(deleted.Error) ? "未知错误" : deleted.Error;
                            _chat.AppendSystem("重新推理失败（无法删除旧回答：" + refreshError + "）。");
                            _chat.SetStatus(Strings.Get("status.ready"), OkColor);
                            break;
                        }
                        // Reset before resending so the new reply's first text delta opens a fresh
                        // stream.
                        _streaming = false;
                        string promptId = _client != null ? _client.SendPrompt(prompt) : null;
                        if (promptId == null)
                        {
                            _chat.AppendSystem("重新推理失败（连接未就绪）。");
                            _chat.SetStatus(Strings.Get("status.ready"), OkColor);
                            break;
                        }
                        // Recorded like a user prompt so the final message can report its reply
                        // time.
                        _promptById[promptId] = prompt;
                        _chat.SetStatus(Strings.Get("status.thinking"), AccentColor);
                        Log.LogInfo("[刷新] 已删除旧回合，重新发送提问：" + promptId);
                        break;
                    }
                    // A plain delete that succeeded, or a reply that could not be parsed, needs no
                    // message.
                    if (deleted == null || deleted.Ok) break;
                    string err = string.IsNullOrEmpty(deleted.Error) ? "未知错误" : deleted.Error;
                    _chat.AppendSystem("删除未写入会话（" + err + "）；重进存档可能仍会出现这条对话。");
                    break;
                }
                case "stream":
                {
                    // The channel defaults to text when absent. Reasoning deltas go to the
                    // thinking area, and channels other than reasoning and text are ignored.
                    string channel = payload["channel"].AsString("text");
                    if (channel == "reasoning")
                    {
                        _chat.AppendThinkingDelta(payload["delta"].AsString(""));
                        _chat.SetStatus(Strings.Get("status.thinking"), AccentColor);
                    }
                    else if (channel == "text")
                    {
                        // The first text delta of a reply ends thinking and opens a stream labeled
                        // with the agent name; later deltas only append.
                        if (!_streaming)
                        {
                            _chat.EndThinking(false);
                            _streaming = true;
                            _chat.BeginStream(Strings.Get("agent"));
                        }
                        _chat.AppendStreamDelta(payload["delta"].AsString(""));
                    }
                    break;
                }
                case "message":
                {
                    // Only final messages are processed; partial ones are skipped here.
                    if (!payload["final"].AsBool(false)) break; // 非最终段，忽略
                    // 按 replyTo 去重，同一回复只处理一次。
                    if (!string.IsNullOrEmpty(replyTo) && replyTo == _lastFinalReplyTo) break;
                    // Only the most recent replyTo is remembered, so a repeat is skipped only when
                    // no other final reply came in between.
                    if (!string.IsNullOrEmpty(replyTo)) _lastFinalReplyTo = replyTo;
                    // Joins the non-empty text blocks with newlines and skips non-text blocks; for
                    // example blocks "A", "" and "B" give "A", a line break, "B".
                    string combinedText = string.Empty;
                    foreach (JsonValue block in payload["content"].Items)
                    {
                        if (block["type"].AsString(null) != "text") continue;
                        string part = block["text"].AsString("");
                        if (!string.IsNullOrEmpty(part))
                            combinedText = string.IsNullOrEmpty(combinedText) ? part : combinedText + "\n" + part;
                    }
                    _chat.EndThinking(true);
                    // A streamed reply is already on screen. Otherwise each text block is appended
                    // as its own line, empty ones included.
                    if (_streaming)
                    {
                        _chat.EndStream(); // final 文本已在流式中逐字显示
                        _streaming = false;
                    }
                    else
                    {
                        foreach (JsonValue block in payload["content"].Items)
                        {
                            if (block["type"].AsString(null) == "text")
                                _chat.AppendLine(Strings.Get("agent"), block["text"].AsString(""), null);
                        }
                    }
                    // A reply time is sent only for prompts this plugin sent and still has mapped;
                    // the mapping is removed afterwards, so each prompt reports once.
                    string promptText = null;
                    if (!string.IsNullOrEmpty(replyTo)) _promptById.TryGetValue(replyTo, out promptText);
                    if (string.IsNullOrEmpty(promptText)) break;
                    _client?.SendReplyTime(promptText, combinedText, ChatWindow.CurrentGameClock());
                    _promptById.Remove(replyTo);
                    break;
                }
                case "tool_call":
                {
                    OnToolCall(payload, replyTo);
                    break;
                }
                case "error":
                {
                    // An error ends the turn, and its prompt mapping is dropped, so no reply time
                    // is ever sent for that prompt.
                    if (!string.IsNullOrEmpty(replyTo)) _promptById.Remove(replyTo);
                    string errCode = payload["code"].AsString("unknown");
                    string errMsg = payload["message"].AsString("");
                    _chat.EndThinking(true);
                    _chat.FinishTurn();
                    _chat.AppendSystem("⚠ 错误 [" + errCode + "] " + errMsg);
                    if (_streaming)
                    {
                        _chat.EndStream();
                        _streaming = false;
                    }
                    break;
                }
            }
        }

        // -------------------------------------------------------------
        // 主线程：工具调用派发（sidecar → 游戏 → 结果）
        // -------------------------------------------------------------
        private void OnToolCall(JsonValue payload, string replyTo)
        {
            // Runs a sidecar tool call in the game. Visible calls get a status line and a card,
            // internal ones are only recorded, and the game tool dispatcher then finishes the call
            // at once or later through Tick.
            ToolCallInfo call = ToolCallInfo.Parse(payload, replyTo);
            if (call == null)
            {
                Log.LogWarning("[tool] 收到无法解析的 tool_call");
                // 没有可用的 callId：只能尽力回一个，避免 sidecar 那边永远等下去
                _client?.SendToolResult(replyTo ?? string.Empty, false, JsonValue.Null,
                                        "invalid_args", "tool_call 缺少 name/callId");
                return;
            }

            if (call.Internal)
            {
                // Internal call ids are remembered so OnToolDone skips their card; the set is
                // cleared when the save changes.
                _internalCalls.Add(call.CallId);
            }
            else
            {
                _chat?.SetStatus("正在读取" + ToolLabel(call.Name) + "…", AccentColor);
                // The card opens only if the window exists, but the tool still runs and its result
                // is still sent.
                if (_chat != null && _chat.Created)
                    _chat.BeginToolCard(call.CallId, ToolLabel(call.Name), ToolArgsText(call.Args));
            }

            if (_tools == null)
            {
                _client?.SendToolResult(call.CallId, false, JsonValue.Null,
                                        "tool_unavailable", "工具执行器尚未初始化");
                if (!call.Internal && _chat != null && _chat.Created)
                    _chat.FinishToolCard(call.CallId, ToolLabel(call.Name), false, "工具执行器尚未初始化");
                return;
            }

            // Begin returns an outcome when the tool finishes or fails immediately; null means it
            // is pending and Tick will deliver the outcome later.
            GameToolOutcome immediate = _tools.Begin(call.CallId, call.Name, call.Args, call.TimeoutMs);
            if (immediate != null) OnToolDone(immediate);
        }

        // 游戏侧工具执行器回主线程后的收尾（成功/失败/超时都会走到这里）
        private void OnToolDone(GameToolOutcome outcome)
        {
            // The result is sent before the internal check, so internal calls still answer the
            // sidecar; only their UI is skipped.
            if (outcome == null) return;
            SendToolOutcome(outcome);
            if (_internalCalls.Remove(outcome.CallId)) return; // 内部调用：聊天 UI 无可见卡片

            string label = ToolLabel(outcome.Name);
            if (outcome.Ok)
            {
                // The card header falls back to a completion word when the summary is empty, while
                // the detail gets the raw summary.
                string summary = string.IsNullOrEmpty(outcome.Summary) ? "完成" : outcome.Summary;
                if (_chat != null && _chat.Created)
                {
                    _chat.FinishToolCard(outcome.CallId, label, true, summary, outcome.Summary);
                    AttachToolImage(outcome);
                }
                _chat?.SetStatus(Strings.Get("status.ready"), OkColor);
            }
            else
            {
                // The error message wins over the error code, and a generic text is used when both
                // are null.
                string reason = outcome.ErrorMessage ?? outcome.ErrorCode ?? "未知错误";
                if (_chat != null && _chat.Created)
                    _chat.FinishToolCard(outcome.CallId, label, false, reason, reason);
                // After a failed tool the status returns to ready in the warning color.
                _chat?.SetStatus(Strings.Get("status.ready"), WarnColor);
            }
        }

        // 参数展示串（截断到 600 字）。没参数 / 空 → null（卡片标题就只写工具名）。
        private static string ToolArgsText(JsonValue args)
        {
            // Null, JSON null, empty text and an empty object give null. A 700-character argument
            // string becomes its first 600 characters plus an ellipsis.
            if (args == null || args.IsNull) return null;
            string text = args.ToString();
            if (string.IsNullOrEmpty(text) || text == "{}") return null;
            const int cap = 600;
            return text.Length > cap ? (text.Substring(0, cap) + "…") : text;
        }

        private void SendToolOutcome(GameToolOutcome outcome)
        {
            // Data and image are sent only for successful outcomes; failures send JSON null and no
            // image. A false return means the client could not send, which is only logged.
            if (outcome == null || _client == null) return;
            bool sent = _client.SendToolResult(
                outcome.CallId, outcome.Ok,
                outcome.Ok ? outcome.Data : JsonValue.Null,
                outcome.ErrorCode, outcome.ErrorMessage, outcome.Meta,
                outcome.Ok ? outcome.Image : null);
            if (!sent)
                Log.LogWarning("[tool] tool_result 未能发出（连接未就绪）callId=" + outcome.CallId);
        }

        // 渲染工具附带的图片（成功时）。
        private void AttachToolImage(GameToolOutcome outcome)
        {
            JsonValue image = outcome.Image;
            // Only an image object with a non-empty data string is rendered.
            if (image == null || !image.IsObject) return;
            string b64 = image["data"].AsString(null);
            if (string.IsNullOrEmpty(b64)) return;
            // 4 * 1024 * 1024 is 4,194,304 base64 characters, about 3 MB once decoded; anything
            // longer is skipped.
            const int maxEncoded = 4 * 1024 * 1024; // 4 MB base64 上限（保险）
            if (b64.Length > maxEncoded)
            {
                Log.LogWarning("[chat] 截图过大，跳过显示（base64 " + b64.Length + " 字符）");
                return;
            }
            try
            {
                // Invalid base64 throws FormatException, which is logged; exceptions from the
                // window itself are not caught here.
                byte[] png = Convert.FromBase64String(b64);
                _chat.AttachToolImage(outcome.CallId, png);
            }
            catch (FormatException ex)
            {
                Log.LogWarning("[chat] 截图 base64 解码失败：" + ex.Message);
            }
        }

        // 工具名 → 展示标签，共享映射 UI.ToolNames。
        private static string ToolLabel(string name)
        {
            return ToolNames.Label(name);
        }

        // -------------------------------------------------------------
        // 主线程：UI 创建/维护
        // -------------------------------------------------------------
        private void EnsureUi()
        {
            // Creates the chat window once per scene. It returns early and retries next frame
            // until the game is running, UIRoot exists, the style is captured or the wait has run
            // out, a font resolves and creation succeeds.
            if (_uiInitialized) return;

            // 1) 必须进了游戏
            if (!GameRefs.IsInGame) return;

            // 2) UIRoot 须可用
            UIRoot root = GameRefs.UiRoot;
            if (root == null) return;

            // 3) 尝试捕获游戏原生样式（已捕获则直接沿用）
            if (!_styleCaptured)
            {
                _styleCaptured = UiStyle.TryCapture(root, Log);
                if (!_styleCaptured)
                {
                    // Counts failed capture frames; at 360, creation goes ahead without a captured
                    // style, and TryApplyGameStyle can still apply one later.
                    _styleWaitFrames++;
                    if (_styleWaitFrames < StyleWaitFramesBeforeFallback) return;
                    // 永远抓不到时别死等：退回内置兜底样式，面板照常建出。
                    Log.LogWarning("等待游戏样式超时，将使用内置兜底配色。");
                }
            }

            // 4) 解析字体
            Font font;
            try
            {
                font = FontProvider.Resolve();
            }
            catch (Exception ex)
            {
                // Since EnsureUi retries every frame, _uiCreateFailureLogged limits font and
                // creation errors to one log entry until a creation succeeds.
                if (!_uiCreateFailureLogged)
                {
                    _uiCreateFailureLogged = true;
                    Log.LogError("获取字体失败：" + ex.Message);
                }
                return;
            }
            if (font == null)
            {
                if (!_uiCreateFailureLogged)
                {
                    _uiCreateFailureLogged = true;
                    Log.LogError("找不到可用字体，聊天窗口无法创建。");
                }
                return;
            }

            Log.LogInfo($"[UI] 界面形态：独立窗口（热键 {_hotkey.Key}）");

            try { _chat.Create(root, font, _config); }
            catch (Exception ex)
            {
                if (!_uiCreateFailureLogged)
                {
                    _uiCreateFailureLogged = true;
                    Log.LogError($"创建聊天窗口失败：{ex}");
                }
                return;
            }

            // The captured style is applied here only if capture succeeded; after a fallback,
            // applying it is left to TryApplyGameStyle.
            if (_styleCaptured) _chat.ApplyStyle(UiStyle.Current);
            _uiInitialized = true;
            // Applies any config state that arrived before the window existed, because
            // ApplyConfigState returns early until _uiInitialized is set.
            ApplyConfigState();
            // Reset so a failure after a later scene rebuild is logged again.
            _uiCreateFailureLogged = false;
            Log.LogInfo("聊天窗口已创建（自建 Canvas，缩放来源 " + ChatWindow.ScalerSource + "，字体来源 " + FontProvider.Source + "）");

            string conflict = _hotkey.RunConflictScan();
            if (!string.IsNullOrEmpty(conflict)) Log.LogInfo("[热键] " + conflict);

            // Flushes the one hint held back while the window did not exist.
            if (_pendingHint != null)
            {
                _chat.AppendSystem(_pendingHint);
                _pendingHint = null;
            }

            TryApplyGameStyle();
        }

        private void OnKeySubmitted(string apiKey)
        {
            if (string.IsNullOrEmpty(apiKey)) return;
            // Only the key's length is logged. The key goes in the third argument of
            // SendConfigSet, and a null return means nothing was sent.
            Log.LogInfo($"[配置] 收到 API Key（长度 {apiKey.Length}），上报给 sidecar…");
            if (_client == null || _client.SendConfigSet(null, null, apiKey, null, null, null) == null)
            {
                _chat.AppendSystem("连接未就绪，请稍后重试。");
                return;
            }
            _chat.SetStatus("校验中…");
        }

        // =============================================================
        // 回合删除
        // =============================================================
        /// <summary>
        /// 请求 sidecar 从当前存档的会话里删除指定回合。
        /// </summary>
        private void OnTurnDeleted(string text, long timestampMs)
        {
            // Without a client the delete is dropped silently. Otherwise the request carries the
            // current save key, the turn text and its timestamp, and the reply is handled under
            // history.deleted.
            if (string.IsNullOrEmpty(text) || _client == null) return;
            string saveKey = GameRefs.CurrentSaveKey();
            string reqId = _client.SendHistoryDelete(saveKey, text, timestampMs);
            if (reqId == null)
            {
                _chat.AppendSystem("删除未同步到会话（连接未就绪）；重进存档可能仍会出现这条对话。");
                return;
            }
            Log.LogInfo("[索引] 已请求 sidecar 删除回合：" + reqId);
        }

        /// <summary>
        /// 重新生成回复：先请求删除旧回合，删除确认后再重新发送原提问。
        /// </summary>
        private void OnRegenerateRequested(string text, long timestampMs)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Regenerating is a two-step exchange, so it needs a ready connection up front. The
            // delete request id is stored in _regenerateDeleteId, and the prompt is resent only
            // when the matching history.deleted reply reports success.
            if (_client == null || _client.State != ConnectionState.Ready)
            {
                _chat.AppendSystem("重新推理失败（连接未就绪）。");
                return;
            }
            string saveKey = GameRefs.CurrentSaveKey();
            string deleteReqId = _client.SendHistoryDelete(saveKey, text, timestampMs);
            if (deleteReqId == null)
            {
                _chat.AppendSystem("重新推理失败（连接状态已变化）。");
                return;
            }
            _regenerateDeleteId[deleteReqId] = text;
            _chat.SetStatus(Strings.Get("status.regenerating"), AccentColor);
            Log.LogInfo("[刷新] 请求删除旧回合后重新推理：" + deleteReqId);
        }

        // =============================================================
        // 配置：设置面板 → config.set 上报 → 状态机
        // =============================================================

        // 思考档位改动：本地保存，连接就绪时立即上报，否则标记待补发。
        private void OnThinkingLevelChanged(string level)
        {
            // Invalid levels are ignored. Valid ones are saved locally first, so the choice is
            // kept even when it cannot be sent yet.
            if (!PluginConfig.IsValidThinkingLevel(level)) return;
            _config?.SetThinkingLevel(level);
            if (_client == null || _client.State != ConnectionState.Ready)
            {
                _thinkingLevelDirty = true;
                Log.LogInfo("[配置] 思考档位 → " + level + "（连接未就绪，稍后补发）");
                return;
            }
            string reqId = _client.SendConfigSet(null, null, null, null, level, null);
            // A failed send keeps the level dirty, so ApplyConfigState retries it when the next
            // ready state arrives.
            _thinkingLevelDirty = reqId == null;
            Log.LogInfo("[配置] 思考档位 → " + level + "（config.set " + (reqId != null ? "已发送" : "发送失败") + "）");
        }

        // 模型选择下拉的 (服务商, 模型)：经 config.set 上报给 sidecar。
        private void OnModelSelectionChanged(string provider, string model)
        {
            // Unlike the thinking level, a model chosen while disconnected is not stored for
            // resending; the user only sees a warning.
            if (string.IsNullOrEmpty(provider) || string.IsNullOrEmpty(model)) return;
            if (_client == null || _client.State != ConnectionState.Ready)
            {
                _chat?.SetStatus("sidecar 未连接，模型选择未生效", WarnColor);
                Log.LogInfo("[配置] 模型 → " + provider + "/" + model + "（连接未就绪，未发送）");
                return;
            }
            // Provider and model go in the last two of nine arguments.
            if (_client.SendConfigSet(null, null, null, null, null, null, null, provider, model) == null)
            {
                _chat?.SetStatus("模型选择发送失败", WarnColor);
                Log.LogWarning("[配置] 模型 → " + provider + "/" + model + "（config.set 发送失败）");
                return;
            }
            _chat?.SetStatus(Strings.Get("model.switched", provider + "/" + model), OkColor);
            Log.LogInfo("[配置] 模型 → " + provider + "/" + model + "（config.set 已发送）");
        }

        // 状态变化回调可能来自 websocket 线程，先切回主线程。
        private void OnConfigChanged(ConfigState config)
        {
            // Runs on the socket thread. The state is stored in _lastConfig and ApplyConfigState
            // is posted, which reads whichever state is latest when it runs.
            if (config == null) return;
            Log.LogInfo($"[配置] 状态：{config}");
            _lastConfig = config;
            Post(ApplyConfigState);
        }

        // 按 sidecar 的 config.state 切换 UI：
        //   missing_key / invalid_key → 进入密钥录入（invalid_key 附带原因提示）
        //   unreachable              → 提示 sidecar/凭据问题，仍允许输入
        //   ready                    → 退出录入状态
        private void ApplyConfigState()
        {
            // Returns early until both a stored state and a created window exist.
            ConfigState config = _lastConfig;
            if (config == null || _chat == null || !_uiInitialized) return;

            // sidecar 就绪后，补发"尚未确认送达"的思考档位
            if (config.State == "ready" && _thinkingLevelDirty && _client != null)
            {
                // Resends the locally saved level while it is dirty; a successful send clears the
                // flag.
                string reqId = _client.SendConfigSet(null, null, null, null, _config.ThinkingLevel, null);
                _thinkingLevelDirty = reqId == null;
            }

            // 本地有未送达的档位选择时优先显示本地值，避免 config.state 回包覆盖待确认状态。
            if (_thinkingLevelDirty)
                _chat.ApplyThinkingLevel(_config.ThinkingLevel);
            else if (!string.IsNullOrEmpty(config.ThinkingLevel))
                _chat.ApplyThinkingLevel(config.ThinkingLevel);

            // The model list is refreshed on every state. State values other than the four below
            // change only the thinking level and models.
            _chat.ApplyModels(config);

            switch (config.State)
            {
                case "missing_key":
                    _chat.EnterKeyEntry(null);
                    break;
                case "invalid_key":
                    _chat.EnterKeyEntry(Strings.Get("key.invalid"));
                    break;
                case "unreachable":
                    // 端点不通 / 鉴权失败 / 模型不存在：提示一句，密钥录入仍可用
                    _chat.AppendSystem(Strings.Get("key.unreachable"));
                    _chat.EnterKeyEntry(null);
                    break;
                case "ready":
                    _chat.ExitKeyEntry();
                    _chat.SetStatus(Strings.Get("status.ready"));
                    break;
            }
        }

        // 存档变化时取消进行中的工具并清空面板；连接就绪后把存档绑定报给 sidecar。
        private void SyncSaveBinding()
        {
            // Runs every frame but acts only on change. Nothing is tracked until a client exists.
            // A new save key resets tools, caches, internal ids and the transcript and marks the
            // binding unsent. Sending waits for a ready connection and repeats each frame until
            // SendSaveBind succeeds.
            if (_client == null) return;
            string key = GameRefs.CurrentSaveKey();
            if (key != _saveKey)
            {
                // Passing OnToolDone lets cancelled calls still send a result to the sidecar.
                _tools?.CancelAll("存档切换", OnToolDone);
                _tools?.ClearCache();
                _saveKey = key;
                _saveSynced = false;
                _historyReplayedFor = null;
                _internalCalls.Clear();
                if (_chat != null && _chat.Created) _chat.ClearTranscript();
                Log.LogInfo("[存档] 当前存档变化：" + (key ?? "(无，主菜单)"));
            }
            if (_saveSynced) return;
            if (_client.State != ConnectionState.Ready) return;
            // A null key means no save is loaded; it is sent as an unbind with no name and no
            // tiers.
            string name = key != null ? GameRefs.CurrentSaveName() : null;
            // 绑定时一并上报当前存档的蓝图等级（可读时）。
            JsonValue tiers = null;
            if (key != null)
            {
                GameRefs.BlueprintTierInfo read = GameRefs.CurrentBlueprintTiers();
                if (read.Available)
                {
                    // Tier values are sent only when the game reports them readable; otherwise
                    // tiers stays null.
                    tiers = JsonValue.NewObject();
                    tiers.Set("assembler", read.Assembler);
                    tiers.Set("belt", read.Belt);
                    tiers.Set("inserter", read.Inserter);
                    tiers.Set("piler", read.Piler);
                    tiers.Set("stacking", read.Stacking);
                }
            }
            // On a failed send _saveSynced stays false, and the next frame tries again.
            if (_client.SendSaveBind(key, name, tiers) == null) return;
            _saveSynced = true;
            Log.LogInfo("[存档] 已上报绑定：" + (key ?? "(解绑)") + " / " + (name ?? "-"));
        }

        // sidecar 回报当前存档的绑定状态 + 持久化会话里的历史消息（回放进聊天面板）
        private void OnSaveBound(SaveBoundInfo info)
        {
            if (info == null) return;
            // HandleMessage calls this on the main thread, but the work is still queued, so it
            // runs on a later dispatcher drain.
            Post(() =>
            {
                if (_chat == null) return;
                if (string.IsNullOrEmpty(info.SaveKey))
                {
                    _historyReplayedFor = null;
                    _chat.AppendSystem(Strings.Get("save.unbound"));
                    return;
                }
                string display = string.IsNullOrEmpty(info.SaveName) ? info.SaveKey : info.SaveName;
                // History is replayed only if there are messages, this save has not been fully
                // replayed yet, and no reply is streaming. Replay clears the transcript first so
                // history is not appended after old lines.
                bool replayHistory = info.History != null && info.History.Count > 0
                                     && info.SaveKey != _historyReplayedFor
                                     && !_streaming;
                // 回放前先清空面板
                if (replayHistory) _chat.ClearTranscript();
                if (!info.Existed)
                    _chat.AppendSystem(Strings.Get("save.new", display));
                else if (info.MessageCount > 0)
                    _chat.AppendSystem(Strings.Get("save.bound", display, info.MessageCount));
                else
                    _chat.AppendSystem(Strings.Get("save.bound.nocount", display));

                if (replayHistory)
                {
                    int replayed = 0;
                    int failed = 0;
                    foreach (HistoryMessageInfo m in info.History)
                    {
                        if (m == null || string.IsNullOrEmpty(m.Text))
                            continue;
                        try
                        {
                            if (m.Role == "user") _chat.AppendUser(m.Text, m.Timestamp, m.GameTime);
                            else
                            {
                                _chat.AppendHistoryReply(m);
                                if (m.Cards != null)
                                {
                                    foreach (BlueprintCardInfo memory in m.Cards)
                                    {
                                        // Cards without a creation date get one from the message
                                        // timestamp as a local yyyy-MM-dd date; a timestamp of 0
                                        // leaves the date empty.
                                        if (memory != null && string.IsNullOrEmpty(memory.CreatedAt) && m.Timestamp > 0L)
                                            memory.CreatedAt = DateTimeOffset.FromUnixTimeMilliseconds(m.Timestamp).LocalDateTime.ToString("yyyy-MM-dd");
                                        _chat.AppendBlueprintCard(memory);
                                    }
                                }
                            }
                            replayed++;
                        }
                        catch (Exception ex)
                        {
                            // 单条失败不中断其余回放，但要留日志——否则回放不全时
                            // 无法区分"会话里就没有"与"渲染出错被静默丢了"。
                            failed++;
                            Log.LogWarning("[存档] 回放历史消息失败（" + m.Role + "）：" + ex.Message);
                        }
                    }
                    // The save is marked replayed only when no message failed, so a partial replay
                    // is tried again on the next save.bound for the same save.
                    if (failed == 0) _historyReplayedFor = info.SaveKey;
                    Log.LogInfo($"[存档] 回放历史：{replayed} 条，失败 {failed} 条（存档 {info.SaveKey}）");
                }
                _chat.SetStatus(Strings.Get("status.ready"), OkColor);
            });
        }

        // 用游戏主界面的样式覆盖聊天窗口的默认样式。样式抓到只生效一次；抓不到则下一帧再试。
        private void TryApplyGameStyle()
        {
            // Applies the style at most once per plugin lifetime, since _styleApplied is never
            // reset; a window rebuilt after a scene change gets the style in EnsureUi instead.
            if (_styleApplied || !_uiInitialized) return;
            UIRoot root = GameRefs.UiRoot;
            if (root == null) return;                   // UIRoot 尚不可用：下帧再试
            if (!UiStyle.TryCapture(root, Log)) return; // 游戏原生样式尚未就绪：下帧再试
            // Also sets _styleCaptured so later rebuilds in EnsureUi apply UiStyle.Current
            // directly.
            _styleCaptured = true;
            _chat.ApplyStyle(UiStyle.Current);
            _styleApplied = true;
            Log.LogInfo("[样式] 已套用游戏原生面板样式。");
        }

        private void OnWindowOpened()
        {
            // 欢迎语只在面板为空时显示一次。
            if (!_welcomeShown && _chat.TranscriptEmpty)
            {
                _welcomeShown = true;
                _chat.AppendSystem(Strings.Get("welcome"));
            }
            // Without a client the disconnected hint is appended every time the window opens; with
            // a client that is not ready, only the status changes.
            if (_client == null)
            {
                _chat.AppendSystem(Strings.Get("hint.disconnected"));
                return;
            }
            if (_client.State == ConnectionState.Ready) return;
            _chat.SetStatus(Strings.Get("status.connecting"));
        }

        private void ShowHint(string hint)
        {
            // Before the window exists the hint is held in _pendingHint, replacing any earlier
            // one.
            if (_chat.Created) _chat.AppendSystem(hint);
            else _pendingHint = hint;
        }

        // =============================================================
        // 蓝图卡：执行由 UI 传递的结构化动作（详情/粘贴）
        // =============================================================
        private void OnBlueprintCardAction(BlueprintCardInfo card, BlueprintCardAction action)
        {
            // Inspect runs TryInspect, and any other action pastes. An exception counts as failure
            // with the not-in-game text. Success closes the window; failure appends the feedback,
            // or a fallback text when it is null.
            if (card == null) return;
            bool ok;
            string feedback;
            try
            {
                ok = action == BlueprintCardAction.Inspect
                    ? BlueprintActions.TryInspect(card, out feedback)
                    : BlueprintActions.TryPaste(card, out feedback);
            }
            catch (Exception ex)
            {
                Log.LogWarning($"[蓝图卡] {action} 异常：{ex.Message}");
                ok = false;
                feedback = Strings.Get("blueprint.card.not_in_game");
            }
            if (!ok)
            {
                Log.LogInfo($"[蓝图卡] {action} 失败：{feedback}");
                _chat.AppendSystem(feedback ?? Strings.Get("blueprint.card.open_failed"));
            }
            else
            {
                _chat.SetOpen(false);
            }
        }

        private void OnUserSubmitted(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            // The user's line is shown before the connection check, so it appears even when it is
            // not sent; 0 is passed as its timestamp.
            _chat.AppendUser(text, 0L, null);

            if (_client == null || _client.State != ConnectionState.Ready)
            {
                _chat.AppendSystem("尚未连接到 sidecar，消息未发送。");
                return;
            }

            // Reset so the reply opens a new stream.
            _streaming = false;
            string id = _client.SendPrompt(text);
            if (id == null)
            {
                _chat.AppendSystem("发送失败（连接状态已变化）。");
                return;
            }
            _promptById[id] = text; // 收到 final 时用它汇报送达时间
            _chat.SetStatus(Strings.Get("status.thinking"), AccentColor);
        }

        // =============================================================
        // 工具
        // =============================================================
        private void Post(Action action)
        {
            // Background callbacks use this to reach the main thread; the work runs when Update
            // drains the dispatcher.
            _dispatcher.Post(action);
        }

        private string ResolvePluginDir()
        {
            try
            {
                // Uses the directory of the loaded plugin assembly; an exception or an empty value
                // falls back to BepInEx's plugin path.
                string location = Info != null ? Info.Location : null; // 指向 DallaTor.dll
                if (!string.IsNullOrEmpty(location))
                {
                    string dir = Path.GetDirectoryName(location);
                    if (!string.IsNullOrEmpty(dir)) return dir;
                }
            }
            catch { }
            return Paths.PluginPath;
        }

        private static string Short(string value)
        {
            if (string.IsNullOrEmpty(value)) return "?";
            // Null or empty gives "?", and strings of up to 8 characters are returned unchanged;
            // for example "abcdef123456" becomes "abcdef12…".
            return value.Length <= 8 ? value : value.Substring(0, 8) + "…";
        }
    }
}
