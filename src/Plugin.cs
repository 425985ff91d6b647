/*
 * Runs the in-game agent chat as a BepInEx plugin. Awake builds config, a main-thread dispatcher,
 * tool dispatcher, hotkey service and chat window, then prepares the sidecar on a background task.
 * The sidecar client raises connection, message and config events on its own thread, and the
 * handlers Post them so HandleMessage and all UI work run inside Update's budgeted drain. Update
 * also keeps the save binding current, ticks tools, rebuilds the UI when a scene destroys it, and
 * handles Escape and the hotkey. Pending asks, write confirmations, regenerations and debug
 * requests live in fields keyed by call or request id, and they are answered or cleared on
 * disconnect, save switch or unload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using global::DallaTor.Common.Json;
using global::DallaTor.Common.Protocol;
using global::DallaTor.Common.Transport;
using global::DallaTor.Config;
using global::DallaTor.Core;
using global::DallaTor.Game;
using global::DallaTor.Game.Tools;
using global::DallaTor.I18n;
using global::DallaTor.Input;
using global::DallaTor.UI;
using UnityEngine;

namespace DallaTor
{
    /// <summary>
    /// BepInPlugin reads the three constants below, so they must stay compile-time constants.
    /// BepInProcess makes BepInEx load this plugin only into the named executable.
    /// </summary>
    [BepInPlugin(Guid, PluginName, PluginVersion)]
    [BepInProcess("DSPGAME.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx names this plugin's config file after the GUID, so changing the value starts
        /// from a fresh config file.
        /// </summary>
        public const string Guid = "dallator";
        public const string PluginName = "DallaTor";
        /// <summary>
        /// Awake writes this into the load log after initialisation succeeds.
        /// </summary>
        public const string PluginVersion = "1.2.342";

        /// <summary>每帧用于分发主线程任务的时间预算（毫秒）。</summary>
        private const int MainThreadBudgetMs = 4;

        /// <summary>
        /// Assigned first thing in Awake and set back to null at the end of OnDestroy, so any
        /// reader must handle null after unload.
        /// </summary>
        internal static Plugin Instance { get; private set; }
        /// <summary>
        /// Assigned before the try block in Awake. The init-failure path, the client's log relay
        /// and OnDestroy's warnings can all use it, and OnDestroy still checks it for null.
        /// </summary>
        internal static ManualLogSource Log { get; private set; }

        /// <summary>
        /// Null only if the PluginConfig constructor throws. Every public settings entry point
        /// checks it before use.
        /// </summary>
        private PluginConfig _config;
        private MainThreadDispatcher _dispatcher;
        /// <summary>
        /// Supplies DataDir and prepares the sidecar on the background task. OnDestroy calls
        /// Shutdown on it last, after the client has stopped.
        /// </summary>
        private SidecarLauncher _launcher;
        /// <summary>
        /// Written on the background task in PrepareSidecar and read on the main thread. It stays
        /// null until preparation succeeds, so every use checks for null or reads a copy first.
        /// </summary>
        private SidecarClient _client;
        private HotkeyService _hotkey;
        /// <summary>
        /// Created in Awake but only built into a Unity window by EnsureUi. Use Created and
        /// _uiInitialized to tell whether its controls exist yet.
        /// </summary>
        private ChatWindow _chat;
        /// <summary>
        /// Starts game-side tool calls. Completed results come back through OnToolDone, either
        /// straight from Begin or from the per-frame Tick.
        /// </summary>
        private GameToolDispatcher _tools;

        /// <summary>
        /// Resolved by ResolvePluginDir before the launcher is constructed, because the launcher
        /// takes it as an argument.
        /// </summary>
        private string _pluginDir;

        // ---- 状态 ----
        private bool _uiInitialized;
        /// <summary>
        /// True while an agent text bubble is open. The first text delta sets it, and idle status,
        /// final, interrupted or error messages, conversation changes and steering close the bubble
        /// and clear it.
        /// </summary>
        private bool _streaming;
        /// <summary>
        /// Mirrors whether the focused conversation's status is anything other than idle.
        /// OnUserSubmitted uses it to send a new message as a steer instead of a fresh prompt.
        /// </summary>
        private bool _agentRunning;
        /// <summary>
        /// Holds a hint raised before the chat window exists. EnsureUi prints it once after
        /// creation and then clears it.
        /// </summary>
        private string _pendingHint;
        /// <summary>
        /// Volatile because PrepareSidecar reads and sets it on a thread-pool thread. It makes any
        /// second call a no-op.
        /// </summary>
        private volatile bool _sidecarStartAttempted;
        /// <summary>
        /// Prevents one failure from logging an error every frame while EnsureUi retries. It is
        /// reset after a successful build, so a later failure is logged again.
        /// </summary>
        private bool _uiCreateFailureLogged;
        /// <summary>
        /// Set once TryApplyGameStyle succeeds and never cleared, so the game's style is applied
        /// only once per plugin lifetime.
        /// </summary>
        private bool _styleApplied;
        /// <summary>
        /// Set when Awake throws. Update then stops right after the settings tab calls.
        /// </summary>
        private bool _initFailed;
        /// <summary>
        /// Maps a tool callId to its conversationId, recorded in OnToolCall. OnToolDone reads the
        /// entry and removes it to decide whether the result belongs to the conversation on screen.
        /// </summary>
        private readonly Dictionary<string, string> _toolConversations = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a prompt request id to its text. A final message with that replyTo records the
        /// round's game time and removes the entry. While any entry remains, debug commands are
        /// refused as busy.
        /// </summary>
        private readonly Dictionary<string, string> _promptById = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Holds a localized error per background conversation. It is shown once when that
        /// conversation is switched to, dropped when the user submits in it, and cleared on
        /// backoff.
        /// </summary>
        private readonly Dictionary<string, string> _conversationErrors = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a history-delete request id to the text and conversation to re-prompt once the
        /// sidecar confirms the delete in history.deleted.
        /// </summary>
        private readonly Dictionary<string, PendingRegenerate> _regenerateDeleteId = new Dictionary<string, PendingRegenerate>(StringComparer.Ordinal);

        // ---- 直连调试 ----
        private readonly Dictionary<string, DebugRequest> _debugById = new Dictionary<string, DebugRequest>(StringComparer.Ordinal);

        // ---- 写操作 ----
        private readonly HashSet<string> _internalCalls = new HashSet<string>(StringComparer.Ordinal);

        // ---- 配置与权限 ----
        private ConfigState _lastConfig;
        /// <summary>
        /// The config state last rendered, so key and reachability notices are appended only on a
        /// transition. Nulling it after a UI rebuild makes the next state count as new.
        /// </summary>
        private string _lastConfigState;
        /// <summary>
        /// Set when a thinking-level change could not be sent. While set, the UI keeps showing the
        /// local level, and ApplyConfigState resends it once the config state is ready.
        /// </summary>
        private bool _thinkingLevelDirty;
        /// <summary>
        /// Same retry rule as the thinking flag, applied to the permission level.
        /// </summary>
        private bool _permissionLevelDirty;

        // ---- Mod 插件列表 ----
        private string _lastModsSnapshot;

        // ---- 最终回复去重 ----
        private string _lastFinalReplyTo;

        // ---- 存档绑定 ----
        private string _saveKey;

        // ---- ask_user ----
        private PendingAsk _pendingAsk;
        /// <summary>
        /// Non-null only when an ask arrived while the window was closed. ShowDeferredPrompt shows
        /// these questions the next time the window opens.
        /// </summary>
        private List<AskQuestion> _pendingAskQuestions;

        // ---- 写操作确认 ----
        private readonly ConfirmationService _confirmation = new ConfirmationService();
        /// <summary>
        /// A registered confirmation that could not be shown because the window was closed. The
        /// advisor tip stands in for it until the window opens.
        /// </summary>
        private ConfirmRequestInfo _pendingConfirm;

        // ---- 红点提示 ----
        private AdvisorNotifier _advisor;
        /// <summary>
        /// True once save.bind has been sent for the current save key and sandbox flag.
        /// Reconnecting, a save change or a sandbox change clears it so the binding is resent.
        /// </summary>
        private bool _saveSynced;
        /// <summary>
        /// The sandbox flag last reported with save.bind, compared each frame to detect a toggle
        /// within the same save.
        /// </summary>
        private bool _sandboxValue;
        /// <summary>
        /// The save key for which the sandbox notice was last printed, so reloading history in that
        /// save does not repeat it.
        /// </summary>
        private string _sandboxNoticeFor;
        /// <summary>
        /// Set once MarkerSanitizer.FixAll returns a non-negative result, and cleared on every save
        /// switch so each save is cleaned once.
        /// </summary>
        private bool _markersSanitized;
        /// <summary>
        /// The ReplayKey of the conversation whose history is already on screen. A save.bound for
        /// the same key does not wipe and replay the transcript.
        /// </summary>
        private string _historyReplayedFor;
        /// <summary>
        /// Ensures the welcome line appears only for the first open with an empty transcript in
        /// this plugin lifetime.
        /// </summary>
        private bool _welcomeShown;

        // ---- 游戏面板样式等待 ----
        private bool _styleCaptured;
        /// <summary>
        /// Counts frames in which EnsureUi could not capture the game style. It is never reset, so
        /// after the first timeout later rebuilds do not wait again.
        /// </summary>
        private int _styleWaitFrames;

        /// <summary>
        /// At 60 frames per second, 360 failed captures is about six seconds before the window is
        /// built with the built-in fallback colours.
        /// </summary>
        private const int StyleWaitFramesBeforeFallback = 360;

        /// <summary>
        /// Taken from the ready payload and cleared on backoff or disconnect. It is mirrored into
        /// SettingsPageView at each of those points.
        /// </summary>
        public string ServerVersion { get; private set; }

        /// <summary>
        /// Before the launcher exists, for example when Awake failed, this falls back to
        /// SidecarLauncher's default directory.
        /// </summary>
        public string DataDir { get { return _launcher == null ? SidecarLauncher.DefaultDataDir() : _launcher.DataDir; } }

        /// <summary>
        /// Prefers the chat window's current level and falls back to the stored config. It is null
        /// only when neither exists.
        /// </summary>
        public string CurrentPermissionLevel
        {
            get { return _chat == null ? (_config == null ? null : _config.PermissionLevel) : _chat.PermissionLevel; }
        }

        /// <summary>
        /// "send" and "newline" return their own chords. Any other action string, including null,
        /// returns the window hotkey chord.
        /// </summary>
        public KeyChord CurrentKeyBinding(string action)
        {
            if (_config == null) return KeyChord.None;
            switch (action)
            {
                case "send": return _config.SendChord;
                case "newline": return _config.NewlineChord;
                default: return _config.HotkeyChord;
            }
        }

        /// <summary>
        /// Returns null when config is missing. Otherwise the conflict text comes from
        /// PluginConfig.
        /// </summary>
        public string KeyConflict(string action, KeyChord chord)
        {
            return _config == null ? null : _config.KeyConflict(action, chord);
        }

        /// <summary>
        /// After the config resets, the new chords are pushed into the hotkey service and chat
        /// window so they apply without a restart.
        /// </summary>
        public void ResetKeyBindingsFromSettings()
        {
            if (_config != null) _config.ResetKeyBindings();
            if (_config == null) return;
            if (_hotkey != null) _hotkey.SetKey(_config.HotkeyChord);
            if (_chat != null) _chat.ApplyKeyBindings(_config.SendChord, _config.NewlineChord);
        }

        /// <summary>
        /// Returns false and changes nothing when config is missing, the chord is None, or
        /// PluginConfig rejects the binding. On success, both live consumers are updated and the
        /// change is logged.
        /// </summary>
        public bool ApplyKeyBindingFromSettings(string action, KeyChord chord)
        {
            if (_config == null) return false;
            if (chord.IsNone) return false;
            if (!_config.SetKeyBinding(action, chord)) return false;
            if (_hotkey != null) _hotkey.SetKey(_config.HotkeyChord);
            if (_chat != null) _chat.ApplyKeyBindings(_config.SendChord, _config.NewlineChord);
            Log.LogInfo("[配置] 按键 " + action + " → " + chord.Format());
            return true;
        }

        /// <summary>
        /// With a chat window, the level goes through its setter. Without one,
        /// OnPermissionLevelChanged is called directly so config and sidecar still receive the
        /// level.
        /// </summary>
        public void ApplyPermissionLevelFromSettings(string level)
        {
            if (_chat != null) _chat.SetPermissionLevelFromSettings(level);
            else OnPermissionLevelChanged(level);
        }

        // ================================================================
        //  生命周期 · Awake
        // ================================================================

        private void Awake()
        {
            // Set before the try block so OnDestroy and the failure log still work when
            // construction below throws.
            Instance = this;
            Log = Logger;
            try
            {
                // From here until the launcher is created, any exception sets _initFailed and
                // returns before the sidecar task starts.
                _config = new PluginConfig(Config);

                // Assigned before any tool call can arrive, so Protocol's write checks already
                // have ModManifest.IsWrite attached.
                Protocol.ExtraWriteTool = ModManifest.IsWrite;
                GoalPanelOverride.Apply(_config.ShowAiGoalsInFreeExplore, _config.ShowAiGoalsInSandbox);
                // Created before the client exists because every client-thread callback reaches
                // the UI through Post into this dispatcher.
                _dispatcher = new MainThreadDispatcher();
                _tools = new GameToolDispatcher(Log);
                _hotkey = new HotkeyService(_config);
                // The advisor takes the hotkey service, so the hotkey must be constructed first.
                _advisor = new AdvisorNotifier(_hotkey);

                _chat = new ChatWindow();
                // Subscribed once here. The same ChatWindow object is kept across scene rebuilds
                // and only reset, so these handlers stay attached.
                _chat.Submitted += OnUserSubmitted;
                _chat.ThinkingLevelChanged += OnThinkingLevelChanged;
                _chat.PermissionLevelChanged += OnPermissionLevelChanged;
                _chat.WithdrawRequested += OnReplyWithdrawRequested;
                _chat.CompactionUndoRequested += OnCompactionUndoRequested;
                _chat.RegenerateRequested += OnRegenerateRequested;
                _chat.ConversationCreateRequested += OnConversationCreateRequested;
                _chat.ConversationSwitchRequested += OnConversationSwitchRequested;
                _chat.ConversationDeleteRequested += OnConversationDeleteRequested;
            _chat.ConversationRenameRequested += OnConversationRenameRequested;
            _chat.ConversationPinRequested += OnConversationPinRequested;
            _chat.BreakRequested += OnBreakRequested;
                _chat.BlueprintCardActionRequested += OnBlueprintCardAction;
                _chat.AskCompleted += OnAskCompleted;
                _chat.AskCancelled += OnAskCancelled;
                _chat.ConfirmationChosen += OnConfirmationChosen;

                // Resolved before the launcher because SidecarLauncher takes the directory in its
                // constructor.
                _pluginDir = ResolvePluginDir();
                _launcher = new SidecarLauncher(_config, Log, _pluginDir);
            }
            catch (Exception ex)
            {
                // After this the plugin is inert. Update stops after the settings tab calls, and
                // no sidecar preparation is started.
                _initFailed = true;
                Logger.LogError("初始化失败，插件将不可用：" + ex);
                return;
            }

            // Reached only when construction succeeded, so _config and _launcher are non-null for
            // these log lines.
            Log.LogInfo(PluginName + " " + PluginVersion + " 已加载");
            Log.LogInfo("插件目录：" + _pluginDir);
            Log.LogInfo("热键：" + _config.HotkeyChord.Format() + "（建造模式让位 = " + _config.HotkeyRequireNoBuildTool + "）");
            Log.LogInfo("sidecar：" + _config.LaunchMode + " @ " + _config.SidecarHost + ":" + _config.SidecarPort);
            Log.LogInfo("数据目录：" + _launcher.DataDir);

            // sidecar 准备操作不在 Awake 阻塞，放后台启动。
            System.Threading.Tasks.Task.Run(PrepareSidecar);
        }

        // ================================================================
        //  主线程循环 · Update
        // ================================================================

        private void Update()
        {
            // Both settings tab calls run before the _initFailed check, so the settings tab keeps
            // working even when initialisation failed.
            ModelSettingsTab.Tick();
            ModelSettingsTab.Watch();
            if (_initFailed) return;

            // Posted client-thread work runs first each frame, so connection changes and messages
            // are applied before this frame's UI logic. Each action's exception is logged through
            // the callback.
            _dispatcher.Drain(MainThreadBudgetMs, ex => Log.LogError("主线程任务异常：" + ex));

            // Runs before any UI check, so a save change cancels pending work and rebinds even
            // while the window cannot be shown.
            SyncSaveBinding();

            // 限时 Tether 推进，每帧都要跑
            GameTether.Update();

            // 小目标系统 tick
            GameGoals.Tick();

            // 排出本帧完成的工具任务（主线程收尾），并把结果交还给 sidecar。
            _tools.Tick(2, OnToolDone);

            // ---- 检测 UI 是否被游戏随场景销毁 ----
            // 窗口挂在 UIRoot 下，退回主菜单会销毁它。销毁后必须重建。
            if (_uiInitialized && !_chat.Alive)
            {
                // Clearing the flag makes EnsureUi rebuild. Streaming state, the chat object's
                // internals and the menu button are reset, and the cached config state is dropped
                // so the rebuilt window announces the current config again.
                _uiInitialized = false;
                _streaming = false;
                _chat.Reset();
                AgentMenuButton.Reset();
                _lastConfigState = null;
                Log.LogInfo("UI 随场景销毁，将在新场景中重建。");
            }

            // Returns early until the player is in game with a UIRoot, a captured style or an
            // expired wait, and a usable font.
            EnsureUi();
            if (!_uiInitialized) return;

            // Outside a game, for example at the main menu, the window is closed and tips are
            // dismissed, and nothing below runs.
            if (!GameRefs.IsInGame)
            {
                if (_chat.IsOpen) _chat.SetOpen(false);
                _advisor.DismissAll();
                return;
            }

            // Only runs when the window is built and the player is in game.
            _chat.Tick();

            // “菜单里”只是普通按钮点击；真正的窗口动作仍回到本帧 Update，避免 EventSystem 改动聊天控件。
            KeyCode resolvedKey;
            // The hotkey chord is reduced to a single KeyCode for the menu button. The button's
            // click only calls OpenChatFromMenu, which then acts in this frame's flow.
            KeyChordInput.TryResolve(_hotkey.Key, out resolvedKey);
            AgentMenuButton.Ensure(resolvedKey, OpenChatFromMenu);

            // FixAll returns a negative value when it could not finish, and the next frame tries
            // again. A save switch clears the flag so each save is cleaned.
            if (_uiInitialized && !_markersSanitized && GameRefs.IsInGame)
            {
                // 清理历史遗留的异常标记。
                int r = MarkerSanitizer.FixAll(Log);
                if (r >= 0) _markersSanitized = true;
            }

            // ---- ask_user 交互：处理超时 ----
            CheckAskTimeout();

            // ---- 写操作确认：超时必须回传拒绝，避免 sidecar 永久等待 ----
            CheckConfirmTimeout();

            // Retried every frame until the game's style has been captured and applied once.
            TryApplyGameStyle();

            // ESC 关闭窗口。
            // 有编辑焦点时只退失焦，不关窗；
            // 且本帧若结束了标题编辑，不关窗口。
            if (_chat.IsOpen && _hotkey.EscapePressedThisFrame)
            {
                // With a text field focused, Escape only removes focus. The window closes only
                // when no title edit ended and the chat did not already consume Escape this frame.
                if (_chat.AnyInputFocused)
                {
                    _chat.BlurActiveInput();
                }
                else if (!_chat.TitleEditEndedThisFrame && !_chat.EscapeUsedThisFrame)
                {
                    _chat.SetOpen(false);
                }
                // An Escape frame returns early, so the hotkey toggle and the advisor tick are
                // skipped for that frame.
                return;
            }

            // ShouldToggle gets the open and focus state and reports why a press was rejected. The
            // reason is logged below when a key press did not toggle.
            if (_hotkey.ShouldToggle(_chat.IsOpen, _chat.AnyInputFocused, out var rejectReason))
            {
                // The toggle direction is captured before SetOpen so the open branch can run
                // OnWindowOpened.
                bool willOpen = !_chat.IsOpen;
                _chat.SetOpen(willOpen);
                if (willOpen)
                {
                    // Runs only on open. It dismisses tips and shows a deferred confirmation or
                    // ask.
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
                // 按了键却没切换 → 留一条诊断日志，便于判断“被让位了”还是“别的问题”。
                Log.LogInfo("[热键] " + _hotkey.Key + " 已按下但被拒绝：" + rejectReason);
                // Also logs what the hotkey gate saw, so a rejected press can be traced to its
                // cause.
                Log.LogInfo("[热键]   判定依据：" + GameRefs.DescribeHotkeyGate());
            }

            // Reached only in game on frames without Escape handling.
            _advisor.Tick();
        }

        /// <summary>
        /// 聊天窗口需要屏蔽游戏输入时，镜像到游戏的打字开关。
        /// 放在 LateUpdate，盖在本帧其它重置之后。
        /// </summary>
        private void LateUpdate()
        {
            // Runs after Update so this write comes after other per-frame resets of the game's
            // typing flag. It is set only while the chat asks to suppress game input.
            if (_uiInitialized && _chat.WantsInputSuppressed)
            {
                // Only ever sets the flag to true. Releasing it is left to the game's own
                // per-frame reset once the chat stops asking.
                GameRefs.SetTextInputActive(true);
            }
        }

        /// <summary>
        /// Each step is wrapped separately so one failure cannot skip the rest. Pending asks and
        /// confirmations are answered while the client may still be connected, and the client stops
        /// before the launcher shuts the sidecar down.
        /// </summary>
        private void OnDestroy()
        {
            try { CancelPendingAsk("插件卸载", "cancelled"); } catch { }
            try { CancelPendingConfirm("插件卸载"); _confirmation.Clear(); GameTether.Clear(); } catch { }
            try { if (_advisor != null) _advisor.DismissAll(); } catch { }
            try { GoalPanelOverride.Unpatch(); } catch { }
            try { AgentMenuButton.Reset(); } catch (Exception ex) { if (Log != null) Log.LogWarning("清理 Game Menu 入口失败：" + ex.Message); }
            try { if (_chat != null) _chat.Destroy(); } catch (Exception ex) { if (Log != null) Log.LogWarning("清理 UI 失败：" + ex.Message); }
            try { if (_tools != null) _tools.CancelAll("插件卸载", null); } catch { }
            try { if (_client != null) _client.Stop(); } catch (Exception ex) { if (Log != null) Log.LogWarning("停止客户端失败：" + ex.Message); }
            try { if (_launcher != null) _launcher.Shutdown(); } catch (Exception ex) { if (Log != null) Log.LogWarning("回收 sidecar 失败：" + ex.Message); }
            // Cleared last so cleanup above can still reach Instance.
            Instance = null;
        }

        // ================================================================
        //  sidecar 准备与连接
        // ================================================================

        /// <summary>在后台线程准备 sidecar，完成后建立连接并启动客户端。</summary>
        private void PrepareSidecar()
        {
            // The flag is set before any work, so a second call returns at once even if this
            // attempt fails.
            if (_sidecarStartAttempted) return;
            _sidecarStartAttempted = true;
            try
            {
                Log.LogInfo("正在准备 sidecar…");
                string error;
                SidecarOptions options;
                // On failure the hint is posted because this runs off the main thread, and
                // ShowHint touches the chat window or _pendingHint.
                if (!_launcher.TryPrepare(out options, out error))
                {
                    Post(() =>
                    {
                        ShowHint(Strings.Get("hint.disconnected") + "\n" + error);
                    });
                    Log.LogError("sidecar 准备失败：" + error);
                    return;
                }

                // Handlers are attached before Start, so the first state change and messages from
                // the new connection are not missed.
                var client = new SidecarClient(options);
                client.StateChanged += OnClientStateChanged;
                client.Received += OnClientMessage;
                client.Log += msg => Log.LogDebug("[client] " + msg);
                client.ConfigChanged += OnConfigChanged;
                // Published before Start so main-thread code sees the client as soon as its first
                // posted events run.
                _client = client;
                ModelSettingsTab.Bind(client);
                client.Start();
            }
            catch (Exception ex)
            {
                // Any exception during preparation is logged and shown as a launch-failed hint.
                // The start flag stays set, so no retry follows.
                Log.LogError("准备 sidecar 时异常：" + ex);
                Post(() => ShowHint(Strings.Get("plugin.hint.launch_failed", ex.Message)));
            }
        }


        /// <summary>Mod 插件 API 的插件列表发生显式变化时发送增量 extensions 消息。</summary>
        internal bool NotifyExtensionsChanged()
        {
            // A local copy is used because _client is written from another thread.
            SidecarClient client = _client;
            if (client == null) return false;
            try
            {
                // The payload carries both the launcher's capability list and the current
                // extension list.
                JsonValue payload = Protocol.BuildClientState(SidecarLauncher.BuildCapabilities(), SidecarLauncher.BuildExtensions());
                bool sent = client.Send("extensions", payload, null);
                // The snapshot is stored only after a successful send. A failed send leaves the
                // old snapshot, so RefreshModExtensions tries again at the next Ready or prompt.
                if (sent) _lastModsSnapshot = ModBridge.Snapshot();
                else Log?.LogDebug("[mods] sidecar 未就绪，插件列表变化留给下次 hello");
                return sent;
            }
            catch (Exception ex)
            {
                Log?.LogWarning("[mods] 推送插件列表失败：" + ex.Message);
                return false;
            }
        }

        /// <summary>检测插件列表快照是否变化并推送。</summary>
        private void RefreshModExtensions()
        {
            // Called when the connection becomes Ready and before every new prompt. It sends only
            // when the ModBridge snapshot string differs ordinally from the last sent one.
            string current = ModBridge.Snapshot();
            if (string.Equals(current, _lastModsSnapshot, StringComparison.Ordinal)) return;
            NotifyExtensionsChanged();
        }

        /// <summary>
        /// Logs on the client thread and posts everything else, since every branch touches UI or
        /// main-thread state.
        /// </summary>
        private void OnClientStateChanged(ConnectionState state, string detail)
        {
            Log.LogInfo("[连接] " + state + " " + detail);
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
                    // Ready clears _saveSynced so SyncSaveBinding resends the current save on the
                    // next frame. Mod extensions are refreshed in case they changed while
                    // disconnected.
                    case ConnectionState.Ready:
                        _chat.SetStatus(Strings.Get("status.ready"), OkColor);
                        // 重连后重新绑定当前存档
                        _saveSynced = false;
                        SettingsPageView.ServerVersion = ServerVersion;
                        RefreshModExtensions();
                        break;
                    // Backoff abandons everything in flight: game tools, the ask, the
                    // confirmation, regenerations, stored background errors and debug requests. It
                    // keeps the confirmation store, write action stack and tether state that the
                    // disconnected branch clears.
                    case ConnectionState.Backoff:
                        ServerVersion = null;
                        SettingsPageView.ServerVersion = null;
                        _tools.CancelAll("连接退避", null);
                        CancelPendingAsk("连接退避", "tool_unavailable");
                        CancelPendingConfirm("连接退避");
                        _regenerateDeleteId.Clear();
                        _conversationErrors.Clear();
                        CancelPendingDebug();
                        _chat.ClearToolCatalog();
                        _agentRunning = false;
                        _chat.SetBusy(false);
                        _chat.SetStatus(Strings.Get("status.backoff") + " " + detail, WarnColor);
                        break;
                    // Covers every other state, such as disconnected. It also clears confirmation
                    // tokens, WriteActionStack and GameTether, but keeps stored background
                    // conversation errors.
                    default:
                        ServerVersion = null;
                        SettingsPageView.ServerVersion = null;
                        _tools.CancelAll("连接断开", null);
                        CancelPendingAsk("连接断开", "tool_unavailable");
                        CancelPendingConfirm("连接断开");
                        _confirmation.Clear();
                        WriteActionStack.Clear();
                        GameTether.Clear();
                        _regenerateDeleteId.Clear();
                        CancelPendingDebug();
                        _chat.ClearToolCatalog();
                        _agentRunning = false;
                        _chat.SetBusy(false);
                        _chat.SetStatus(Strings.Get("status.disconnected"));
                        break;
                }
            });
        }

        /// <summary>
        /// Runs on the client thread and only queues the message, so HandleMessage always runs on
        /// the main thread in arrival order.
        /// </summary>
        private void OnClientMessage(string type, JsonValue payload, string replyTo)
        {
            Post(() => HandleMessage(type, payload, replyTo));
        }

        /// <summary>sidecar 的事件没有带会话 ID 时仍按当前会话显示。</summary>
        private bool IsFocusedPayload(JsonValue payload)
        {
            // A missing conversation id, no chat, or no active conversation counts as focused. For
            // example, a payload for "b" while "a" is active returns false.
            string conversationId = payload == null ? null : payload["conversationId"].AsString();
            return string.IsNullOrEmpty(conversationId) || _chat == null ||
                   string.IsNullOrEmpty(_chat.ActiveConversationId) || conversationId == _chat.ActiveConversationId;
        }

        // ================================================================
        //  消息分发（主线程）
        // ================================================================

        private void HandleMessage(string type, JsonValue payload, string replyTo)
        {
            // Runs on the main thread through Post. Message types not listed are ignored.
            switch (type)
            {
                // A ready message resets streaming and busy state and loads the tool catalog. The
                // session id shows at most its first eight characters.
                case "ready":
                    {
                        string model = payload["agent"]["model"].AsString("?");
                        string sessionId = payload["sessionId"].AsString("?");
                        ServerVersion = payload["serverVersion"].AsString();
                        SettingsPageView.ServerVersion = ServerVersion;
                        ApplyToolCatalog(payload);
                        _streaming = false;
                        _agentRunning = false;
                        _chat.SetBusy(false);
                        _chat.AppendSystem(Strings.Get("plugin.connected", Short(sessionId), model));
                        break;
                    }
                case "status":
                    {
                        // Status for another conversation is ignored. That conversation's activity
                        // comes through conversation.activity instead.
                        if (!IsFocusedPayload(payload)) break;
                        string state = payload["state"].AsString(string.Empty);
                        // Every state other than "idle", including retrying and compacting, counts
                        // as running. SetBusy is called only when the value flips.
                        bool running = state != "idle";
                        if (_agentRunning != running)
                        {
                            _agentRunning = running;
                            _chat.SetBusy(running);
                        }
                        if (state == "thinking" || state == "tools")
                        {
                            _chat.SetStatus(state == "tools" ? Strings.Get("status.tools") : Strings.Get("status.thinking"), AccentColor);
                        }
                        else if (state == "idle")
                        {
                            // On idle the thinking block is closed as complete, any open stream
                            // bubble is closed, and the turn is marked finished.
                            _chat.EndThinking(true);
                            if (_streaming) { _chat.EndStream(); _streaming = false; }
                            _chat.FinishTurn();
                            _chat.SetStatus(Strings.Get("status.ready"), OkColor);
                        }
                        else if (state == "retrying")
                        {
                            _chat.EndThinking(false);
                            _chat.SetStatus(Strings.Get("plugin.status.retrying"), WarnColor);
                        }
                        else if (state == "compacting")
                        {
                            _chat.EndThinking(false);
                            _chat.SetStatus(Strings.Get("status.compacting"), WarnColor);
                        }
                        break;
                    }
                case "stream":
                    {
                        if (!IsFocusedPayload(payload)) break;
                        // The channel defaults to "text". Other channels are ignored.
                        string channel = payload["channel"].AsString("text");
                        if (channel == "reasoning")
                        {
                            _chat.AppendThinkingDelta(payload["delta"].AsString(string.Empty));
                            _chat.SetStatus(Strings.Get("status.thinking"), AccentColor);
                        }
                        else if (channel == "text")
                        {
                            // The first text delta closes the thinking block as incomplete and
                            // opens a new agent bubble. Later deltas append to it.
                            if (!_streaming)
                            {
                                _chat.EndThinking(false);
                                _streaming = true;
                                _chat.BeginStream(Strings.Get("agent"));
                            }
                            _chat.AppendStreamDelta(payload["delta"].AsString(string.Empty));
                        }
                        break;
                    }
                case "message":
                    {
                        // Non-final message events are ignored; text arrives through stream
                        // deltas.
                        if (!payload["final"].AsBool()) break;
                        bool focused = IsFocusedPayload(payload);
                        string completedConversationId = payload["conversationId"].AsString();
                        // Dedup keys on replyTo. Finals without one are never deduplicated.
                        if (!string.IsNullOrEmpty(replyTo))
                        {
                            if (replyTo == _lastFinalReplyTo) break;
                            _lastFinalReplyTo = replyTo;
                        }
                        // Text blocks are joined with newlines and empty ones skipped. Blocks "A",
                        // "" and "B" give "A\nB".
                        string replyText = string.Empty;
                        foreach (JsonValue block in payload["content"].Items)
                        {
                            if (block["type"].AsString() != "text") continue;
                            string text = block["text"].AsString(string.Empty);
                            if (!string.IsNullOrEmpty(text)) replyText = string.IsNullOrEmpty(replyText) ? text : replyText + "\n" + text;
                        }
                        // An interrupted final ends the UI turn only when focused. The prompt
                        // entry is then dropped without recording a reply time.
                        if (payload["interrupted"].AsBool())
                        {
                            if (focused)
                            {
                                _chat.EndInterrupted();
                                _streaming = false;
                                _agentRunning = false;
                                _chat.SetBusy(false);
                                _chat.SetStatus(Strings.Get("status.ready"), OkColor);
                            }
                            // 中断时已发送的提问不写往返记录——回合被切断，内容可能不完整。
                            if (string.IsNullOrEmpty(replyTo)) break;
                            _promptById.Remove(replyTo);
                            break;
                        }
                        // A background final records the round's time and clears its prompt, but
                        // only when the prompt is known. Nothing is drawn.
                        if (!focused)
                        {
                            string backgroundPrompt = null;
                            if (!string.IsNullOrEmpty(replyTo)) _promptById.TryGetValue(replyTo, out backgroundPrompt);
                            if (string.IsNullOrEmpty(backgroundPrompt)) break;
                            RecordReplyTime(backgroundPrompt, replyText, completedConversationId ?? _chat.ActiveConversationId);
                            _promptById.Remove(replyTo);
                            break;
                        }
                        // Without a stream bubble the reply is printed block by block. Otherwise
                        // the streamed bubble is just closed.
                        _chat.EndThinking(true);
                        if (_streaming)
                        {
                            _chat.EndStream();
                            _streaming = false;
                        }
                        else
                        {
                            // 没流过：直接打印整段回复。
                            foreach (JsonValue block in payload["content"].Items)
                            {
                                if (block["type"].AsString() != "text") continue;
                                _chat.AppendLine(Strings.Get("agent"), block["text"].AsString(string.Empty));
                            }
                        }
                        // Steers have no prompt entry, so their finals record no reply time.
                        string prompt = null;
                        if (!string.IsNullOrEmpty(replyTo)) _promptById.TryGetValue(replyTo, out prompt);
                        if (!string.IsNullOrEmpty(prompt))
                        {
                            RecordReplyTime(prompt, replyText, completedConversationId ?? _chat.ActiveConversationId);
                            _promptById.Remove(replyTo);
                        }
                        // A tip is raised only when the window is closed; prompt may be null for
                        // steers.
                        if (_chat.IsOpen) break;
                        _advisor.NotifyReply(prompt, replyText);
                        break;
                    }
                case "confirm_request":
                    OnConfirmRequest(payload);
                    break;
                case "confirm_release":
                    OnConfirmRelease(payload);
                    break;
                case "tool_call":
                    OnToolCall(payload, replyTo);
                    break;
                case "tool_debug_result":
                    OnToolDebugResult(payload, replyTo);
                    break;
                case "error":
                    {
                        // An error for a conversation that is not on screen is only stored,
                        // overwriting any earlier one, and shown when the player switches there.
                        string conversationId = payload == null ? null : payload["conversationId"].AsString();
                        if (!string.IsNullOrEmpty(conversationId) && !string.IsNullOrEmpty(_chat?.ActiveConversationId) &&
                            conversationId != _chat.ActiveConversationId)
                        {
                            if (!string.IsNullOrEmpty(replyTo)) { _promptById.Remove(replyTo); }
                            string backgroundErrorCode = payload["code"].AsString("unknown");
                            string backgroundErrorMessage = payload["message"].AsString(string.Empty);
                            _conversationErrors[conversationId] = Strings.Get("plugin.error", backgroundErrorCode, backgroundErrorMessage);
                            break;
                        }
                        if (!IsFocusedPayload(payload)) break;
                        if (!string.IsNullOrEmpty(replyTo)) { _promptById.Remove(replyTo); }
                        string errorCode = payload["code"].AsString("unknown");
                        string errorMessage = payload["message"].AsString(string.Empty);
                        // 调试命令错误属于本地诊断，不应打断普通 Agent 回合。
                        DebugRequest debugRequest;
                        // Errors answering a debug command are shown as debug output. The agent
                        // turn is left untouched.
                        if (!string.IsNullOrEmpty(replyTo) && _debugById.TryGetValue(replyTo, out debugRequest))
                        {
                            _debugById.Remove(replyTo);
                            _chat.AppendDebugResult(Strings.Get("plugin.debug.call_failed", debugRequest.Name, errorCode, errorMessage));
                            _chat.SetStatus(Strings.Get("status.ready"), WarnColor);
                            break;
                        }
                        // Other errors end thinking and the turn, print the error, and close any
                        // stream bubble.
                        _chat.EndThinking(true);
                        _chat.FinishTurn();
                        _chat.AppendSystem(Strings.Get("plugin.error", errorCode, errorMessage));
                        if (_streaming) { _chat.EndStream(); _streaming = false; }
                        break;
                    }
                case "tool_activity":
                    {
                        if (!IsFocusedPayload(payload)) break;
                        // sidecar 执行工具时广播；已建好的卡片就地更新。
                        ToolActivityInfo activity = ToolActivityInfo.Parse(payload);
                        // Activities without a call id are dropped. A "start" phase opens a card,
                        // and any other phase finishes the card with that id.
                        if (activity == null || string.IsNullOrEmpty(activity.CallId)) break;
                        string label = ToolLabel(activity.Name);
                        if (activity.Phase == "start")
                            _chat.BeginToolCard(activity.CallId, label, activity.Args);
                        else
                            _chat.FinishToolCard(activity.CallId, label, activity.Ok, activity.Summary, activity.Detail);
                        break;
                    }
                case "blueprint_card":
                    {
                        if (!IsFocusedPayload(payload)) break;
                        // 蓝图卡片气泡；按钮交给蓝图动作查看或粘贴。
                        BlueprintCardInfo card = BlueprintCardInfo.Parse(payload);
                        // A card needs at least a file name or a path, otherwise it is not shown.
                        if (card == null || (string.IsNullOrEmpty(card.FileName) && string.IsNullOrEmpty(card.Path))) break;
                        _chat.AppendBlueprintCard(card);
                        break;
                    }
                case "link_card":
                    {
                        if (!IsFocusedPayload(payload)) break;
                        LinkCardInfo card = LinkCardInfo.Parse(payload);
                        if (card == null) break;
                        _chat.AppendLinkCard(card);
                        break;
                    }
                case "save.bound":
                    OnSaveBound(SaveBoundInfo.Parse(payload));
                    break;
                case "conversation.created":
                    OnConversationCreated(ConversationEventInfo.Parse(payload));
                    break;
                case "conversation.switched":
                    OnConversationSwitched(ConversationEventInfo.Parse(payload));
                    break;
                case "conversation.deleted":
                    OnConversationDeleted(ConversationEventInfo.Parse(payload));
                    break;
                case "conversation.updated":
                    OnConversationUpdated(ConversationEventInfo.Parse(payload));
                    break;
                    case "conversation.activity":
                        OnConversationActivity(ConversationActivityInfo.Parse(payload));
                        break;
                    case "conversation.renamed":
                        OnConversationRenamed(ConversationEventInfo.Parse(payload));
                        break;
                    case "conversation.pinned":
                        OnConversationPinned(ConversationEventInfo.Parse(payload));
                        break;
                // A history.deleted whose replyTo is a pending regenerate resends the original
                // text. Any other failed delete is treated as a failed withdraw.
                case "history.deleted":
                    {
                        HistoryDeletedInfo deleted = HistoryDeletedInfo.Parse(payload);
                        PendingRegenerate regenerate;
                        if (!string.IsNullOrEmpty(replyTo) && _regenerateDeleteId.TryGetValue(replyTo, out regenerate))
                        {
                            _regenerateDeleteId.Remove(replyTo);
                            if (deleted == null || !deleted.Ok)
                            {
                                string error = deleted == null || string.IsNullOrEmpty(deleted.Error)
                                    ? Strings.Get("plugin.error.unknown")
                                    : deleted.Error;
                                _chat.AppendSystem(Strings.Get("plugin.regenerate.failed_delete", error));
                                _chat.SetStatus(Strings.Get("status.ready"), OkColor);
                            }
                            else
                            {
                                _streaming = false;
                                // The prompt goes to the conversation the regenerate started in,
                                // falling back to the active one if none was recorded.
                                string targetConversationId = regenerate.ConversationId ?? _chat.ActiveConversationId;
                                string requestId = _client == null ? null : _client.SendPrompt(regenerate.Text, targetConversationId, _chat.GetRequiredTool(regenerate.Text), null);
                                if (requestId == null)
                                {
                                    _chat.AppendSystem(Strings.Get("plugin.regenerate.offline"));
                                    _chat.SetStatus(Strings.Get("status.ready"), OkColor);
                                }
                                else
                                {
                                    // Registered like a normal prompt so its final records a reply
                                    // time. The thinking status is shown only when that
                                    // conversation is on screen.
                                    _promptById[requestId] = regenerate.Text;
                                    if (string.IsNullOrEmpty(targetConversationId) || targetConversationId == _chat.ActiveConversationId)
                                        _chat.SetStatus(Strings.Get("status.thinking"), AccentColor);
                                    Log.LogInfo("[重新生成] 已删除旧回合，重新发送提问：" + requestId + "（会话 " + (targetConversationId ?? "当前") + "）");
                                }
                            }
                        }
                        else if (deleted != null && !deleted.Ok)
                        {
                            string code = string.IsNullOrEmpty(deleted.Error) ? Strings.Get("plugin.error.unknown") : deleted.Error;
                            _chat.AppendSystem(Strings.Get("plugin.withdraw.failed", code));
                        }
                        break;
                    }
                case "context.compacted":
                    {
                        ContextCompactedInfo compacted = ContextCompactedInfo.Parse(payload);
                        // For a conversation not on screen, only the game time is sent back, with
                        // timestamp 0. The compaction card is drawn only when focused.
                        if (!IsFocusedPayload(payload))
                        {
                            if (compacted == null) break;
                            SidecarClient backgroundClient = _client;
                            if (backgroundClient == null) return;
                            string backgroundConversationId = compacted.ConversationId ?? _chat?.ActiveConversationId;
                            backgroundClient.SendContextCompactedTime(compacted.CompactionId, backgroundConversationId,
                                ChatWindow.CurrentGameClock(), ChatWindow.CurrentGameTick(), 0L);
                            break;
                        }
                        if (compacted == null) break;
                        // A compaction ends any open stream bubble, and the card shows the token
                        // counts before and after.
                        _streaming = false;
                        _chat.AppendCompaction(compacted.Summary, ChatWindow.CurrentGameClock(), compacted.Timestamp, compacted.CompactionId,
                            compacted.TokensBefore, compacted.EstimatedTokensAfter);
                        _client?.SendContextCompactedTime(compacted.CompactionId, compacted.ConversationId ?? _chat.ActiveConversationId,
                            ChatWindow.CurrentGameClock(), ChatWindow.CurrentGameTick(), compacted.Timestamp);
                        break;
                    }
                case "history.compaction_undone":
                    {
                        HistoryCompactionUndoneInfo undone = HistoryCompactionUndoneInfo.Parse(payload);
                        // A successful undo removes that compaction's card. Either outcome returns
                        // the status to ready.
                        if (undone != null && undone.Ok)
                        {
                            _chat.RemoveCompaction(undone.CompactionId);
                            _chat.AppendSystem(Strings.Get("chat.compaction.undone"));
                            _chat.SetStatus(Strings.Get("status.ready"), OkColor);
                        }
                        else
                        {
                            string error = undone == null || string.IsNullOrEmpty(undone.Error) ? Strings.Get("plugin.error.unknown") : undone.Error;
                            _chat.AppendSystem(Strings.Get("chat.compaction.failed", error));
                            _chat.SetStatus(Strings.Get("status.ready"), OkColor);
                        }
                        break;
                    }
            }
        }

        // ================================================================
        //  sidecar 工具请求
        // ================================================================

        private void OnToolCall(JsonValue payload, string replyTo)
        {
            // An unparsable call is answered with invalid_args under replyTo, or under an empty id
            // when replyTo is missing, so the sidecar is not left waiting.
            ToolCallInfo call = ToolCallInfo.Parse(payload, replyTo);
            if (call == null)
            {
                Log.LogWarning("[tool] 收到无法解析的 tool_call");
                _client?.SendToolResult(replyTo ?? string.Empty, false, JsonValue.Null, "invalid_args",
                    "tool_call 缺少 name/callId", null, null);
                return;
            }
            // 暂存会话归属；工具完成后在会话焦点过滤处使用。
            if (!string.IsNullOrEmpty(call.ConversationId)) _toolConversations[call.CallId] = call.ConversationId;
            // The same focus rule as IsFocusedPayload, applied to the call's own conversation id.
            bool focused = string.IsNullOrEmpty(call.ConversationId) || _chat == null ||
                           string.IsNullOrEmpty(_chat.ActiveConversationId) || call.ConversationId == _chat.ActiveConversationId;
            // ask_user 由玩家直接回答，不走普通确认层，也不进入游戏工具 dispatcher。
            if (call.Name == "ask_user" || call.Name == "ui_ask_user")
            {
                // ask_user from a background conversation is refused at once rather than queued.
                if (!focused)
                {
                    SendAskError(call.CallId, "not_focused", "该会话不在前台，切换后再提问");
                    return;
                }
                HandleAskCall(call);
                return;
            }

            // 沙盒开关不允许的工具直接拒绝。
            if (!Protocol.SandboxAllows(call.Name, GameRefs.SandboxToolsEnabled))
            {
                // The sandbox check runs before the confirmation check, so a sandbox-only tool is
                // refused without consuming a token.
                _client?.SendToolResult(call.CallId, false, JsonValue.Null, "sandbox_required", Strings.Get("sandbox.required"), JsonValue.NewObject(), null);
                _chat?.SetStatus(Strings.Get("sandbox.required"), WarnColor);
                return;
            }
            // 写操作必须有玩家确认过的令牌。
            if (call.Risk > 0 || IsWriteToolName(call.Name))
            {
                // Calls with Risk above zero or a write tool name must present a token that
                // _confirmation accepts. The failure code it reports is sent back as the error
                // code.
                string confirmError;
                if (!_confirmation.TryConsume(call, out confirmError))
                {
                    _client?.SendToolResult(call.CallId, false, JsonValue.Null, confirmError, "写操作缺少有效的玩家确认令牌", JsonValue.NewObject(), null);
                    _chat?.SetStatus(Strings.Get("status.ready"), WarnColor);
                    return;
                }
            }
            // 内部调用不显示忙碌提示，也不建工具卡片。
            if (call.Internal)
            {
                // Internal calls get no status or card; the id is remembered so OnToolDone skips
                // UI too.
                _internalCalls.Add(call.CallId);
            }
            else if (focused)
            {
                _chat?.SetStatus(Strings.Get("plugin.status.reading", ToolLabel(call.Name)), AccentColor);
                // A card is opened only if the window's controls exist; the status line is set
                // regardless.
                if (_chat != null && _chat.Created) _chat.BeginToolCard(call.CallId, ToolLabel(call.Name), ToolArgsText(call.Args));
            }

            // If the tool dispatcher is missing, the call fails at once with tool_unavailable and
            // any opened card is finished as failed.
            if (_tools == null)
            {
                _client?.SendToolResult(call.CallId, false, JsonValue.Null, "tool_unavailable", Strings.Get("plugin.tool.not_ready"), null, null);
                _internalCalls.Remove(call.CallId);
                if (!call.Internal && _chat != null && _chat.Created)
                {
                    _chat.FinishToolCard(call.CallId, ToolLabel(call.Name), false, Strings.Get("plugin.tool.not_ready"), null);
                }
                return;
            }
            // Begin may finish synchronously and return the outcome. Otherwise it returns null,
            // and the result arrives through the per-frame Tick into OnToolDone.
            GameToolOutcome immediate = _tools.Begin(call.CallId, call.Name, call.Args, call.TimeoutMs);
            if (immediate != null) OnToolDone(immediate);
        }

        private void HandleAskCall(ToolCallInfo call)
        {
            // Only one ask can wait at a time. A second one is refused as busy, not queued.
            if (_pendingAsk != null)
            {
                SendAskError(call.CallId, "busy", "已有一个提问正在等待玩家回答");
                return;
            }
            List<AskQuestion> questions;
            string error;
            if (!AskArgs.TryParse(call.Args, out questions, out error))
            {
                SendAskError(call.CallId, "invalid_args", error);
                return;
            }
            // A build is attempted here because an ask may arrive before Update has created the
            // window.
            EnsureUi();
            if (!_uiInitialized || _chat == null || !_chat.Created)
            {
                SendAskError(call.CallId, "not_in_game", "聊天窗尚未就绪");
                return;
            }
            // With the window closed, the questions are held for ShowDeferredPrompt and a tip is
            // raised. The deadline keeps counting while the window stays closed.
            if (!_chat.IsOpen)
            {
                _pendingAskQuestions = questions;
                // The deadline is realtime seconds: a TimeoutMs of 30000 expires 30 s later, and 0
                // expires on the next frame's CheckAskTimeout.
                _pendingAsk = new PendingAsk { CallId = call.CallId, ConversationId = call.ConversationId, Deadline = Time.realtimeSinceStartup + (call.TimeoutMs / 1000f) };
                _advisor.NotifyAsk(questions);
                Log.LogInfo("[ask] 窗口关闭，已用顾问提示通知玩家（" + questions.Count + " 题）。");
                return;
            }
            // If the panel refuses the questions, the call fails at once and no pending ask is
            // stored.
            if (!_chat.ShowAsk(questions))
            {
                SendAskError(call.CallId, "tool_unavailable", "作答面板不可用或已有一个问题");
                return;
            }
            _pendingAsk = new PendingAsk
            {
                CallId = call.CallId,
                ConversationId = call.ConversationId,
                Deadline = Time.realtimeSinceStartup + (call.TimeoutMs / 1000f),
            };
            _chat.SetStatus(Strings.Get("ask.waiting"), AccentColor);
        }

        private static bool IsWriteToolName(string name)
        {
            return Protocol.IsWriteTool(name);
        }
        private void OnConfirmRequest(JsonValue payload)
        {
            ConfirmRequestInfo request = ConfirmRequestInfo.Parse(payload);
            if (request == null) { Log.LogWarning("[confirm] confirm_request 载荷无效"); return; }
            // 权限档位允许时自动放行写操作；否则走确认流程。
            string perm = string.IsNullOrEmpty(request.ModGuid) ? (_config != null ? _config.PermissionLevel : "limited") : ModPolicy.PermissionFor(request.ModGuid);
            string autoError;
            // Auto-approval still registers and resolves through _confirmation, like the manual
            // path, before the allow is sent. It is checked before the focus filter, so it also
            // covers background conversations.
            if (Protocol.AutoApprovesWrite(perm, request.Risk))
            {
                if (!_confirmation.TryRegister(request, out autoError)) { SendConfirmResult(request, false); Log.LogWarning("[confirm] 自动放行时无法登记确认请求：" + autoError); return; }
                ConfirmRequestInfo auto;
                if (!_confirmation.TryResolve(request.RequestId, true, out auto)) { SendConfirmResult(request, false); Log.LogWarning("[confirm] 自动放行的确认请求不合法 tool=" + request.Tool); return; }
                SendConfirmResult(auto, true);
                Log.LogInfo("[confirm] 权限 " + perm + "：自动同意 " + request.Tool + " risk=" + request.Risk + " callId=" + request.CallId);
                return;
            }
            // 会话焦点过滤：非当前会话的写操作一律拒绝
            if (!string.IsNullOrEmpty(request.ConversationId) && _chat != null &&
                !string.IsNullOrEmpty(_chat.ActiveConversationId) &&
                request.ConversationId != _chat.ActiveConversationId)
            {
                // Without auto-approval, writes from a conversation not on screen are denied
                // outright.
                SendConfirmResult(request, false);
                Log.LogInfo("[confirm] 非焦点会话请求，已拒绝：" + request.Tool + " " + request.ConversationId);
                return;
            }
            EnsureUi();
            if (!_uiInitialized || _chat == null || !_chat.Created)
            { SendConfirmResult(request, false); return; }
            // Registration failure is answered with deny, so the sidecar never waits on a request
            // the UI cannot track.
            if (!_confirmation.TryRegister(request, out autoError))
            {
                SendConfirmResult(request, false);
                Log.LogWarning("[confirm] 无法登记确认请求：" + autoError);
                return;
            }
            // The request stays registered while the window is closed. Its timeout still runs
            // through CheckConfirmTimeout.
            if (!_chat.IsOpen)
            {
                // 窗口关着：暂存确认并用顾问提示通知玩家，打开窗口时再显示。
                _pendingConfirm = request;
                _advisor.NotifyConfirm(request.Title, request.Body);
                Log.LogInfo("[confirm] 窗口关闭，已用顾问提示通知玩家 " + request.Tool + " callId=" + request.CallId);
                return;
            }
            // If the confirmation panel cannot be shown, the request is resolved as denied locally
            // and the denial is sent.
            if (!_chat.ShowConfirmation(request.Title, request.Body))
            {
                ConfirmRequestInfo ignored;
                _confirmation.TryResolve(request.RequestId, false, out ignored);
                SendConfirmResult(request, false);
                return;
            }
            _chat.SetStatus(Strings.Get("confirm.waiting"), AccentColor);
            Log.LogInfo("[confirm] 等待玩家确认 " + request.Tool + " callId=" + request.CallId);
        }

        private void OnConfirmationChosen(bool accepted)
        {
            // Acts on the store's current request, not _pendingConfirm. Nothing happens when none
            // is registered.
            ConfirmRequestInfo request = _confirmation.Current;
            if (request == null) return;
            ConfirmRequestInfo resolved;
            // If the store refuses to resolve the request, a denial is sent and the
            // sandbox-required status is shown instead of the player's choice.
            if (!_confirmation.TryResolve(request.RequestId, accepted, out resolved))
            {
                Log.LogWarning("[confirm] 拒绝不合法的确认请求 tool=" + request.Tool);
                SendConfirmResult(request, false);
                _chat?.SetStatus(Strings.Get("sandbox.required"), WarnColor);
                return;
            }
            SendConfirmResult(resolved, accepted);
            ClearPendingConfirm();
            _chat?.SetStatus(Strings.Get("status.ready"), accepted ? OkColor : WarnColor);
        }

        private void OnConfirmRelease(JsonValue payload)
        {
            // A release without a token is ignored; otherwise the token's lease is dropped from
            // the store.
            string token = payload["token"].AsString();
            if (string.IsNullOrEmpty(token)) return;
            _confirmation.Release(token);
            Log.LogInfo("[confirm] 脚本写租约已释放");
        }

        private void SendConfirmResult(ConfirmRequestInfo request, bool accepted)
        {
            // Does nothing without a client. The payload echoes the request id and token with
            // "allow" or "deny".
            if (request == null || _client == null) return;
            JsonValue payload = JsonValue.NewObject();
            payload.Set("requestId", request.RequestId);
            payload.Set("decision", accepted ? "allow" : "deny");
            payload.Set("token", request.Token);
            _client.Send("confirm_result", payload, null);
        }

        private void CancelPendingConfirm(string reason)
        {
            // Only the store's current request is cancelled. It is resolved as denied, the denial
            // is sent, and the deferred copy and tip are cleared.
            ConfirmRequestInfo request = _confirmation.Current;
            if (request == null) return;
            ConfirmRequestInfo ignored;
            _confirmation.TryResolve(request.RequestId, false, out ignored);
            SendConfirmResult(request, false);
            ClearPendingConfirm();
            if (_chat != null) _chat.CancelAsk();
            _chat?.SetStatus(Strings.Get("status.ready"), WarnColor);
            Log.LogInfo("[confirm] 取消确认：" + reason);
        }

        private void CheckConfirmTimeout()
        {
            // Expire yields the timed-out request, or null when none expired. The denial that
            // follows keeps the sidecar from waiting forever.
            ConfirmRequestInfo expired = _confirmation.Expire();
            if (expired == null) return;
            SendConfirmResult(expired, false);
            ClearPendingConfirm();
            if (_chat != null) _chat.CancelAsk();
            _chat?.SetStatus(Strings.Get("status.ready"), WarnColor);
        }

        /// <summary>
        /// Clears the deferred copy and its confirm tip; the store entry is handled by the callers.
        /// </summary>
        private void ClearPendingConfirm()
        {
            _pendingConfirm = null;
            _advisor?.Dismiss(AdvisorNotifier.ConfirmTipId);
        }

        private void OnAskCompleted(List<AskAnswer> answers)
        {
            // _pendingAsk is cleared before the result is sent, so a late second completion or
            // cancel finds null and returns.
            PendingAsk ask = _pendingAsk;
            if (ask == null) return;
            _pendingAsk = null;
            ClearPendingAsk();
            // On success the answers are sent as the tool result data, with an empty meta object.
            _client?.SendToolResult(ask.CallId, true, BuildAskAnswers(answers), null, null, JsonValue.NewObject(), null);
            _chat?.SetStatus(Strings.Get("status.ready"), OkColor);
        }

        private void OnAskCancelled()
        {
            PendingAsk ask = _pendingAsk;
            if (ask == null) return;
            _pendingAsk = null;
            ClearPendingAsk();
            _client?.SendToolResult(ask.CallId, false, JsonValue.Null, "cancelled", "玩家取消了提问", JsonValue.NewObject(), null);
            _chat?.SetStatus(Strings.Get("status.ready"), OkColor);
        }

        /// <summary>
        /// The code passed in becomes the tool result error code, for example "timeout" from
        /// CheckAskTimeout or "tool_unavailable" on backoff.
        /// </summary>
        private void CancelPendingAsk(string reason, string code)
        {
            PendingAsk ask = _pendingAsk;
            if (ask == null) return;
            _pendingAsk = null;
            ClearPendingAsk();
            _chat?.CancelAsk();
            _client?.SendToolResult(ask.CallId, false, JsonValue.Null, code, reason, JsonValue.NewObject(), null);
            _chat?.SetStatus(Strings.Get("status.ready"), OkColor);
        }

        private void ClearPendingAsk()
        {
            _pendingAskQuestions = null;
            _advisor?.Dismiss(AdvisorNotifier.AskTipId);
        }

        private void CheckAskTimeout()
        {
            // Compares realtime seconds against the deadline set when the ask was received.
            if (_pendingAsk == null) return;
            if (Time.realtimeSinceStartup < _pendingAsk.Deadline) return;
            CancelPendingAsk("等待玩家回答超时", "timeout");
        }

        private void SendAskError(string callId, string code, string message)
        {
            // Calls without an id cannot be answered and are dropped silently.
            if (string.IsNullOrEmpty(callId)) return;
            _client?.SendToolResult(callId, false, JsonValue.Null, code, message, JsonValue.NewObject(), null);
            Log.LogWarning("[ask] " + code + ": " + message);
        }

        /// <summary>
        /// Builds {"answers": [...]}, one entry per non-null answer. A skipped answer has "answer":
        /// null but still lists its answers and optionIndexes arrays. A null list yields an empty
        /// array.
        /// </summary>
        private static JsonValue BuildAskAnswers(List<AskAnswer> answers)
        {
            JsonValue data = JsonValue.NewObject();
            JsonValue list = JsonValue.NewArray();
            if (answers != null)
            {
                foreach (AskAnswer answer in answers)
                {
                    if (answer == null) continue;
                    JsonValue item = JsonValue.NewObject();
                    item.Set("index", answer.Index);
                    item.Set("question", answer.Prompt ?? string.Empty);
                    item.Set("answer", answer.Skipped ? JsonValue.Null : JsonValue.Of(answer.Answer ?? string.Empty));
                    item.Set("optionIndex", answer.OptionIndex);
                    item.Set("custom", answer.Custom);
                    item.Set("skipped", answer.Skipped);
                    JsonValue answerList = JsonValue.NewArray();
                    foreach (string value in answer.Answers) answerList.Add(value ?? string.Empty);
                    item.Set("answers", answerList);
                    JsonValue optionIndexes = JsonValue.NewArray();
                    foreach (int value in answer.OptionIndexes) optionIndexes.Add(value);
                    item.Set("optionIndexes", optionIndexes);
                    list.Add(item);
                }
            }
            data.Set("answers", list);
            return data;
        }

        private void OnToolDone(GameToolOutcome outcome)
        {
            if (outcome == null) return;
            // The result is sent to the sidecar before any bookkeeping, so UI problems below
            // cannot stop the reply.
            SendToolOutcome(outcome);
            string conversationId;
            // The conversation mapping is removed for every outcome, including internal calls.
            _toolConversations.TryGetValue(outcome.CallId, out conversationId);
            _toolConversations.Remove(outcome.CallId);

            // 内部调用不展示成工具卡片，不改忙碌状态。
            if (_internalCalls.Remove(outcome.CallId)) return;

            // Cards and status are updated only for the conversation on screen. Background results
            // are just sent.
            bool focused = string.IsNullOrEmpty(conversationId) || _chat == null ||
                           string.IsNullOrEmpty(_chat.ActiveConversationId) || conversationId == _chat.ActiveConversationId;
            string label = ToolLabel(outcome.Name);
            if (outcome.Ok)
            {
                // An empty summary shows the generic done text on the card line, while the card's
                // detail gets the raw summary.
                string summary = string.IsNullOrEmpty(outcome.Summary) ? Strings.Get("plugin.tool.done") : outcome.Summary;
                if (focused && _chat != null && _chat.Created) { _chat.FinishToolCard(outcome.CallId, label, true, summary, outcome.Summary); AttachToolImage(outcome); }
                // 工具结果已经通过 tool_result 回传 sidecar。
                if (focused) _chat?.SetStatus(Strings.Get("status.ready"), OkColor);
            }
            else
            {
                // The failure reason falls back from the message to the code to a generic unknown
                // error.
                string reason = outcome.ErrorMessage ?? outcome.ErrorCode ?? Strings.Get("plugin.error.unknown");
                if (focused && _chat != null && _chat.Created) _chat.FinishToolCard(outcome.CallId, label, false, reason, reason);
                if (focused) _chat?.SetStatus(Strings.Get("status.ready"), WarnColor);
            }
        }

        private static string ToolArgsText(JsonValue args)
        {
            // Null, JSON null and an empty object all give no argument text on the card.
            if (args == null || args.IsNull) return null;
            string text = args.ToString();
            if (string.IsNullOrEmpty(text) || text == "{}") return null;
            // Text longer than 600 characters is cut to 600 plus an ellipsis, so a 700-character
            // argument string shows 601 characters.
            return text.Length > 600 ? text.Substring(0, 600) + "…" : text;
        }

        private void SendToolOutcome(GameToolOutcome outcome)
        {
            if (outcome == null || _client == null) return;
            // 成功时连同结构化 image 字段一起回传给 sidecar。
            if (!_client.SendToolResult(outcome.CallId, outcome.Ok,
                                        outcome.Ok ? outcome.Data : JsonValue.Null,
                                        outcome.ErrorCode, outcome.ErrorMessage, outcome.Meta,
                                        outcome.Ok ? outcome.Image : null))
            {
                Log.LogWarning("[tool] tool_result 未能发出（连接未就绪）callId=" + outcome.CallId);
            }
        }

        /// <summary>把工具结果里的图片解码挂到工具卡片上（base64 → PNG bytes）。</summary>
        private void AttachToolImage(GameToolOutcome outcome)
        {
            // Only an object with a non-empty "data" string is decoded.
            JsonValue image = outcome.Image;
            if (image == null || !image.IsObject) return;
            string base64 = image["data"].AsString();
            if (string.IsNullOrEmpty(base64)) return;
            // 4 × 1024 × 1024 is 4,194,304 base64 characters, which decodes to about 3 MB, since
            // every four characters carry three bytes.
            if (base64.Length > 4 * 1024 * 1024) // base64 超过 4MB 不显示
            {
                Log.LogWarning("[chat] 截图过大，跳过显示（base64 " + base64.Length + " 字符）");
                return;
            }
            try
            {
                // Only malformed base64 is caught here; the chat window receives the decoded
                // bytes.
                _chat.AttachToolImage(outcome.CallId, Convert.FromBase64String(base64));
            }
            catch (System.FormatException e)
            {
                Log.LogWarning("[chat] 截图 base64 解码失败：" + e.Message);
            }
        }

        private static string ToolLabel(string name)
        {
            return ToolNames.Label(name);
        }

        // ================================================================
        //  UI 创建
        // ================================================================

        /// <summary>
        /// 把聊天窗口创建出来：独立窗口挂到游戏 UIRoot 下。
        /// 任何步骤失败都记录原因；之后每帧仍会重试。
        /// </summary>
        private void EnsureUi()
        {
            // Called every frame from Update and also from ask and confirm handling, so it must
            // return cheaply once the window exists.
            if (_uiInitialized) return;
            if (!GameRefs.IsInGame) return;

            UIRoot root = GameRefs.UiRoot;
            if (root == null) return;

            // ---- 样式：等到拿到游戏原生样式再初始化 UI ----
            // 不等样式就建 UI，先用兜底配色画一帧再被覆盖 = 玩家肉眼可见的"闪"。
            // 等不到就每帧重试；长时间拿不到才回退兜底配色。
            if (!_styleCaptured)
            {
                // Capture is retried each frame. Failures count toward
                // StyleWaitFramesBeforeFallback, and after that the UI is built with the built-in
                // fallback colours.
                _styleCaptured = UiStyle.TryCapture(root, Log);
                if (!_styleCaptured)
                {
                    _styleWaitFrames++;
                    if (_styleWaitFrames < StyleWaitFramesBeforeFallback) return; // 继续等游戏样式
                    Log.LogWarning("等待游戏样式超时，将使用内置兜底配色。");
                }
            }

            Font font;
            try
            {
                // Font lookup failures and a null font both abort this frame's attempt, and only
                // the first one is logged.
                font = FontProvider.Resolve();
            }
            catch (Exception ex)
            {
                if (!_uiCreateFailureLogged) { _uiCreateFailureLogged = true; Log.LogError("获取字体失败：" + ex.Message); }
                return;
            }
            if (font == null)
            {
                if (!_uiCreateFailureLogged) { _uiCreateFailureLogged = true; Log.LogError("找不到可用字体，聊天窗口无法创建。"); }
                return;
            }

            Log.LogInfo("[UI] 界面形态：独立窗口（热键 " + _hotkey.Key + "）");

            try
            {
                // Any exception while building the window aborts this frame's attempt, and the
                // next frame retries.
                _chat.Create(root, font, _config);
            }
            catch (Exception ex)
            {
                if (!_uiCreateFailureLogged) { _uiCreateFailureLogged = true; Log.LogError("创建聊天窗口失败：" + ex); }
                return;
            }

            // The captured style is applied only if capture succeeded. Otherwise the window keeps
            // its built-in colours until TryApplyGameStyle succeeds.
            if (_styleCaptured)
            {
                _chat.ApplyStyle(UiStyle.Current);
            }

            // Must be set before ApplyConfigState, which returns early while the UI is not
            // initialised.
            _uiInitialized = true;
            ApplyConfigState();
            _uiCreateFailureLogged = false;
            Log.LogInfo("聊天窗口已创建（自建 Canvas，缩放来源 " + ChatWindow.ScalerSource + "，字体来源 " + FontProvider.Source + "）");

            // The key conflict scan runs after each build, and its report is logged only when
            // non-empty.
            string scan = _hotkey.RunConflictScan();
            if (!string.IsNullOrEmpty(scan)) Log.LogInfo("[热键] " + scan);

            // A hint raised while the window did not exist, such as a sidecar launch failure, is
            // printed once here.
            if (_pendingHint != null)
            {
                _chat.AppendSystem(_pendingHint);
                _pendingHint = null;
            }

            // 紧邻创建后立即试一次；每帧 Update 也会再试，直到成功。
            TryApplyGameStyle();
        }

        private void OnReplyWithdrawRequested(string text, long timestampMs)
        {
            // Empty text or no client does nothing. A null request id means the delete was not
            // sent, and the player is told they are offline.
            if (string.IsNullOrEmpty(text) || _client == null) return;
            string saveKey = GameRefs.CurrentSaveKey();
            string request = _client.SendHistoryDelete(saveKey, text, timestampMs, _chat.ActiveConversationId);
            if (request == null)
            {
                _chat.AppendSystem(Strings.Get("plugin.withdraw.offline"));
                return;
            }
            Log.LogInfo("[撤回] 已请求 sidecar 删除回合：" + request);
        }

        private void OnCompactionUndoRequested(string compactionId)
        {
            // Undo requires a Ready connection. A null request id after that is reported as the
            // history having changed.
            if (_client == null || _client.State != ConnectionState.Ready)
            {
                _chat.AppendSystem(Strings.Get("plugin.compaction_undo.offline"));
                return;
            }
            string saveKey = GameRefs.CurrentSaveKey();
            string request = _client.SendHistoryUndoCompaction(saveKey, compactionId, _chat.ActiveConversationId);
            if (request == null)
            {
                _chat.AppendSystem(Strings.Get("plugin.compaction_undo.changed"));
                return;
            }
            _chat.SetStatus(Strings.Get("status.undoing"), WarnColor);
            Log.LogInfo("[压缩] 已请求撤销压缩：" + request + "（" + compactionId + "）");
        }

        private void OnRegenerateRequested(string text, long timestampMs)
        {
            // Unlike withdraw, regenerate requires a Ready connection before sending the delete.
            if (string.IsNullOrEmpty(text)) return;
            if (_client == null || _client.State != ConnectionState.Ready)
            {
                _chat.AppendSystem(Strings.Get("plugin.regenerate.offline"));
                return;
            }
            // 一个请求同时删除旧提问和旧回复；响应成功后才重新提交原文。
            string saveKey = GameRefs.CurrentSaveKey();
            string request = _client.SendHistoryDelete(saveKey, text, timestampMs, _chat.ActiveConversationId);
            if (request == null)
            {
                _chat.AppendSystem(Strings.Get("plugin.regenerate.changed"));
                return;
            }
            // The text and the conversation on screen are stored now, so the resend goes to the
            // same conversation even if the player switches before history.deleted arrives.
            _regenerateDeleteId[request] = new PendingRegenerate
            {
                Text = text,
                ConversationId = _chat.ActiveConversationId,
            };
            _chat.SetStatus(Strings.Get("status.regenerating"), AccentColor);
            Log.LogInfo("[重新生成] 请求删除旧回合后重新推理：" + request);
        }

        private void OnThinkingLevelChanged(string level)
        {
            // Invalid levels are ignored. A valid one is always saved locally, even if the sidecar
            // cannot be told yet.
            if (!PluginConfig.IsValidThinkingLevel(level)) return;
            if (_config != null) _config.SetThinkingLevel(level);
            if (_client == null || _client.State != ConnectionState.Ready)
            {
                _thinkingLevelDirty = true;
                Log.LogInfo("[配置] 思考档位 → " + level + "（连接未就绪，稍后补发）");
                return;
            }
            string requestId = _client.SendConfigSet(null, null, null, null, level, null, null, null, null, null, false);
            // The level stays dirty only if the send returned no request id. ApplyConfigState
            // retries it when the config state is ready.
            _thinkingLevelDirty = requestId == null;
            Log.LogInfo("[配置] 思考档位 → " + level + "（config.set " + (requestId != null ? "已发送" : "发送失败") + "）");
        }

        private void OnPermissionLevelChanged(string level)
        {
            // A valid level is saved locally and announced in the chat before any attempt to send
            // it.
            if (!Protocol.IsValidPermissionLevel(level)) return;
            if (_config != null) _config.SetPermissionLevel(level);
            // "readonly" and "takeover" have their own notices. Any other valid level uses the
            // limited notice.
            string key = level == "readonly" ? "permission.changed.readonly"
                       : (level == "takeover" ? "permission.changed.takeover" : "permission.changed.limited");
            if (_chat != null) _chat.AppendSystem(Strings.Get(key));
            if (_client == null || _client.State != ConnectionState.Ready)
            {
                _permissionLevelDirty = true;
                Log.LogInfo("[配置] 权限 → " + level + "（连接未就绪，稍后补发）");
                return;
            }
            string requestId = _client.SendConfigSet(null, null, null, null, null, null, null, null, null, level, false);
            // Same retry rule as the thinking level: dirty only while no request id came back.
            _permissionLevelDirty = requestId == null;
            Log.LogInfo("[配置] 权限 → " + level + "（config.set " + (requestId != null ? "已发送" : "发送失败") + "）");
        }

        private void OnConfigChanged(ConfigState config)
        {
            // Called on the client thread. The state is stored first and rendering is posted to
            // the main thread.
            if (config == null) return;
            Log.LogInfo("[配置] 状态：" + config);
            _lastConfig = config;
            Post(ApplyConfigState);
        }

        private void ApplyConfigState()
        {
            ConfigState config = _lastConfig;
            // Needs both a config and a built window. EnsureUi calls this again right after
            // creation.
            if (config == null || _chat == null || !_uiInitialized) return;

            // Once the sidecar reports ready, a level changed while offline is resent, and the
            // flag clears only if a request id comes back.
            if (config.State == "ready" && _thinkingLevelDirty && _client != null)
            {
                string requestId = _client.SendConfigSet(null, null, null, null, _config.ThinkingLevel, null, null, null, null, null, false);
                _thinkingLevelDirty = requestId == null;
            }
            // While a local change is still dirty, the UI shows the local level so the sidecar's
            // older value does not overwrite the player's choice.
            if (_thinkingLevelDirty)
            {
                _chat.ApplyThinkingLevel(_config.ThinkingLevel);
            }
            else if (!string.IsNullOrEmpty(config.ThinkingLevel))
            {
                _chat.ApplyThinkingLevel(config.ThinkingLevel);
            }
            if (config.State == "ready" && _permissionLevelDirty && _client != null)
            {
                string requestId = _client.SendConfigSet(null, null, null, null, null, null, null, null, null, _config.PermissionLevel, false);
                _permissionLevelDirty = requestId == null;
            }
            if (_permissionLevelDirty)
            {
                _chat.ApplyPermissionLevel(_config.PermissionLevel);
            }
            else if (!string.IsNullOrEmpty(config.PermissionLevel) && Protocol.IsValidPermissionLevel(config.PermissionLevel))
            {
                // A valid level from the sidecar also updates the local config, so
                // CurrentPermissionLevel and auto-approval use it.
                if (_config != null) _config.SetPermissionLevel(config.PermissionLevel); // 同步本地缓存
                _chat.ApplyPermissionLevel(config.PermissionLevel);
            }
            string prev = _lastConfigState;
            // A change is detected by ordinal comparison with the previous state, and the first
            // state after a rebuild always counts as changed.
            bool changed = !string.Equals(prev, config.State, StringComparison.Ordinal);
            _lastConfigState = config.State;
            switch (config.State)
            {
                case "missing_key":
                    if (changed) _chat.AppendSystem(Strings.Get("config.missing_key"));
                    _chat.SetStatus(Strings.Get("status.needkey"));
                    break;
                case "invalid_key":
                    if (changed) _chat.AppendSystem(Strings.Get("config.invalid_key"));
                    _chat.SetStatus(Strings.Get("status.needkey"));
                    break;
                case "unreachable":
                    if (changed) _chat.AppendSystem(Strings.Get("config.unreachable"));
                    _chat.SetStatus(Strings.Get("status.needkey"));
                    break;
                case "ready":
                    _chat.SetStatus(Strings.Get("status.ready"));
                    // The ready notice appears only after recovery from a known non-ready state,
                    // not on the first ready after connecting or a rebuild.
                    if (changed && prev != null && prev != "ready") _chat.AppendSystem(Strings.Get("config.ready"));
                    break;
            }
        }

        // ================================================================
        //  存档绑定
        // ================================================================

        private void SyncSaveBinding()
        {
            // Runs every frame but does nothing until a client exists. The reset on save change
            // still runs while disconnected.
            if (_client == null) return;
            string key = GameRefs.CurrentSaveKey();
            // Sandbox is reported as false whenever there is no save, for example at the main
            // menu.
            bool sandbox = key != null && GameRefs.SandboxToolsEnabled;
            if (key != _saveKey)
            {
                // 前一份存档的待处理交互必须回传拒绝，否则 sidecar 会继续等它。
                CancelPendingAsk("存档切换", "cancelled");
                // Confirmation tokens, write history, tether state and tool caches belong to the
                // old save and are all dropped.
                CancelPendingConfirm("存档切换");
                _confirmation.Clear();
                WriteActionStack.Clear(); GameTether.Clear();
                GameTether.SanitizeInvalidWarnings();
                _markersSanitized = false;
                // OnToolDone is passed as the completion callback here, while the disconnect paths
                // pass null.
                _tools?.CancelAll("存档切换", OnToolDone);
                _tools?.ClearCache();
                _saveKey = key;
                _saveSynced = false;
                _sandboxValue = sandbox;
                _sandboxNoticeFor = null;
                _historyReplayedFor = null;
                _internalCalls.Clear();
                // The transcript and conversation list are cleared only if the window's controls
                // exist.
                if (_chat != null && _chat.Created)
                {
                    _chat.ClearConversations();
                    _chat.ClearTranscript();
                }
                Log.LogInfo("[存档] 当前存档变化：" + (key ?? "(无，主菜单)"));
            }
            else if (sandbox != _sandboxValue)
            {
                // A sandbox toggle within the same save forces a rebind without any reset.
                _sandboxValue = sandbox;
                _saveSynced = false;
            }
            // Binding is sent once per save and sandbox combination, and only when connected.
            if (_saveSynced || _client.State != ConnectionState.Ready) return;

            string name = key != null ? GameRefs.CurrentSaveName() : null;
            JsonValue tiers = null;
            if (key != null)
            {
                // Blueprint tiers are sent only for a loaded save that reports them as available;
                // otherwise tiers stays null.
                var info = GameRefs.CurrentBlueprintTiers();
                if (info.Available)
                {
                    tiers = JsonValue.NewObject();
                    tiers.Set("assembler", info.Assembler);
                    tiers.Set("belt", info.Belt);
                    tiers.Set("inserter", info.Inserter);
                    tiers.Set("piler", info.Piler);
                    tiers.Set("stacking", info.Stacking);
                }
            }
            string requestId = _client.SendSaveBind(key, name, tiers, sandbox);
            // A failed send leaves _saveSynced false, so the next frame tries again.
            if (requestId == null) return;
            _saveSynced = true;
            _sandboxValue = sandbox;
            Log.LogInfo("[存档] 已上报绑定：" + (key ?? "(解绑)") + " / " + (name ?? "-") + " / sandbox=" + sandbox);
        }

        private void OnSaveBound(SaveBoundInfo info)
        {
            if (info == null) return;
            Post(() =>
            {
                if (_chat == null) return;
                // An empty save key means the sidecar unbound, so the list and transcript are
                // cleared and replay tracking resets.
                if (string.IsNullOrEmpty(info.SaveKey))
                {
                    _historyReplayedFor = null;
                    _sandboxNoticeFor = null;
                    _chat.ClearConversations();
                    _chat.ClearTranscript();
                    _chat.AppendSystem(Strings.Get("save.unbound"));
                }
                else
                {
                    string name = string.IsNullOrEmpty(info.SaveName) ? info.SaveKey : info.SaveName;
                    List<ConversationInfo> conversations = BuildConversations(info);
                    // The active id falls back to the first conversation in the list, or null when
                    // the list is empty.
                    string activeId = !string.IsNullOrEmpty(info.ActiveConversationId) ? info.ActiveConversationId : (conversations.Count > 0 ? conversations[0].Id : null);
                    string replayKey = ReplayKey(info.SaveKey, activeId);
                    // 只有进入存档、会话切换或 UI 重建后才清空转录；普通 save.bound 确认不打断当前回复。
                    if (info.History != null && info.History.Count > 0 && replayKey != _historyReplayedFor && !_streaming)
                    {
                        // History is replayed only when it is non-empty, this save and
                        // conversation pair is not already on screen, and no reply is streaming. A
                        // routine save.bound therefore never cuts into a live answer.
                        _chat.ClearTranscript();
                        _chat.ApplyConversations(conversations, activeId);
                        if (!info.Existed) _chat.AppendSystem(Strings.Get("save.new", name));
                        else if (info.MessageCount > 0) _chat.AppendSystem(Strings.Get("save.bound", name, info.MessageCount));
                        else _chat.AppendSystem(Strings.Get("save.bound.nocount", name));
                        if (GameRefs.SandboxToolsEnabled && info.SaveKey != _sandboxNoticeFor)
                        {
                            _chat.AppendSystem(Strings.Get("save.sandbox"));
                            _sandboxNoticeFor = info.SaveKey;
                        }
                        // The pair is marked as replayed only when every message replayed, so a
                        // later save.bound retries after a partial failure.
                        if (ReplayHistory(info.History)) _historyReplayedFor = replayKey;
                    }
                    else
                    {
                        // Without a replay, the transcript is cleared only when the sidecar's
                        // active conversation differs from the one on screen.
                        if (!string.IsNullOrEmpty(activeId) && activeId != _chat.ActiveConversationId) _chat.ClearTranscript();
                        _chat.ApplyConversations(conversations, activeId);
                        if (!info.Existed) _chat.AppendSystem(Strings.Get("save.new", name));
                    }
                }
                // Every save.bound ends in an idle, ready state.
                _streaming = false;
                _agentRunning = false;
                _chat.SetBusy(false);
                _chat.SetStatus(Strings.Get("status.ready"), OkColor);
            });
        }

        private static List<ConversationInfo> BuildConversations(SaveBoundInfo info)
        {
            // A non-empty conversation list is returned as is. Otherwise one "legacy" conversation
            // is built from the user messages in history.
            if (info.Conversations.Count > 0) return info.Conversations;
            // 没有会话列表时：把 history 里的提问转成一个“当前会话”。
            ConversationInfo fallback = ConversationInfo.Create("legacy", Strings.Get("chat.conversation.current"));
            if (info.History != null)
            {
                foreach (HistoryMessageInfo message in info.History)
                {
                    if (message == null || message.Role != "user" || string.IsNullOrEmpty(message.Text)) continue;
                    fallback.AddRecord(ConversationRecordInfo.Create(message.Text, message.Timestamp, message.GameTime));
                }
            }
            // The fallback is titled after its first recorded prompt; with no prompts it keeps the
            // "current" title.
            if (fallback.RecordCount > 0) fallback.SetTitle(ShortConversationTitle(fallback.Records[0].Text));
            return new List<ConversationInfo> { fallback };
        }

        private static string ShortConversationTitle(string text)
        {
            // Line breaks become spaces before trimming. Blank text gets the new-conversation
            // title, and a 20-character prompt becomes its first 18 characters plus an ellipsis.
            string value = (text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (value.Length == 0) return Strings.Get("chat.conversation.new");
            return value.Length > 18 ? value.Substring(0, 18) + "…" : value;
        }

        private static string ReplayKey(string saveKey, string conversationId)
        {
            // Null parts become empty, so save "s1" with conversation "c2" gives "s1|c2", and with
            // no conversation gives "s1|".
            return (saveKey ?? string.Empty) + "|" + (conversationId ?? string.Empty);
        }

        private bool ReplayHistory(List<HistoryMessageInfo> history)
        {
            // Returns true with no chat, so callers do not retry a replay they cannot perform.
            if (_chat == null) return true;
            if (history == null || history.Count == 0)
            {
                _chat.FinishConversationReplay();
                return true;
            }
            int shown = 0;
            int failed = 0;
            foreach (HistoryMessageInfo message in history)
            {
                // Messages without text are skipped and counted neither as shown nor failed.
                if (message == null || string.IsNullOrEmpty(message.Text)) continue; // 纯图片消息暂不回放
                try
                {
                    // Compactions, user prompts and replies each use their own append. Reply cards
                    // follow their reply in order.
                    if (message.Kind == "compaction") _chat.AppendCompaction(message);
                    else if (message.Role == "user") _chat.AppendHistoryUser(message.Text, message.Timestamp, message.GameTime);
                    else
                    {
                        _chat.AppendHistoryReply(message);
                        foreach (BlueprintCardInfo card in (message.Cards ?? new List<BlueprintCardInfo>()))
                        {
                            // A card without a creation date takes the local date of its message's
                            // timestamp, as yyyy-MM-dd.
                            if (card != null && string.IsNullOrEmpty(card.CreatedAt) && message.Timestamp > 0L)
                                card.CreatedAt = DateTimeOffset.FromUnixTimeMilliseconds(message.Timestamp).LocalDateTime.ToString("yyyy-MM-dd");
                            _chat.AppendBlueprintCard(card);
                        }
                        foreach (LinkCardInfo card in (message.LinkCards ?? new List<LinkCardInfo>())) { if (card != null) _chat.AppendLinkCard(card); }
                    }
                    shown++;
                }
                catch (Exception ex)
                {
                    failed++;
                    Log.LogWarning("[存档] 回放历史消息失败（" + message.Role + "）：" + ex.Message);
                }
            }
            // The replay is finished once, after the loop, whether or not any message failed.
            _chat.FinishConversationReplay();
            Log.LogInfo("[存档] 回放历史：" + shown + " 条，失败 " + failed + " 条");
            // 有回放失败时返回 false——下次 save.bound 还有机会重试。
            return failed == 0;
        }

        /// <summary>玩家（提问 + 回复）完整走完一轮；记录游戏内时间供 sidecar 持久化。</summary>
        private void RecordReplyTime(string prompt, string reply, string conversationId)
        {
            // The same tick is sent to the sidecar and marked on the conversation, so both record
            // the same game time.
            long tick = ChatWindow.CurrentGameTick();
            _client?.SendReplyTime(prompt, reply, ChatWindow.CurrentGameClock(), conversationId, tick);
            _chat?.MarkConversationReplied(conversationId, tick);
        }

        // ================================================================
        //  多会话事件
        // ================================================================

        private void OnConversationActivity(ConversationActivityInfo info)
        {
            // Events without a conversation id are dropped; otherwise the list entry's activity is
            // updated on the main thread.
            if (info == null || string.IsNullOrEmpty(info.ConversationId)) return;
            Post(() =>
            {
                _chat?.SetConversationActivity(info.ConversationId, info.State, info.Reason);
            });
        }

        private void OnConversationUpdated(ConversationEventInfo info)
        {
            // An update without a title is ignored rather than blanking the conversation's name.
            if (info == null || string.IsNullOrEmpty(info.ConversationId) || string.IsNullOrEmpty(info.Title)) return;
            Post(() =>
            {
                if (_chat == null) return;
                _chat.UpdateConversationTitle(info.ConversationId, info.Title);
            });
        }

        private void OnConversationRenameRequested(string conversationId, string title)
        {
            // With no chat, no client or no Ready connection, the title edit is reverted locally
            // and nothing is sent.
            if (_chat == null || _client == null || _client.State != ConnectionState.Ready)
            {
                _chat?.RevertConversationTitle();
                return;
            }
            if (string.IsNullOrEmpty(conversationId) || string.IsNullOrEmpty(title))
            {
                _chat.RevertConversationTitle();
                return;
            }
            // The rename is optimistic: a failed send or a failed conversation.renamed reply
            // reverts the edited title.
            if (_client.SendConversationRename(conversationId, title, null) == null)
            {
                _chat.AppendSystem(Strings.Get("chat.conversation.failed", "连接未就绪"));
                _chat.RevertConversationTitle();
            }
        }

        private void OnConversationRenamed(ConversationEventInfo info)
        {
            if (info == null || string.IsNullOrEmpty(info.ConversationId)) return;
            Post(() =>
            {
                if (_chat == null) return;
                // A failed rename shows the error and reverts the title; a successful one applies
                // the sidecar's title.
                if (!info.Ok)
                {
                    _chat.AppendSystem(Strings.Get("chat.conversation.failed", info.Error ?? "unknown"));
                    _chat.RevertConversationTitle();
                    return;
                }
                _chat.UpdateConversationTitle(info.ConversationId, info.Title);
            });
        }

        private void OnConversationPinned(ConversationEventInfo info)
        {
            if (info == null || string.IsNullOrEmpty(info.ConversationId)) return;
            Post(() =>
            {
                if (_chat == null) return;
                if (!info.Ok)
                {
                    // A failed pin sets the inverse of the reported state, undoing the optimistic
                    // toggle from OnConversationPinRequested.
                    _chat.SetConversationPinned(info.ConversationId, !info.Pinned);
                    _chat.AppendSystem(Strings.Get("chat.conversation.failed", info.Error ?? "unknown"));
                    return;
                }
                _chat.SetConversationPinned(info.ConversationId, info.Pinned);
            });
        }

        private void OnConversationCreated(ConversationEventInfo info)
        {
            if (info == null || info.Conversation == null) return;
            Post(() =>
            {
                if (_chat == null) return;
                // A created conversation always becomes the one on screen, with an empty
                // transcript and idle state.
                _chat.ClearTranscript();
                _streaming = false;
                _agentRunning = false;
                _chat.SetBusy(false);
                _chat.UpsertConversation(info.Conversation, true);
                _chat.FinishConversationReplay();
                // Recording the new pair stops a later save.bound for it from wiping and replaying
                // the fresh transcript.
                _historyReplayedFor = ReplayKey(info.SaveKey ?? _saveKey, info.Conversation.Id);
                if (!info.Ok) _chat.AppendSystem(Strings.Get("chat.conversation.failed", info.Error ?? "unknown"));
                else _chat.AppendSystem(Strings.Get("chat.conversation.created"));
                _chat.SetStatus(Strings.Get("status.ready"), OkColor);
            });
        }

        /// <summary>
        /// A pending ask or confirmation that belongs to another conversation is cancelled, so its
        /// buttons cannot act on a conversation that is no longer shown.
        /// </summary>
        private void CancelStalePendingInteractions(string activeConversationId)
        {
            // Asks and confirmations without a conversation id are kept across switches.
            if (_pendingAsk != null && !string.IsNullOrEmpty(_pendingAsk.ConversationId) &&
                _pendingAsk.ConversationId != activeConversationId)
            {
                CancelPendingAsk("会话已切换", "not_focused");
            }
            ConfirmRequestInfo confirm = _confirmation.Current;
            if (confirm != null && !string.IsNullOrEmpty(confirm.ConversationId) && confirm.ConversationId != activeConversationId)
            {
                CancelPendingConfirm("会话已切换");
            }
        }

        private void OnConversationSwitched(ConversationEventInfo info)
        {
            if (info == null || info.Conversation == null) return;
            Post(() =>
            {
                if (_chat == null) return;
                // A failed switch restores the previous conversation via
                // CancelPendingConversationOpen and leaves the transcript alone.
                if (!info.Ok)
                {
                    // 切换失败时恢复上一会话和输入能力。
                    _chat.CancelPendingConversationOpen();
                    _chat.AppendSystem(Strings.Get("chat.conversation.failed", info.Error ?? "unknown"));
                    _chat.SetStatus(Strings.Get("status.ready"), OkColor);
                    return;
                }
                // Interactions from the old conversation are cancelled before the transcript is
                // replaced.
                CancelStalePendingInteractions(info.Conversation.Id);
                _chat.ClearTranscript();
                _streaming = false;
                // Busy state comes from the sidecar's Running flag, so switching to a conversation
                // that is still working shows it as busy.
                _agentRunning = info.Running;
                _chat.SetBusy(info.Running);
                _chat.UpsertConversation(info.Conversation, true);
                // The sidecar may name a discarded conversation to remove from the list along with
                // the switch.
                _chat.RemoveConversation(info.DiscardedConversationId);
                ReplayHistory(info.History);
                string backgroundError;
                // A stored background error is shown once after the replay, and that
                // conversation's activity is reset to idle.
                if (_conversationErrors.TryGetValue(info.Conversation.Id, out backgroundError))
                {
                    _conversationErrors.Remove(info.Conversation.Id);
                    _chat.AppendSystem(backgroundError);
                    _chat.SetConversationActivity(info.Conversation.Id, "idle", null);
                }
                _historyReplayedFor = ReplayKey(info.SaveKey ?? _saveKey, info.Conversation.Id);
                if (info.Running)
                    _chat.SetStatus(info.State == "tools" ? Strings.Get("status.tools") : Strings.Get("status.thinking"), AccentColor);
                else
                    _chat.SetStatus(Strings.Get("status.ready"), OkColor);
            });
        }

        private void OnConversationDeleted(ConversationEventInfo info)
        {
            if (info == null) return;
            Post(() =>
            {
                if (_chat == null) return;
                if (!info.Ok)
                {
                    _chat.AppendSystem(Strings.Get("chat.conversation.failed", info.Error ?? "unknown"));
                    _chat.SetStatus(Strings.Get("status.ready"), OkColor);
                    return;
                }
                // The transcript is rebuilt only when the active conversation changed. Otherwise
                // only the list is refreshed.
                if (info.ActiveConversationId != _chat.ActiveConversationId)
                {
                    _chat.ClearTranscript();
                    _streaming = false;
                    _agentRunning = false;
                    _chat.SetBusy(false);
                    _chat.ApplyConversations(info.Conversations, info.ActiveConversationId);
                    ReplayHistory(info.History);
                    _historyReplayedFor = ReplayKey(info.SaveKey ?? _saveKey, info.ActiveConversationId);
                }
                else
                {
                    _chat.ApplyConversations(info.Conversations, info.ActiveConversationId);
                }
                _chat.AppendSystem(Strings.Get("chat.conversation.deleted"));
                _chat.SetStatus(Strings.Get("status.ready"), OkColor);
            });
        }

        private void OnConversationCreateRequested()
        {
            // Create, switch and delete requests are ignored silently when not connected. Only a
            // failed send is reported.
            if (_chat == null || _client == null || _client.State != ConnectionState.Ready) return;
            var requestId = _client.SendConversationCreate();
            if (requestId == null) _chat.AppendSystem(Strings.Get("chat.conversation.failed", "连接未就绪"));
        }

        private void OnConversationSwitchRequested(string conversationId)
        {
            if (_chat == null || _client == null || _client.State != ConnectionState.Ready) return;
            if (string.IsNullOrEmpty(conversationId)) return;
            var requestId = _client.SendConversationSwitch(conversationId);
            if (requestId == null)
            {
                // A failed switch send also releases the UI's pending open of that conversation.
                _chat.CancelPendingConversationOpen();
                _chat.AppendSystem(Strings.Get("chat.conversation.failed", "连接未就绪"));
            }
        }

        private void OnConversationDeleteRequested(string conversationId)
        {
            if (_chat == null || _client == null || _client.State != ConnectionState.Ready) return;
            if (string.IsNullOrEmpty(conversationId)) return;
            var requestId = _client.SendConversationDelete(conversationId, null);
            if (requestId == null) _chat.AppendSystem(Strings.Get("chat.conversation.failed", "连接未就绪"));
        }

        private void OnConversationPinRequested(string conversationId, bool pinned)
        {
            // The chat toggled the pin optimistically, so every local failure sets it back to
            // !pinned.
            if (_chat == null || string.IsNullOrEmpty(conversationId)) return;
            if (_client == null || _client.State != ConnectionState.Ready)
            {
                _chat.SetConversationPinned(conversationId, !pinned);
                _chat.AppendSystem(Strings.Get("chat.conversation.failed", "连接未就绪"));
                return;
            }
            if (_client.SendConversationPin(conversationId, pinned, null) == null)
            {
                _chat.SetConversationPinned(conversationId, !pinned);
                _chat.AppendSystem(Strings.Get("chat.conversation.failed", "连接未就绪"));
            }
        }

        // ================================================================
        //  从游戏原生 UI 获取样式

        /// <summary>UI 就绪后尝试套用游戏样式；成功后不再重试。</summary>
        private void TryApplyGameStyle()
        {
            // Style capture is retried every frame after the UI exists, which also covers a window
            // built with fallback colours after the wait timed out.
            if (_styleApplied || !_uiInitialized) return;
            UIRoot root = GameRefs.UiRoot;
            if (root == null) return;
            if (!UiStyle.TryCapture(root, Log)) return; // 游戏样式还没就绪，下一帧再试
            _styleCaptured = true;
            _chat.ApplyStyle(UiStyle.Current);
            _styleApplied = true;
            Log.LogInfo("[样式] 已套用游戏原生面板样式。");
        }

        // ================================================================

        private void OnWindowOpened()
        {
            // 窗口一打开就清掉挂起的顾问提示，并补显示暂存的确认或提问。
            _advisor.DismissAll();
            // Deferred prompts are shown before the welcome and connection lines are appended.
            ShowDeferredPrompt();
            // The welcome line is shown once per plugin lifetime, and only if the transcript is
            // empty at that open.
            if (!_welcomeShown && _chat.TranscriptEmpty)
            {
                _welcomeShown = true;
                _chat.AppendSystem(Strings.Get("welcome"));
            }
            if (_client == null)
            {
                _chat.AppendSystem(Strings.Get("hint.disconnected"));
                return;
            }
            // A connecting status is shown only while a client exists but is not Ready.
            if (_client.State == ConnectionState.Ready) return;
            _chat.SetStatus(Strings.Get("status.connecting"));
        }

        private void ShowDeferredPrompt()
        {
            // A deferred confirmation takes precedence and returns early, so a deferred ask waits
            // for a later open.
            if (_pendingConfirm != null)
            {
                ConfirmRequestInfo request = _pendingConfirm;
                _pendingConfirm = null;
                // If the store no longer holds a current request, for example because it already
                // expired, the deferred copy is dropped.
                if (_confirmation.Current == null) return;
                if (!_chat.ShowConfirmation(request.Title, request.Body))
                {
                    ConfirmRequestInfo ignored;
                    _confirmation.TryResolve(request.RequestId, false, out ignored);
                    SendConfirmResult(request, false);
                    return;
                }
                _chat.SetStatus(Strings.Get("confirm.waiting"), AccentColor);
                return;
            }
            // _pendingAskQuestions is non-null only for asks that arrived while the window was
            // closed.
            if (_pendingAskQuestions == null) return;
            List<AskQuestion> questions = _pendingAskQuestions;
            _pendingAskQuestions = null;
            PendingAsk ask = _pendingAsk;
            if (ask == null) return;
            // If the panel refuses the questions, the ask fails with tool_unavailable and the
            // pending ask is dropped.
            if (!_chat.ShowAsk(questions))
            {
                _pendingAsk = null;
                SendAskError(ask.CallId, "tool_unavailable", "作答面板不可用");
                return;
            }
            _chat.SetStatus(Strings.Get("ask.waiting"), AccentColor);
        }

        /// <summary>
        /// 从 Game Menu 按钮打开聊天窗口，效果与热键打开一致。
        /// 聊天窗口尚未创建时无操作。
        /// </summary>
        private void OpenChatFromMenu()
        {
            // Does nothing until the window exists, or when it is already open.
            if (_chat == null || !_chat.Created || _chat.IsOpen) return;
            _chat.SetOpen(true);
            OnWindowOpened();
            Log.LogInfo("[UI] 已从 Game Menu 打开窗口。" + _chat.DescribeVisibility());
        }

        private void ShowHint(string hint)
        {
            // Before the window exists, the hint replaces any earlier unshown hint; only the
            // latest is kept.
            if (_chat.Created) _chat.AppendSystem(hint);
            else _pendingHint = hint;
        }

        private void OnBlueprintCardAction(BlueprintCardInfo card, BlueprintCardAction action)
        {
            if (card == null) return;
            bool opened;
            string failureMessage;
            try
            {
                // Inspect and paste each report a failure message. An exception is treated as not
                // being in game.
                opened = action == BlueprintCardAction.Inspect
                    ? BlueprintActions.TryInspect(card, out failureMessage)
                    : BlueprintActions.TryPaste(card, out failureMessage);
            }
            catch (Exception ex)
            {
                Log.LogWarning("[蓝图卡] " + action + " 异常：" + ex.Message);
                opened = false;
                failureMessage = Strings.Get("blueprint.card.not_in_game");
            }
            if (!opened)
            {
                Log.LogInfo("[蓝图卡] " + action + " 失败：" + failureMessage);
                // If no failure message is given, a generic open-failed line is used.
                _chat.AppendSystem(failureMessage ?? Strings.Get("blueprint.card.open_failed"));
                return;
            }

            // 读/贴二选一：打开一个就关掉聊天窗，把界面交还给游戏。
            _chat.SetOpen(false);
        }

        /// <summary>设置页显式调用，用新的工具列表刷新聊天窗。</summary>
        public void ApplyToolCatalogFromSettings(JsonValue payload)
        {
            // Lets the settings page push a new catalog without waiting for another ready message.
            ApplyToolCatalog(payload);
        }

        private void ApplyToolCatalog(JsonValue payload)
        {
            // Reads "toolCatalog" first. Entries without a name or with "enabled": false are
            // skipped, and a missing label falls back to ToolNames.
            if (_chat == null) return;
            List<ToolMenuItem> items = new List<ToolMenuItem>();
            JsonValue catalog = payload["toolCatalog"];
            if (catalog.IsArray)
            {
                foreach (JsonValue entry in catalog.Items)
                {
                    string name = entry["name"].AsString(string.Empty);
                    if (string.IsNullOrEmpty(name) || !entry["enabled"].AsBool(true)) continue;
                    // 工具名保持原文，label 由 sidecar 随 ready 下发。
                    items.Add(new ToolMenuItem
                    {
                        Name = name,
                        Label = entry["label"].AsString(ToolNames.Label(name)),
                        Description = entry["description"].AsString(string.Empty),
                    });
                }
            }
            // Only when the catalog yields nothing is the plain "tools" name array used, labelled
            // by ToolNames with empty descriptions.
            if (items.Count == 0)
            {
                JsonValue names = payload["tools"];
                if (names.IsArray)
                {
                    foreach (JsonValue entry in names.Items)
                    {
                        string name = entry.AsString(string.Empty);
                        if (!string.IsNullOrEmpty(name)) items.Add(new ToolMenuItem { Name = name, Label = ToolNames.Label(name), Description = string.Empty });
                    }
                }
            }
            _chat.SetToolCatalog(items);
            Log.LogInfo("[工具] 工具列表已更新：" + items.Count + " 个（" + (catalog.IsArray ? "toolCatalog" : "tools 兜底") + "）");
        }

        /// <summary>
        /// Holds what to resend after the history delete succeeds; ConversationId may be null.
        /// </summary>
        private sealed class PendingRegenerate
        {
            public string Text;
            public string ConversationId;
        }

        /// <summary>
        /// Deadline is in Time.realtimeSinceStartup seconds, so it keeps counting while the game is
        /// paused.
        /// </summary>
        private sealed class PendingAsk
        {
            public string CallId;
            public string ConversationId;
            public float Deadline;
        }

        // ---- 直连调试 ----
        private bool TryHandleDebugCommand(string text)
        {
            // Only text that starts with "!" after trimming is checked. A false result means the
            // text continues as a normal prompt.
            string trimmed = (text ?? string.Empty).Trim();
            if (!trimmed.StartsWith("!", StringComparison.Ordinal)) return false;
            // "!tools" is matched exactly and case-insensitively, so "!TOOLS" lists the catalog.
            if (string.Equals(trimmed, "!tools", StringComparison.OrdinalIgnoreCase))
            {
                ShowDebugTools();
                return true;
            }
            if (!trimmed.StartsWith("!tool", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // The character after "!tool" must be whitespace, so "!toolbox" returns false and is
            // sent as a normal prompt.
            if (trimmed.Length > 5 && !char.IsWhiteSpace(trimmed[5])) return false;
            string body = trimmed.Length > 5 ? trimmed.Substring(5).Trim() : string.Empty;
            if (body.Length == 0)
            {
                _chat.AppendDebugResult(Strings.Get("plugin.debug.usage"));
                return true;
            }
            // The name runs to the first whitespace and the rest is the JSON argument text. "!tool
            // scan {\"x\":1}" gives name "scan" and args {"x":1}; with nothing after the name the
            // args are "{}".
            int split = body.IndexOfAny(new char[] { ' ', '\t', '\r', '\n' });
            string name;
            string argsJson;
            if (split < 0)
            {
                name = body;
                argsJson = "{}";
            }
            else
            {
                name = body.Substring(0, split).Trim();
                argsJson = body.Substring(split + 1).Trim();
                if (argsJson.Length == 0) argsJson = "{}";
            }
            // One leading slash is dropped, so "/scan" and "scan" name the same tool.
            if (name.StartsWith("/", StringComparison.Ordinal)) name = name.Substring(1);
            // An empty name or one longer than 128 characters gets the name-required message.
            if (string.IsNullOrEmpty(name) || name.Length > 128)
            {
                _chat.AppendDebugResult(Strings.Get("plugin.debug.name_required"));
                return true;
            }
            JsonValue args;
            // Arguments must parse as a JSON object. Arrays, scalars and invalid JSON are rejected
            // with the raw text echoed back.
            if (!JsonValue.TryParse(argsJson, out args) || args == null || !args.IsObject)
            {
                _chat.AppendDebugResult(Strings.Get("plugin.debug.args_invalid", argsJson));
                return true;
            }
            if (_client == null || _client.State != ConnectionState.Ready)
            {
                _chat.AppendDebugResult(Strings.Get("plugin.debug.offline"));
                return true;
            }
            // Debug calls are refused while any prompt awaits its final reply, while a reply
            // streams, or while another debug call is outstanding.
            if (_promptById.Count > 0 || _streaming)
            {
                _chat.AppendDebugResult(Strings.Get("plugin.debug.busy_stream"));
                return true;
            }
            if (_debugById.Count > 0)
            {
                _chat.AppendDebugResult(Strings.Get("plugin.debug.busy_request"));
                return true;
            }
            string requestId = _client.SendToolDebug(name, args);
            if (requestId == null)
            {
                _chat.AppendDebugResult(Strings.Get("plugin.debug.send_failed"));
                return true;
            }
            // The request is stored by id so the result or an error reply can be matched to its
            // name and arguments.
            _debugById[requestId] = new DebugRequest { Name = name, Args = args.ToJson() };
            _chat.AppendDebugResult(Strings.Get("plugin.debug.sent", name, args.ToJson()));
            _chat.SetStatus(Strings.Get("plugin.status.debugging"), AccentColor);
            return true;
        }

        private void ShowDebugTools()
        {
            // Lists the chat's current catalog as "name — label" lines, or a pending note when it
            // is empty.
            List<ToolMenuItem> items = _chat != null ? _chat.GetToolCatalog() : new List<ToolMenuItem>();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine(Strings.Get("plugin.debug.catalog", items.Count));
            if (items.Count == 0)
            {
                sb.AppendLine(Strings.Get("plugin.debug.catalog_pending"));
            }
            else
            {
                foreach (ToolMenuItem item in items)
                {
                    sb.Append(item.Name).Append(" — ").Append(item.Label);
                    sb.AppendLine();
                }
            }
            _chat.AppendDebugResult(sb.ToString().TrimEnd());
        }

        private void OnToolDebugResult(JsonValue payload, string replyTo)
        {
            // An unparsable result is reported but leaves any stored request in place.
            ToolDebugResultInfo result = ToolDebugResultInfo.Parse(payload);
            if (result == null)
            {
                _chat.AppendDebugResult(Strings.Get("plugin.debug.bad_result"));
                return;
            }
            DebugRequest request = null;
            // The stored request is read and removed only when replyTo is present.
            if (!string.IsNullOrEmpty(replyTo)) _debugById.TryGetValue(replyTo, out request);
            if (!string.IsNullOrEmpty(replyTo)) _debugById.Remove(replyTo);
            // The tool name comes from the result, then the stored request, then "?".
            string toolName = string.IsNullOrEmpty(result.Tool) ? (request != null ? request.Name : "?") : result.Tool;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(Strings.Get("plugin.debug.head", toolName, result.DurationMs, result.Ok ? Strings.Get("plugin.debug.ok") : Strings.Get("plugin.debug.fail")));
            // The source is shown except when missing or "unknown". "game" uses a localized label,
            // and anything else is shown as sidecar.
            if (!string.IsNullOrEmpty(result.Source) && result.Source != "unknown") sb.Append(" · ").Append(result.Source == "game" ? Strings.Get("plugin.debug.game") : "sidecar");
            sb.AppendLine();
            if (request != null && !string.IsNullOrEmpty(request.Args))
            {
                sb.Append(Strings.Get("plugin.debug.args", Clip(request.Args, 2000))).AppendLine();
            }
            if (!string.IsNullOrEmpty(result.ErrorCode) || !string.IsNullOrEmpty(result.ErrorMessage))
            {
                sb.Append(Strings.Get("plugin.debug.error", string.IsNullOrEmpty(result.ErrorCode) ? "unknown" : result.ErrorCode, Clip(result.ErrorMessage ?? string.Empty, 2000))).AppendLine();
            }
            sb.AppendLine(Strings.Get("plugin.debug.result"));
            // Object or array details are pretty-printed, and anything else uses the result's own
            // text form.
            string details = result.Details != null && (result.Details.IsObject || result.Details.IsArray)
                ? PrettyJson(result.Details, 0)
                : result.DetailsText();
            // Arguments and errors are clipped at 2000 characters, details at 12000 and visible
            // content at 4000.
            sb.AppendLine(Clip(details, 12000));
            if (!string.IsNullOrEmpty(result.Content))
            {
                sb.AppendLine(Strings.Get("plugin.debug.visible"));
                sb.AppendLine(Clip(result.Content, 4000));
            }
            if (result.ImageBytes > 0)
            {
                sb.Append(Strings.Get("plugin.debug.image", result.ImageMimeType ?? "image", result.ImageWidth, result.ImageHeight, result.ImageBytes)).AppendLine();
            }
            if (result.Truncated)
            {
                sb.AppendLine(Strings.Get("plugin.debug.truncated"));
            }
            _chat.AppendDebugResult(sb.ToString().TrimEnd());
            _chat.SetStatus(result.Ok ? Strings.Get("status.ready") : Strings.Get("plugin.status.debug_failed"), result.Ok ? OkColor : WarnColor);
        }

        private static string Clip(string value, int max)
        {
            // Null or empty returns empty. Longer values keep their first max characters plus the
            // localized clip marker.
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value.Length > max ? value.Substring(0, max) + Strings.Get("plugin.debug.clip") : value;
        }

        /// <summary>
        /// Indents two spaces per level, so {"a":[1]} prints as "{", then "  \"a\": [", then "
        /// 1", then "  ]", then "}". Empty containers print as {} or [].
        /// </summary>
        private static string PrettyJson(JsonValue value, int indent)
        {
            if (value == null || value.IsNull) return "null";
            if (value.IsObject)
            {
                if (value.Count == 0) return "{}";
                string pad = new string(' ', indent);
                string inner = new string(' ', indent + 2);
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("{\n");
                bool first = true;
                foreach (System.Collections.Generic.KeyValuePair<string, JsonValue> kv in value.Members)
                {
                    if (!first) sb.Append(",\n");
                    first = false;
                    // Keys go through JsonValue.Of(...).ToJson() so quotes and control characters
                    // in a key are escaped.
                    sb.Append(inner).Append(JsonValue.Of(kv.Key).ToJson()).Append(": ").Append(PrettyJson(kv.Value, indent + 2));
                }
                sb.Append('\n').Append(pad).Append('}');
                return sb.ToString();
            }
            if (value.IsArray)
            {
                if (value.Count == 0) return "[]";
                string pad = new string(' ', indent);
                string inner = new string(' ', indent + 2);
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("[\n");
                bool first = true;
                foreach (JsonValue item in value.Items)
                {
                    if (!first) sb.Append(",\n");
                    first = false;
                    sb.Append(inner).Append(PrettyJson(item, indent + 2));
                }
                sb.Append('\n').Append(pad).Append(']');
                return sb.ToString();
            }
            return value.ToJson();
        }

        /// <summary>
        /// The cancellation note is printed only when something was actually pending.
        /// </summary>
        private void CancelPendingDebug()
        {
            if (_debugById.Count == 0) return;
            _debugById.Clear();
            _chat?.AppendDebugResult(Strings.Get("plugin.debug.cancelled"));
        }

        /// <summary>
        /// Args holds the argument JSON as sent, so the result can echo it.
        /// </summary>
        private sealed class DebugRequest
        {
            public string Name;
            public string Args;
        }

        private void OnUserSubmitted(string text)
        {
            // Blank or whitespace-only submissions are ignored before anything else runs.
            if (string.IsNullOrWhiteSpace(text)) return;
            // Submitting in a conversation discards its stored background error.
            if (_chat != null && !string.IsNullOrEmpty(_chat.ActiveConversationId))
                _conversationErrors.Remove(_chat.ActiveConversationId);
            // 调试命令由插件直接请求 sidecar，不显示在聊天记录里，也不进入模型链路。
            if (_config != null && _config.DebugToolConsole && TryHandleDebugCommand(text)) return;
            // With a missing or invalid key, the text is not sent or shown, and the matching
            // notice is printed instead.
            if (_lastConfig != null && _lastConfig.NeedsKey)
            {
                _chat.AppendSystem(_lastConfig.State == "invalid_key" ? Strings.Get("config.invalid_key") : Strings.Get("config.missing_key"));
                _chat.SetStatus(Strings.Get("status.needkey"));
                return;
            }
            // Whether the agent was running decides whether this is a steer of the running turn or
            // a new prompt.
            bool wasRunning = _agentRunning;
            // 运行中插话时，先收尾正在流式输出的气泡。
            if (wasRunning && _streaming)
            {
                _chat.EndStream();
                _streaming = false;
            }
            // The message is shown before the connection check, so offline text still appears in
            // the transcript with an offline notice.
            _chat.AppendUser(text, 0, null);
            if (_client == null || _client.State != ConnectionState.Ready)
            {
                _chat.AppendSystem(Strings.Get("plugin.send.offline"));
                return;
            }
            // A new prompt marks the agent busy immediately, before any status arrives from the
            // sidecar.
            if (!wasRunning)
            {
                _streaming = false;
                _agentRunning = true;
                _chat.SetBusy(true);
            }
            // Mod extensions are refreshed just before the prompt so the sidecar sees the current
            // list.
            RefreshModExtensions();
            // While running, the text is sent with "steer" into the same turn; otherwise the fifth
            // argument is null.
            string requestId = _client.SendPrompt(text, _chat.ActiveConversationId, _chat.GetRequiredTool(text), (wasRunning ? "steer" : null));
            if (requestId == null)
            {
                // 请求没发出去（连接刚断）：说一声。
                _chat.AppendSystem(Strings.Get("plugin.send.changed"));
                return;
            }
            // 正在跑时发的是“插话”：回复属于当前那一轮，不登记往返，也不改进度提示。
            if (wasRunning) return;
            // Only new prompts are registered, so the matching final can record the round's game
            // time.
            _promptById[requestId] = text;
            _chat.SetStatus(Strings.Get("status.thinking"), AccentColor);
        }

        private void OnBreakRequested()
        {
            if (_chat == null) return;
            // An abort is sent only when connected and the agent is running; a refused send is
            // reported as offline.
            if (_client == null || _client.State != ConnectionState.Ready) return;
            if (!_agentRunning) return;
            if (!_client.SendAbort(_chat.ActiveConversationId))
            {
                _chat.AppendSystem(Strings.Get("plugin.send.offline"));
            }
        }

        /// <summary>把动作投递到游戏主循环。供 sidecar 客户端线程调用。</summary>
        private void Post(Action action)
        {
            // Safe to call from the client thread; the action runs during a later Update's Drain
            // on the main thread.
            _dispatcher.Post(action);
        }

        /// <summary>定位插件所在目录；取不到时退回 BepInEx 插件目录。</summary>
        private string ResolvePluginDir()
        {
            try
            {
                // The directory of the plugin's own assembly is used when it can be resolved.
                string location = Info?.Location;
                if (!string.IsNullOrEmpty(location))
                {
                    string dir = Path.GetDirectoryName(location);
                    if (!string.IsNullOrEmpty(dir)) return dir;
                }
            }
            catch
            {
                // fall through
            }
            // Falls back to BepInEx's plugin folder if the location is empty or resolving it
            // throws.
            return Paths.PluginPath;
        }

        private static string Short(string value)
        {
            // Null or empty gives "?". Longer values keep eight characters plus an ellipsis, so
            // "abcdef0123" becomes "abcdef01…".
            if (string.IsNullOrEmpty(value)) return "?";
            return value.Length > 8 ? value.Substring(0, 8) + "…" : value;
        }

        // ================================================================
        //  颜色
        // ================================================================

        private static readonly Color AccentColor = new Color(0.353f, 0.749f, 1f, 1f);
        /// <summary>
        /// AccentColor marks thinking, tool, ask and confirm progress, OkColor marks ready and
        /// success, and WarnColor marks retries, compaction, rejections and failures.
        /// </summary>
        private static readonly Color OkColor = new Color(0.45f, 0.85f, 0.55f);
        private static readonly Color WarnColor = new Color(0.95f, 0.75f, 0.35f);
    }
}
