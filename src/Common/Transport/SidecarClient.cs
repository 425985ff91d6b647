/*
 * Runs one background WebSocket connection to a sidecar process and keeps it alive. Start launches
 * RunAsync, which connects, sends hello, then runs a receive loop, a send pump and a ping loop
 * side by side and waits for a ready frame before treating the link as up; when any of those tasks
 * ends it tears the connection down and reconnects after a doubling delay. Callers on other
 * threads only enqueue envelopes through the Send* methods, which act only in the Ready state; the
 * pump drains the queue, and SendRawAsync lets one write reach the socket at a time. HandleFrame
 * parses incoming frames, updates session, config and pong time, then raises Received.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DallaTor.Common.Json;
using DallaTor.Common.Protocol;

namespace DallaTor.Common.Transport
{
    /// <summary>
    /// WebSocket 客户端（Mod ⇄ 侧车）。
    ///
    /// 设计要点（落实连接生命周期 §3.11）：
    /// - 单一连接循环（Start 后台线程内）：连接 → 握手(hello → ready) → 心跳 → 收/发；
    /// - 断线自动指数退避重连（网络风暴防护）；
    /// - 所有网络 IO 在后台线程；外部只能 Enqueue 出站消息（线程安全）；
    /// - 收到帧经 Received 事件分发给上层；
    /// - 心跳：周期发 ping，超过 PingIntervalMs × PingMissLimit 未收到 pong 视为断线；
    /// - 不落配置，不做持久队列（论证 §3.8.2），仅内存中的发送队列。
    /// </summary>
    public sealed class SidecarClient : IDisposable
    {
        /// <summary>连接状态机变化与日志回调（仅状态切换与关键事件触发）。</summary>
        public event Action<ConnectionState, string> StateChanged;
        /// <summary>客户端收到会话消息。</summary>
        public event Action<string, JsonValue, string> Received;
        /// <summary>
        /// Diagnostic text from the connection loop; EmitLog swallows any exception a handler
        /// throws.
        /// </summary>
        public event Action<string> Log;

        private readonly SidecarOptions _options;
        /// <summary>
        /// Outbound envelopes waiting for the pump; emptied on every reconnect, so anything queued
        /// before a drop is lost.
        /// </summary>
        private readonly ConcurrentQueue<JsonValue> _sendQueue = new ConcurrentQueue<JsonValue>();
        /// <summary>
        /// Wake-up count: each Send* releases once and the pump then drains the whole queue, so
        /// extra wakes just find it empty.
        /// </summary>
        private readonly SemaphoreSlim _sendSignal = new SemaphoreSlim(0);
        /// <summary>
        /// Allows one SendAsync at a time, since hello, the pump and the ping loop can all write to
        /// the same socket.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards the compare-and-set in SetState; other reads of _state rely on volatile alone.
        /// </summary>
        private readonly object _stateLock = new object();
        /// <summary>
        /// Cancels the whole loop; created by Start and cleared by Stop.
        /// </summary>
        private CancellationTokenSource _cts;
        private Task _runner;
        /// <summary>
        /// Current socket, or null between connections; set by RunAsync and cleared by
        /// CleanupConnection.
        /// </summary>
        private ClientWebSocket _ws;

        /// <summary>
        /// Counter behind NextId; it is never reset, so ids stay unique across reconnects.
        /// </summary>
        private long _messageCounter;
        /// <summary>
        /// Last pong time in ms, read and written with Interlocked; reset to now on each connect so
        /// a fresh link is not timed out at once.
        /// </summary>
        private long _lastPongMs;
        /// <summary>
        /// Volatile so Send* on caller threads see state changes made by the background loop.
        /// </summary>
        private volatile ConnectionState _state;
        private volatile string _sessionId;
        /// <summary>
        /// Made anew per connection. HandleFrame completes it with true on ready, or false on
        /// close, oversize frame or error frame, and RunAsync waits on it during the handshake.
        /// </summary>
        private TaskCompletionSource<bool> _readySignal;
        /// <summary>
        /// Replaced wholesale by UpdateConfig rather than changed in place.
        /// </summary>
        private volatile ConfigState _config = new ConfigState();
        public event Action<ConfigState> ConfigChanged;

        public SidecarClient(SidecarOptions options)
        {
            // Every later step reads the URI, timeouts, backoff limits and hello fields from these
            // options.
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        /// <summary>WebSocket 接收单帧上限（16KB）。</summary>
        private const int ReceiveBufferBytes = 16 * 1024;

        /// <summary>完整帧体积上限（8MB）；超限直接断开，防恶意/失控负载耗尽内存。</summary>
        private const int MaxFrameBytes = 8 * 1024 * 1024;

        public ConnectionState State => _state;
        public string SessionId => _sessionId;
        public ConfigState Config => _config;
        public SidecarOptions Options => _options;

        /// <summary>启动后台连接循环（幂等）。</summary>
        public void Start()
        {
            // A second Start before Stop is a no-op.
            if (_runner != null) return;
            _cts = new CancellationTokenSource();
            // The loop runs on the thread pool; Start returns at once.
            _runner = Task.Run(() => RunAsync(_cts.Token));
        }

        /// <summary>请求停止并等待后台线程退出（退出当前会话时调用；见 §3.11.2）。</summary>
        public void Stop()
        {
            // Cancels first so RunAsync stops reconnecting, then tries a normal close on the
            // current socket.
            var cts = _cts;
            if (cts == null) return;
            try { cts.Cancel(); } catch { /* ignore */ }

            // 尝试发送 close 帧（安全发送，0.5 s 超时）
            var ws = _ws;
            if (ws != null)
            {
                try
                {
                    if (ws.State == WebSocketState.Open)
                    {
                        // Waits at most 500 ms for the close handshake, so a slow peer cannot hold
                        // Stop longer.
                        ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).Wait(500);
                    }
                }
                catch { /* ignore */ }
            }

            // 等待后台循环退出（1 s 上限）——确保退出世界后不可有残留连接
            try { _runner?.Wait(1000); } catch { /* ignore */ }
            // Cleared after the wait so a later Start can launch a fresh loop; a loop that
            // outlives the 1 s wait still sees its cancelled token and exits.
            _runner = null;
            _cts = null;
            // A repeated Disconnected is filtered in SetState, so this and the loop's own final
            // SetState report at most once between them.
            SetState(ConnectionState.Disconnected, "已停止");
        }

        /// <summary>
        /// Dispose is Stop: cancel, close and wait, about 1.5 s at most in total.
        /// </summary>
        public void Dispose() => Stop();

        /// <summary>
        /// 线程安全地入队一条出站消息（主线程 / UI 线程调用，后台线程发送）。
        /// 返回是否成功入队（未 Ready 时返回 false）。
        /// </summary>
        public bool Send(string type, JsonValue payload, string replyTo = null)
        {
            // Refuses instead of queueing when not Ready, because the queue is emptied on every
            // reconnect anyway.
            if (_state != ConnectionState.Ready) return false;
            // The envelope gets a fresh "m-N" id; replyTo ties it to an earlier incoming message.
            var env = Protocol.Protocol.Envelope(type, payload, NextId(), replyTo);
            _sendQueue.Enqueue(env);
            // The message is already queued, so a failed release only skips a wake; the next wake
            // sends it.
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { /* reached internal cap, ignore */ }
            return true;
        }

        /// <summary>
        /// 发送配置更新（§3.9.3，点三档按钮即写并立刻生效）。返回本次消息 id
        /// 用于命中应答中的 ok/msg 反馈；未 Ready 时返回 null。
        /// </summary>
        public string SendConfigSet(string provider = null, string model = null,
            string apiKey = null, string baseUrl = null, string thinkingLevel = null,
            JsonValue providerConfig = null, JsonValue removeProviders = null,
            string activeProvider = null, string activeModel = null, string permissionLevel = null,
            bool clearBaseUrl = false)
        {
            if (_state != ConnectionState.Ready) return null;
            // Builds the whole config.set payload from whichever arguments are given.
            var payload = Protocol.Protocol.BuildConfigSet(provider, model, apiKey, baseUrl, thinkingLevel, providerConfig, removeProviders, activeProvider, activeModel, permissionLevel, clearBaseUrl);
            var env = Protocol.Protocol.Envelope("config.set", payload, NextId());
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { /* ignore */ }
            // Returns the envelope's own id so the caller can match it against replyTo on a later
            // Received frame.
            return env["id"].AsString();
        }
        /// <summary>请求供应商目录。</summary>
        public string SendProviderCatalog()
        {
            if (_state != ConnectionState.Ready) return null;
            var env = Protocol.Protocol.Envelope("provider.catalog", Protocol.Protocol.BuildProviderCatalogRequest(), NextId());
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { /* ignore */ }
            return env["id"].AsString();
        }

        /// <summary>请求模型目录（后端故障时可降级静态回退，全过程非阻塞）。</summary>
        public string SendModelCatalog(string provider, string baseUrl = null, string apiKey = null)
        {
            // The provider is required; an empty one returns null without queueing.
            if (_state != ConnectionState.Ready || string.IsNullOrEmpty(provider)) return null;
            var env = Protocol.Protocol.Envelope("model.catalog", Protocol.Protocol.BuildModelCatalogRequest(provider, baseUrl, apiKey), NextId());
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { /* ignore */ }
            return env["id"].AsString();
        }

        /// <summary>
        /// 测试供应商连通性（DraftConfig 内存态，绝不落盘）。结果异步回推
        /// provider.test.result；返回请求 id；未 Ready/非法入参返回 null。
        /// </summary>
        public string SendProviderTest(string provider, string baseUrl = null, string apiKey = null)
        {
            if (_state != ConnectionState.Ready || string.IsNullOrEmpty(provider)) return null;
            var env = Protocol.Protocol.Envelope("provider.test", Protocol.Protocol.BuildProviderTestRequest(provider, baseUrl, apiKey), NextId());
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { /* ignore */ }
            return env["id"].AsString();
        }

        /// <summary>
        /// 绑定当前存档：侧车按 saveKey 隔离历史，
        /// saveName/蓝图/沙盒作元数据。
        /// 未 Ready 时返回 null。
        /// </summary>
        public string SendSaveBind(string saveKey, string saveName = null, JsonValue blueprintTiers = null, bool? sandbox = null)
        {
            if (_state != ConnectionState.Ready) return null;
            var env = Protocol.Protocol.Envelope("save.bind", Protocol.Protocol.BuildSaveBind(saveKey, saveName, blueprintTiers, sandbox), NextId());
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { /* ignore */ }
            return env["id"].AsString();
        }

        /// <summary>新建并切换到新 conversation（§3.21.2；返还 new_id）。</summary>
        public string SendConversationCreate()
        {
            if (_state != ConnectionState.Ready) return null;
            var env = Protocol.Protocol.Envelope("conversation.create", Protocol.Protocol.BuildConversationCreate(), NextId());
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { /* ignore */ }
            return env["id"].AsString();
        }

        /// <summary>切换当前 conversation。</summary>
        public string SendConversationSwitch(string conversationId)
        {
            if (_state != ConnectionState.Ready || string.IsNullOrEmpty(conversationId)) return null;
            var env = Protocol.Protocol.Envelope("conversation.switch", Protocol.Protocol.BuildConversationTarget(conversationId), NextId());
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { /* ignore */ }
            return env["id"].AsString();
        }

        /// <summary>重命名对话。</summary>
        public string SendConversationRename(string conversationId, string title, string saveKey = null)
        {
            if (_state != ConnectionState.Ready || string.IsNullOrEmpty(conversationId)) return null;
            var env = Protocol.Protocol.Envelope("conversation.rename", Protocol.Protocol.BuildConversationRename(conversationId, title, saveKey), NextId());
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { /* ignore */ }
            return env["id"].AsString();
        }

        /// <summary>置顶/取消置顶对话。</summary>
        public string SendConversationPin(string conversationId, bool pinned, string saveKey = null)
        {
            if (_state != ConnectionState.Ready || string.IsNullOrEmpty(conversationId)) return null;
            var env = Protocol.Protocol.Envelope("conversation.pin", Protocol.Protocol.BuildConversationPin(conversationId, pinned, saveKey), NextId());
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { /* ignore */ }
            return env["id"].AsString();
        }

        /// <summary>删除对话（回落到其他或新建）。</summary>
        public string SendConversationDelete(string conversationId, string saveKey = null)
        {
            if (_state != ConnectionState.Ready || string.IsNullOrEmpty(conversationId)) return null;
            var env = Protocol.Protocol.Envelope("conversation.delete", Protocol.Protocol.BuildConversationTarget(conversationId, saveKey), NextId());
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { /* ignore */ }
            return env["id"].AsString();
        }

        /// <summary>保存按绑定存档的工具开关（§3.15.1）。</summary>
        public string SendToolsSet(System.Collections.Generic.IList<string> disabled)
        {
            if (_state != ConnectionState.Ready) return null;
            var env = Protocol.Protocol.Envelope("tools.set", Protocol.Protocol.BuildToolsSet(disabled), NextId());
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { /* ignore */ }
            return env["id"].AsString();
        }

        /// <summary>请求当前存档对话索引（§3.21.3）。</summary>
        public string SendConversationsIndex()
        {
            if (_state != ConnectionState.Ready) return null;
            var env = Protocol.Protocol.Envelope("conversations.index", Protocol.Protocol.BuildConversationsIndex(), NextId());
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { /* ignore */ }
            return env["id"].AsString();
        }

        /// <summary>导出对话为 Markdown（§3.21.4）。</summary>
        public string SendConversationsExport(string saveKey, string conversationId)
        {
            if (_state != ConnectionState.Ready || string.IsNullOrEmpty(conversationId)) return null;
            // The export format is always "md".
            var env = Protocol.Protocol.Envelope("conversations.export", Protocol.Protocol.BuildConversationsExport(saveKey, conversationId, "md"), NextId());
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { /* ignore */ }
            return env["id"].AsString();
        }

        /// <summary>删除历史中的单条对话（§3.21.5）。conversationId 可选，传入可定位所属对话。</summary>
        public string SendHistoryDelete(string saveKey, string text, long timestampMs, string conversationId = null)
        {
            // The history entry is identified by its text and timestamp; empty text returns null.
            if (_state != ConnectionState.Ready || string.IsNullOrEmpty(text)) return null;
            var env = Protocol.Protocol.Envelope("history.delete", Protocol.Protocol.BuildHistoryDelete(saveKey, text, timestampMs, conversationId), NextId());
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { /* ignore */ }
            return env["id"].AsString();
        }

        /// <summary>撤销一次压缩，恢复其覆盖的历史消息（§3.21.6）。</summary>
        public string SendHistoryUndoCompaction(string saveKey, string compactionId, string conversationId = null)
        {
            if (_state != ConnectionState.Ready) return null;
            var env = Protocol.Protocol.Envelope("history.undo_compaction", Protocol.Protocol.BuildHistoryUndoCompaction(saveKey, compactionId, conversationId), NextId());
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { /* ignore */ }
            return env["id"].AsString();
        }

        /// <summary>回执一次 Mod 侧只读工具结果（请求-响应，§3.1.1）。</summary>
        public bool SendToolResult(string callId, bool ok, JsonValue data, string errorCode, string errorMessage,
                                   JsonValue meta, JsonValue image = null)
        {
            if (_state != ConnectionState.Ready || string.IsNullOrEmpty(callId)) return false;
            // Uses callId as replyTo so the sidecar can pair the result with its tool call;
            // returns only whether it was queued.
            var env = Protocol.Protocol.Envelope("tool_result", Protocol.Protocol.BuildToolResult(callId, ok, data, errorCode, errorMessage, meta, image), NextId(), callId);
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { /* ignore */ }
            return true;
        }

        /// <summary>
        /// Swaps in the new config before raising ConfigChanged; a throwing handler is logged and
        /// does not stop frame handling.
        /// </summary>
        private void UpdateConfig(ConfigState next)
        {
            if (next == null) return;
            _config = next;
            try { ConfigChanged?.Invoke(next); }
            catch (Exception ex) { EmitLog("配置回调异常：" + ex.Message); }
        }

        /// <summary>发送一条玩家提问（可带一次性强制工具提示，§3.13.4）。</summary>
        public string SendPrompt(string text, string conversationId = null, string requiredTool = null, string mode = null)
        {
            // The envelope is built, using up a message id, before the Ready check, so a refused
            // prompt still advances the counter.
            var env = Protocol.Protocol.Envelope("prompt", Protocol.Protocol.BuildPrompt(text, conversationId, requiredTool, mode), NextId());
            if (_state != ConnectionState.Ready) return null;
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { /* ignore */ }
            return env["id"].AsString();
        }

        /// <summary>发送中止请求。</summary>
        public bool SendAbort(string conversationId = null)
        {
            if (_state != ConnectionState.Ready) return false;
            var env = Protocol.Protocol.Envelope("abort", Protocol.Protocol.BuildAbort(conversationId), NextId());
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { /* ignore */ }
            return true;
        }

        /// <summary>发送工具调试请求（§3.1.2，仅开发者模式入口）。未 Ready 返回 null。</summary>
        public string SendToolDebug(string name, JsonValue args)
        {
            // An empty tool name returns null before any id is used; as in SendPrompt, the id is
            // taken before the Ready check.
            if (string.IsNullOrEmpty(name)) return null;
            var env = Protocol.Protocol.Envelope("tool_debug", Protocol.Protocol.BuildToolDebug(name, args), NextId());
            if (_state != ConnectionState.Ready) return null;
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { /* ignore */ }
            return env["id"].AsString();
        }
        /// <summary>提问完成后回传游戏时间（§3.21.7）。</summary>
        public bool SendReplyTime(string prompt, string reply, string gameTime, string conversationId = null, long gameTick = 0)
        {
            // Both prompt and gameTime must be non-empty; reply may be empty.
            if (_state != ConnectionState.Ready || string.IsNullOrEmpty(prompt) || string.IsNullOrEmpty(gameTime)) return false;
            var env = Protocol.Protocol.Envelope("reply.time", Protocol.Protocol.BuildReplyTime(prompt, reply, gameTime, conversationId, gameTick), NextId());
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { /* ignore */ }
            return true;
        }

        /// <summary>压缩完成后回传游戏时间，供侧车写入历史。</summary>
        public bool SendContextCompactedTime(string compactionId, string conversationId, string gameTime, long gameTick = 0, long timestamp = 0)
        {
            if (_state != ConnectionState.Ready || string.IsNullOrEmpty(gameTime)) return false;
            var env = Protocol.Protocol.Envelope("context.compacted.time", Protocol.Protocol.BuildContextCompactedTime(compactionId, conversationId, gameTime, gameTick, timestamp), NextId());
            _sendQueue.Enqueue(env);
            try { _sendSignal.Release(); } catch (SemaphoreFullException) { /* ignore */ }
            return true;
        }

        private string NextId()
        {
            // "m-" plus a 64-bit atomic counter; the third call made by this client yields "m-3".
            return "m-" + Interlocked.Increment(ref _messageCounter);
        }

        // ------------------------------------------------------------ 后台连接循环

        private async Task RunAsync(CancellationToken ct)
        {
            // Starts at MinBackoffMs and doubles after each failed round, up to MaxBackoffMs. With
            // 500 and 8000 the waits run 500, 1000, 2000, 4000, 8000, 8000; a successful handshake
            // resets it.
            int backoff = _options.MinBackoffMs;
            while (!ct.IsCancellationRequested)
            {
                var ws = new ClientWebSocket();
                // Per-connection token linked to the client's token; cancelling it in finally
                // stops this connection's three tasks without stopping the loop.
                var connCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                try
                {
                    SetState(ConnectionState.Connecting, _options.Uri);
                    // The socket's built-in keep-alive, separate from the protocol ping loop.
                    ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                    using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(connCts.Token))
                    {
                        // The connect gets its own timeout; that inner source is disposed right
                        // after, leaving connCts for the rest of the session.
                        timeoutCts.CancelAfter(_options.ConnectTimeoutMs);
                        await ws.ConnectAsync(new Uri(_options.Uri), timeoutCts.Token).ConfigureAwait(false);
                    }
                    // Published before hello because SendRawAsync sends on whatever _ws holds.
                    _ws = ws;
                    // A new signal per connection, so a result from an earlier link cannot satisfy
                    // this handshake.
                    _readySignal = new TaskCompletionSource<bool>();
                    _lastPongMs = Protocol.Protocol.NowMs();

                    // —— 握手：发送 hello，等待 ready
                    SetState(ConnectionState.Handshaking, "发送 hello");
                    var helloEnv = Protocol.Protocol.Envelope("hello",
                        Protocol.Protocol.BuildHello(
                            _options.Token, _options.ModVersion, _options.GameVersion, _options.GameLanguage,
                            _options.Capabilities, _options.SaveKey, _options.Extensions),
                        NextId(), null);
                    // Hello goes out directly rather than through the queue, since Send* refuses
                    // until Ready.
                    await SendRawAsync(helloEnv, connCts.Token).ConfigureAwait(false);

                    // 并行启动：接收循环 + 发送泵 + 心跳
                    var receiveTask = Task.Run(() => ReceiveLoopAsync(ws, connCts.Token), connCts.Token);
                    // The pump starts now, but the queue stays empty until Ready, so early on it
                    // only waits.
                    var pumpTask = Task.Run(() => SendPumpAsync(ws, connCts.Token), connCts.Token);
                    var pingTask = Task.Run(() => PingLoopAsync(ws, connCts.Token), connCts.Token);

                    // 等待 ready（或握手超时）
                    var readyTask = _readySignal.Task;
                    var handshakeTimeout = Task.Delay(_options.HandshakeTimeoutMs, connCts.Token);
                    // The receive task is watched too, because a close or an oversize frame during
                    // the handshake ends it; either that or the timeout aborts this round.
                    var first = await Task.WhenAny(readyTask, handshakeTimeout, receiveTask).ConfigureAwait(false);
                    if (first == handshakeTimeout || first == receiveTask)
                    {
                        throw new TimeoutException("握手超时或被对端关闭");
                    }
                    // A false result, from an error frame or a close, fails the handshake.
                    if (!await readyTask.ConfigureAwait(false))
                    {
                        throw new WebSocketException("握手失败");
                    }
                    backoff = _options.MinBackoffMs; // 握手成功，重置退避
                    EmitLog("已连接 " + _options.Uri + "，会话 " + _sessionId);

                    // 等任一子任务结束（通常是接收/心跳侦测到断线）→ 进入下一轮重连
                    await Task.WhenAny(receiveTask, pumpTask, pingTask).ConfigureAwait(false);
                    // Reached once receive, pump or ping ends (close, ping timeout or send error);
                    // throwing sends it through the same cleanup and backoff as any failure.
                    throw new WebSocketException("链路结束");
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Exits only when the client token itself is cancelled; any other cancellation
                    // falls to the general catch and is retried.
                    break;
                }
                catch (Exception ex)
                {
                    if (!ct.IsCancellationRequested)
                    {
                        // The Backoff state text carries the short reason from Describe and the
                        // coming delay.
                        SetState(ConnectionState.Backoff, string.Format("{0}；{1}ms 后重连", Describe(ex), backoff));
                    }
                }
                finally
                {
                    // Runs on every exit path: drops the socket, empties the queue and clears the
                    // session id, then cancelling connCts stops any task still on the old socket.
                    CleanupConnection();
                    try { connCts.Cancel(); } catch { /* ignore */ }
                    connCts.Dispose();
                }

                if (ct.IsCancellationRequested) break;
                // The wait is cancellable so Stop does not sit out a long backoff.
                try { await Task.Delay(backoff, ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
                backoff = Math.Min(backoff * 2, _options.MaxBackoffMs);
            }
            SetState(ConnectionState.Disconnected, "已停止");
        }

        private void CleanupConnection()
        {
            var ws = _ws;
            // Cleared before disposing, so SendRawAsync finds no socket and stops using this one.
            _ws = null;
            if (ws != null)
            {
                try { ws.Dispose(); } catch { /* ignore */ }
            }
            // 清空残留发送队列
            while (_sendQueue.TryDequeue(out _)) { }
            // Drains the semaphore count too, so the next connection's pump does not wake for
            // messages that were thrown away.
            while (_sendSignal.Wait(0)) { }
            _sessionId = null;
        }

        private async Task SendPumpAsync(ClientWebSocket ws, CancellationToken ct)
        {
            // Ends when the socket leaves Open; WaitAsync throws on cancellation, which also ends
            // the task.
            while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                await _sendSignal.WaitAsync(ct).ConfigureAwait(false);
                // Each wake drains everything queued, in FIFO order.
                while (_sendQueue.TryDequeue(out var env))
                {
                    await SendRawAsync(env, ct).ConfigureAwait(false);
                }
            }
        }

        private async Task SendRawAsync(JsonValue env, CancellationToken ct)
        {
            var ws = _ws;
            // With no open socket the message is dropped, not requeued.
            if (ws == null || ws.State != WebSocketState.Open) return;
            // Serialized before taking the lock so the lock covers only the write.
            var bytes = Encoding.UTF8.GetBytes(env.ToJson());
            await _sendLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Each envelope is sent as one complete text message.
                await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
        {
            // 16 KB read buffer; longer messages arrive in several reads and are gathered in
            // accumulated.
            var buffer = new byte[ReceiveBufferBytes];
            using (var accumulated = new MemoryStream(ReceiveBufferBytes))
            {
            while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                // Reset rather than reallocated for each message, so the stream's capacity is
                // reused.
                accumulated.SetLength(0);
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        EmitLog($"对端关闭连接：{result.CloseStatus} {result.CloseStatusDescription}");
                        // Fails a pending handshake at once instead of leaving it to time out;
                        // TrySetResult does nothing if the signal is already set.
                        _readySignal?.TrySetResult(false);
                        return;
                    }
                    accumulated.Write(buffer, 0, result.Count);
                    // Checked after each read, so a message can pass 8 MB by up to one buffer
                    // before it is cut off.
                    if (accumulated.Length > MaxFrameBytes)
                    {
                        EmitLog($"收到超限帧（>{MaxFrameBytes} 字节），断开");
                        try { await ws.CloseAsync(WebSocketCloseStatus.MessageTooBig, "frame too large", ct); } catch { /* ignore */ }
                        _readySignal?.TrySetResult(false);
                        return;
                    }
                } while (!result.EndOfMessage);

                // Handled on the receive task itself, so Received handlers run on a background
                // thread and no further frame is read until they return.
                string text = Encoding.UTF8.GetString(accumulated.ToArray());
                HandleFrame(text);
            }
            }
        }

        private async Task PingLoopAsync(ClientWebSocket ws, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                // Sleeps first, so the first ping goes out one interval after the loop starts.
                await Task.Delay(_options.PingIntervalMs, ct).ConfigureAwait(false);
                var t = Protocol.Protocol.NowMs();
                var sincePong = t - Interlocked.Read(ref _lastPongMs);
                // With a 5000 ms interval and a limit of 3, more than 15000 ms since the last pong
                // closes the socket; the check runs before each ping.
                if (sincePong > (long)_options.PingIntervalMs * _options.PingMissLimit)
                {
                    EmitLog($"心跳超时（{sincePong}ms 无 pong），断开重连");
                    // Returning ends this task, which ends the session in RunAsync and starts a
                    // reconnect.
                    try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "ping timeout", ct); } catch { /* ignore */ }
                    return;
                }
                // The ping payload carries the current time in ms.
                var pingEnv = Protocol.Protocol.Envelope("ping", Protocol.Protocol.BuildPing(t), NextId());
                await SendRawAsync(pingEnv, ct).ConfigureAwait(false);
            }
        }

        private void HandleFrame(string text)
        {
            // Text that is not a JSON object is logged and dropped without raising Received.
            if (!JsonValue.TryParse(text, out JsonValue env) || !env.IsObject)
            {
                EmitLog("收到非法 JSON 帧，已忽略");
                return;
            }
            string type = env["type"].AsString();
            JsonValue payload = env["payload"];
            string replyTo = env["replyTo"].AsString();

            if (string.IsNullOrEmpty(type))
            {
                EmitLog("收到缺少 type 的帧，已忽略");
                return;
            }

            switch (type)
            {
                case "ready":
                    // The session id is stored before SetState, so StateChanged handlers already
                    // see it.
                    _sessionId = payload["sessionId"].AsString();
                    // §3.9.3：ready 携带当前 ConfigState，历史侧车无此字段则视为"必要项已就绪"。
                    UpdateConfig(payload.Has("config")
                        ? ConfigState.Parse(payload["config"])
                        : ConfigState.AssumeReady());
                    // SetState exempts Ready from its repeat filter, so every ready frame notifies
                    // listeners.
                    SetState(ConnectionState.Ready, _sessionId);
                    // Ends the handshake wait in RunAsync with success.
                    _readySignal?.TrySetResult(true);
                    break;
                case "config.state":
                    // 点按钮单点写的应答也推送完整 ConfigState（§3.9.3 第 5 条）。
                    UpdateConfig(ConfigState.Parse(payload));
                    break;
                case "pong":
                    // Only the arrival time matters; the pong payload is not read.
                    Interlocked.Exchange(ref _lastPongMs, Protocol.Protocol.NowMs());
                    break;
                case "error":
                    string code = payload["code"].AsString();
                    string emsg = payload["message"].AsString();
                    EmitLog($"服务端错误 {code}：{emsg}");
                    // Fails the handshake if it is still pending; after ready the signal is
                    // already set and this has no effect.
                    if (_readySignal != null) { _readySignal.TrySetResult(false); }
                    break;
                default:
                    // 业务帧交给上层（由 mod 侧做能力许可检查）
                    break;
            }

            // Every frame that has a type, including ready, pong and error, is passed on; a
            // handler exception is logged so the receive loop keeps running.
            try { Received?.Invoke(type, payload, replyTo); }
            catch (Exception ex) { EmitLog($"消息处理异常（{type}）：{ex.Message}"); }
        }

        private void SetState(ConnectionState state, string detail)
        {
            lock (_stateLock)
            {
                // A repeat of the same state is dropped, except Ready. The event is raised outside
                // the lock and its handler exceptions are swallowed.
                if (_state == state && state != ConnectionState.Ready) return;
                _state = state;
            }
            try { StateChanged?.Invoke(state, detail); } catch { /* ignore */ }
        }

        private void EmitLog(string message)
        {
            try { Log?.Invoke(message); } catch { /* ignore */ }
        }

        /// <summary>
        /// Turns an exception into the short reason shown in the Backoff text; unknown types show
        /// their type name and message.
        /// </summary>
        private static string Describe(Exception ex)
        {
            switch (ex)
            {
                case WebSocketException wse:
                    return "WebSocket 错误：" + wse.Message;
                case TimeoutException _:
                    return "连接超时";
                default:
                    return ex.GetType().Name + "：" + ex.Message;
            }
        }
    }
}
